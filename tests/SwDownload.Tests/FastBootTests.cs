/*
 * Tests the fastboot methods of SwDownloadTest. The static constructor puts stubs/bin first on
 * PATH and sets FASTBOOT_SERIAL once for the whole process. The tests then call the methods with
 * the attached serial, an unattached one or malformed arguments, and check the returned bool,
 * sizes, times and SwDownloadErrCode. StubsBin finds stubs/bin by walking up from the test output
 * folder. Images creates a fresh folder with a 1 MB boot.img and a 2 MB system.img, so uploading
 * both reports a size of 3. ReportedTime sums the times printed in a captured log so they can be
 * compared with the returned time.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QC.QTMDotNetKernelInterface;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// Fastboot flashing through SwDownloadTest as the host runs it: the response regular
    /// expressions hold their [QTMParameter] defaults, and `cmd` and `fastboot` are the stand-ins in
    /// stubs/bin, whose phone has the serial Serial.
    /// </summary>
    public class FastBootTests
    {
        const string Serial = "0a1b2c3d";
        /// <summary>
        /// Unattached is never set as FASTBOOT_SERIAL, so fastboot calls using it find no matching
        /// device.
        /// </summary>
        const string Unattached = "ffff0000";
        /// <summary>
        /// Static field initializers run before the static constructor body, so Bin is already set
        /// when PATH is changed.
        /// </summary>
        static readonly string Bin = StubsBin();

        readonly SwDownloadTest test = TestFiles.HostInstance<SwDownloadTest>();

        static FastBootTests()
        {
            // Bin is prepended so the cmd and fastboot in it are found ahead of any others; the
            // change lasts for the whole test process.
            Environment.SetEnvironmentVariable("PATH", Bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Environment.SetEnvironmentVariable("FASTBOOT_SERIAL", Serial);
        }

        [Fact]
        public void UploadSumsImageSizesAndTheTimesFastbootReports()
        {
            string images = Images();
            double time = 0, size = 0, throughput = 0;
            bool flashed = false;
            // The two images are given as a comma list, and the out values hold the totals after
            // both flashes.
            string log = TestFiles.Output(() => flashed = test.UploadAPImageUsingFastBoot(Serial, Bin, images, "boot.img,system.img", 30, out time, out size, out throughput));

            Assert.True(flashed);
            // (1 << 20) and (2 << 20) bytes count as 1 and 2, so size is in MiB.
            Assert.Equal(3, size);
            Assert.True(time > 0);
            // The returned time must equal, to six decimals, the sum of the total times fastboot
            // printed; the synchronous call logs those lines without a prefix.
            Assert.Equal(ReportedTime(log, ""), time, 6);
            // Throughput is MiB per second, that is, size divided by time.
            Assert.Equal(size / time, throughput, 6);
        }

        [Fact]
        public void AsyncUploadMatchesTheDefaultFlashResponseOfEachFile()
        {
            // Standard error arrives line by line; the lines must keep their breaks for the
            // default FastbootFlashRegular to match, and each file is judged by its own response.
            string images = Images();
            double time = 0, size = 0, throughput = 0;
            bool flashed = false;
            string log = TestFiles.Output(() => flashed = test.UploadAPImageUsingFastBoot_Asynch(Serial, Bin, images, "boot.img,system.img", 30, 30, out time, out size, out throughput));

            Assert.True(flashed);
            Assert.Equal(3, size);
            // The asynchronous call logs fastboot's lines with the [Debug] prefix, so only those
            // lines are summed.
            Assert.Equal(ReportedTime(log, "[Debug] "), time, 6);
            Assert.Equal(size / time, throughput, 6);

            // The boot flash's output can contain this text but the system flash's cannot, so the
            // upload of both images must return false.
            test.FastbootFlashRegular = "sending 'boot'";
            Assert.False(test.UploadAPImageUsingFastBoot_Asynch(Serial, Bin, images, "boot.img,system.img", 30, 30, out time, out size, out throughput));
        }

        [Fact]
        public void UnknownImageIsSkippedAndTheKnownOnesFlashed()
        {
            string images = Images();
            // modem.img (1 MB) is listed, but it must be neither flashed nor counted.
            TestFiles.Write(images, "modem.img", 1 << 20, 3);
            double time = 0, size = 0, throughput = 0;
            bool flashed = false, flashedAsynch = false;
            string log = TestFiles.Output(() => flashed = test.UploadAPImageUsingFastBoot(Serial, Bin, images, "boot.img,modem.img,system.img", 30, out time, out size, out throughput));
            log += TestFiles.Output(() => flashedAsynch = test.UploadAPImageUsingFastBoot_Asynch(Serial, Bin, images, "boot.img,modem.img,system.img", 30, 30, out time, out size, out throughput));

            Assert.True(flashed);
            Assert.True(flashedAsynch);
            // This size comes from the asynchronous call, the last one to set it, and stays 3
            // without modem.img.
            Assert.Equal(3, size);
            // Two flash commands, boot and system, for each of the two upload calls give 4.
            Assert.Equal(4, Regex.Matches(log, "Executing the command .* flash (boot|system) ").Count);
            // modem.img never appears as a quoted path on a command line.
            Assert.DoesNotContain("modem.img\"", log);
        }

        [Fact]
        public void FlashEraseAndRebootAcceptTheDefaultResponses()
        {
            Assert.True(test.ExecuteFastBootFlashCommand(Serial, Bin, "flash boot", Path.Combine(Images(), "boot.img"), 30000));

            // A comma list erases each partition in turn, and each erase shows in the log.
            string log = TestFiles.Output(() => Assert.True(test.ExecuteFastBootEraseCommand(Serial, Bin, "system,userdata", 30000)));
            Assert.Contains("erasing 'system'", log);
            Assert.Contains("erasing 'userdata'", log);

            Assert.True(test.ExecuteFastBootRebootCommand(Serial, Bin));
            // Success leaves the error code at 0.
            Assert.Equal(0, test.SwDownloadErrCode);
        }

        [Fact]
        public void ToolAndImagePathsWithSpacesStayOneArgument()
        {
            // Both folder names contain a space, and only fastboot is copied into the tool folder.
            string tools = Path.Combine(TestFiles.NewFolder(), "fast boot");
            Directory.CreateDirectory(tools);
            File.Copy(Path.Combine(Bin, "fastboot"), Path.Combine(tools, "fastboot"));
            string images = Path.Combine(TestFiles.NewFolder(), "AP images");
            Directory.CreateDirectory(images);
            string boot = TestFiles.Write(images, "boot.img", 1024, 1);
            string response;

            Assert.True(test.ExecuteFastBootFlashCommand(Serial, tools, "flash boot", boot, 30000));
            Assert.True(test.ExecuteFastBootEraseCommand(Serial, tools, "system", 30000));
            Assert.True(test.FastBootRawCommand(Serial, tools, "getvar product", 10, out response));
            Assert.Contains("OKAY", response);
            Assert.True(test.FastBootRawCommand_Asynch(Serial, tools, "getvar product", 10, 10, out response));
            Assert.Contains("OKAY", response);
        }

        [Fact]
        public void FlashEndsAtTheTimeoutWhileFastbootWaitsForItsDevice()
        {
            // The script prints fastboot's waiting line on standard error and then sleeps for 20
            // seconds.
            string tools = TestFiles.Write(TestFiles.NewFolder(), "fastboot", "#!/bin/sh\necho '< waiting for any device >' >&2\nsleep 20\n");
            // chmod +x makes the script runnable, which needs a Unix-like system.
            Process.Start("chmod", "+x " + tools).WaitForExit();

            Stopwatch watch = Stopwatch.StartNew();
            // A timeout of 1000 must end the call long before the 20-second sleep ends; the check
            // allows up to 10 seconds.
            Assert.False(test.ExecuteFastBootFlashCommand(Serial, Path.GetDirectoryName(tools), "flash boot", Path.Combine(Images(), "boot.img"), 1000));
            Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
            // Either of two error codes is accepted.
            Assert.InRange(test.SwDownloadErrCode, 1157, 1158);
        }

        [Fact]
        public void IsDeviceInFastBootModeFindsOnlyTheAttachedSerial()
        {
            Assert.True(test.IsDeviceInFastBootMode(Bin, Serial, 10000));
            // An empty tool folder still succeeds, since Bin is first on PATH from the static
            // constructor.
            Assert.True(test.IsDeviceInFastBootMode("", Serial, 10000));

            Assert.False(test.IsDeviceInFastBootMode(Bin, Unattached, 10000));
            // The unattached serial gives false and error code 1148.
            Assert.Equal(1148, test.SwDownloadErrCode);
        }

        [Fact]
        public void RawCommandsReturnTheToolsOutput()
        {
            string response;
            // Spaces around the command are accepted, and the response holds fastboot's OKAY and
            // finished lines.
            Assert.True(test.FastBootRawCommand(Serial, Bin, " getvar product ", 10, out response));
            Assert.Contains("OKAY", response);
            Assert.Contains("finished", response);

            Assert.True(test.FastBootRawCommand_Asynch(Serial, "", "getvar product", 10, 10, out response));
            Assert.Contains("OKAY", response);
            Assert.Contains("finished", response);
        }

        [Fact]
        public void EmptyOrQuotedTokensAreRefusedWithTheirCodes()
        {
            double time, size, throughput;
            string response;
            // A double quote inside the serial is refused with 1138. The empty serials below each
            // fail with the code of their own method.
            Assert.False(test.UploadAPImageUsingFastBoot("0a1b\"2c3d", Bin, Images(), "boot.img", 30, out time, out size, out throughput));
            Assert.Equal(1138, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootFlashCommand("", Bin, "flash boot", "boot.img", 10000));
            Assert.Equal(1144, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootRebootCommand("", Bin));
            Assert.Equal(1146, test.SwDownloadErrCode);
            Assert.False(test.FastBootRawCommand("", Bin, "getvar product", 10, out response));
            Assert.Equal(1149, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootEraseCommand("", Bin, "system", 10000));
            Assert.Equal(1151, test.SwDownloadErrCode);
            // The asynchronous raw command is checked only for its false result.
            Assert.False(test.FastBootRawCommand_Asynch("", Bin, "getvar product", 10, 10, out response));
        }

        [Fact]
        public void MissingToolFolderAndFileNamesWithoutDotFail()
        {
            string images = Images();
            string missing = Path.Combine(images, "missing");
            double time, size, throughput;
            string response;
            // A tool folder that does not exist fails each method with its own code: 1139, 1145,
            // 1147, 1150 and 1153 in the order called.
            Assert.False(test.UploadAPImageUsingFastBoot(Serial, missing, images, "boot.img", 30, out time, out size, out throughput));
            Assert.Equal(1139, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootFlashCommand(Serial, missing, "flash boot", Path.Combine(images, "boot.img"), 10000));
            Assert.Equal(1145, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootRebootCommand(Serial, missing));
            Assert.Equal(1147, test.SwDownloadErrCode);
            Assert.False(test.FastBootRawCommand(Serial, missing, "getvar product", 10, out response));
            Assert.Equal(1150, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootEraseCommand(Serial, missing, "system", 10000));
            Assert.Equal(1153, test.SwDownloadErrCode);

            // A file name without a dot is refused by both upload forms, even though the file
            // exists.
            TestFiles.Write(images, "bootimg", 16, 1);
            Assert.False(test.UploadAPImageUsingFastBoot(Serial, Bin, images, "bootimg", 30, out time, out size, out throughput));
            Assert.False(test.UploadAPImageUsingFastBoot_Asynch(Serial, Bin, images, "bootimg", 30, 30, out time, out size, out throughput));
        }

        [Fact]
        public void UnmatchedUploadResponseGivesError1143WithItsLabel()
        {
            // A phone error left by another test would be logged in place of the code's label.
            Assert.True(test.ConnectToPhone_Simple());
            Assert.True(test.QPHONEMS_SwitchToDownloadMode());
            Assert.True(test.DisconnectFromServer());
            double time = 0, size = 0, throughput = 0;
            bool flashed = true;
            // With the unattached serial, fastboot waits for that device, and the upload's
            // response does not match.
            string log = TestFiles.Output(() => flashed = test.UploadAPImageUsingFastBoot(Unattached, Bin, Images(), "boot.img,system.img", 30, out time, out size, out throughput));

            Assert.False(flashed);
            Assert.Equal(1143, test.SwDownloadErrCode);
            Assert.Contains("< waiting for " + Unattached + " >", log);
            // The label follows the code, and the line ends right after it with
            // Environment.NewLine.
            Assert.Contains("[Debug] Error1143 SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot" + Environment.NewLine, log);
            // Size stays 0 because neither image is counted.
            Assert.Equal(0, size);
        }

        [Fact]
        public void UnattachedSerialFailsFlashEraseAndReboot()
        {
            string images = Images();
            double time, size, throughput;
            Assert.False(test.UploadAPImageUsingFastBoot_Asynch(Unattached, Bin, images, "boot.img", 30, 30, out time, out size, out throughput));
            Assert.False(test.ExecuteFastBootFlashCommand(Unattached, Bin, "flash boot", Path.Combine(images, "boot.img"), 10000));
            Assert.False(test.ExecuteFastBootEraseCommand(Unattached, Bin, "system,userdata", 10000));
            // Only the erase code is checked; the other calls are checked just for false.
            Assert.Equal(1154, test.SwDownloadErrCode);
            Assert.False(test.ExecuteFastBootRebootCommand(Unattached, Bin));
        }

        /// <summary>
        /// boot.img of 1 MB and system.img of 2 MB.
        /// </summary>
        static string Images()
        {
            string folder = TestFiles.NewFolder();
            TestFiles.Write(folder, "boot.img", 1 << 20, 1);
            TestFiles.Write(folder, "system.img", 2 << 20, 2);
            return folder;
        }

        /// <summary>
        /// The sum of the total times fastboot printed, from the log lines that start with the prefix:
        /// one line a flash.
        /// </summary>
        static double ReportedTime(string log, string prefix)
        {
            // Multiline lets ^ match at each line start. For the lines finished. total time:
            // 0.500s and finished. total time: 1.250s the sum is 1.75. InvariantCulture parses the
            // dot as the decimal point whatever the machine's culture.
            return Regex.Matches(log, "^" + Regex.Escape(prefix) + @"finished\. total time: ([0-9.]+)s", RegexOptions.Multiline).Cast<Match>()
                .Sum(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture));
        }

        static string StubsBin()
        {
            DirectoryInfo folder = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test output folder to the first ancestor holding SwDownload.sln.
            // If there is no such ancestor, Parent becomes null above the root and the loop
            // throws.
            while (!File.Exists(Path.Combine(folder.FullName, "SwDownload.sln")))
                folder = folder.Parent;
            return Path.Combine(folder.FullName, "stubs", "bin");
        }
    }
}
