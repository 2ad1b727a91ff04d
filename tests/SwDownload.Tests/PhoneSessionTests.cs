/*
 * Drives the phone's session calls from a fresh test object per test, with no connection made up
 * front. Each test opens what it needs: a plain connection, a Sahara or Firehose port, or download
 * mode. Later calls then depend on the state earlier ones left, such as download mode after a
 * switch or a Firehose session after OpenPort. The phone answers only on port 1, so calls on ports
 * 3 or 4 are used for the failure cases. Error codes and console text are checked after failing
 * calls.
 */
using System.IO;
using QC.QTMDotNetKernelInterface;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// Connecting, Sahara and Firehose sessions, download mode and resets, Firehose settings, SIM
    /// settings and SPC, and library logging on the stand-in phone, which sits on port 1.
    /// </summary>
    public class PhoneSessionTests : PhoneTests
    {
        [Fact]
        public void ConnectFindsThePhonePortAndDisconnects()
        {
            Assert.True(test.ConnectToPhone_Simple());
            Assert.True(test.IsPhoneConnected());
            // The phone sits on port 1, so verifying index 0 against port 1 passes.
            Assert.True(test.VerifyPhoneConnect(0, 1));
            int changed;
            // The notify call reports the port it was given back through changed.
            Assert.True(test.SendPortChangeNotify(5, out changed));
            Assert.Equal(5, changed);
            Assert.True(test.WaitForDevice(0));
            Assert.True(test.DisconnectFromServer());
            Assert.False(test.IsPhoneConnected());

            // With a zero timeout, probing the ports that have no phone does not wait.
            test.ComportTimeOut = 0;
            string port, connectedPort;
            // The empty entry between the commas is passed over, and port 1 is found. The port is
            // also stored in the CONNECTED_PORT_INFO global variable. The phone is found but not
            // left connected, as the check below shows.
            Assert.True(test.IdentifyDevicePort("3,,1", out port));
            GlobalVariable.GetGlobalVariable("CONNECTED_PORT_INFO", out connectedPort);
            Assert.Equal("1", port);
            Assert.Equal("1", connectedPort);
            Assert.False(test.IsPhoneConnected());
            Assert.True(test.DisconnectFromAllServers());
        }

        [Fact]
        public void IdentifyDevicePortFailsWithoutAPhoneOnTheListedPorts()
        {
            test.ComportTimeOut = 0;
            string port;
            // No listed port has the phone, so the call fails and returns an empty port.
            Assert.False(test.IdentifyDevicePort("3,4", out port));
            Assert.Equal("", port);
            // An empty list gives 1106 and a null list gives 1105, so callers can tell the two
            // apart.
            Assert.False(test.IdentifyDevicePort("", out port));
            Assert.Equal(1106, test.SwDownloadErrCode);
            Assert.False(test.IdentifyDevicePort(null, out port));
            Assert.Equal(1105, test.SwDownloadErrCode);
        }

        [Fact]
        public void CallsWithoutAConnectedPhoneFailWithTheReason()
        {
            // No connection is made in this test, so each call fails. The Firehose NOP prints the
            // reason to the console.
            string output = TestFiles.Output(() => Assert.False(test.QPHONEMS_FireHoseNOP()));
            Assert.Contains("Phone is not connected", output);

            Assert.False(test.SB2MultiImageUpload());
            Assert.Equal(1110, test.SwDownloadErrCode);
            Assert.False(test.NV_EFSSync());
            // Port 4 fails because the phone answers only on port 1.
            Assert.False(test.QPHONEMS_FireHoseOpenPort(4));
        }

        [Fact]
        public void SaharaAndFirehoseSessionsOpenOnThePhonePort()
        {
            string programmer = TestFiles.Write(folder, "prog_firehose.elf", 300, 1);
            ulong version, serial, msmId;
            string pkHash;
            // Opening Sahara on port 1 in download mode returns a nonzero protocol version.
            Assert.True(test.QPHONEMS_SaharaOpenPort(out version, 1, SwDownloadTest.SaharaDownloadMode.Download, 5));
            Assert.NotEqual(0UL, version);
            Assert.True(test.QPHONEMS_Sahara_SetImageTransferMode(out version, 1));
            Assert.NotEqual(0UL, version);
            // The programmer file is sent from the given folder, and its full path is printed.
            string output = TestFiles.Output(() => Assert.True(test.QPHONEMS_SaharaArmPrgDownload(folder, "prog_firehose.elf")));
            Assert.Contains("Downloaded " + programmer, output);
            Assert.False(test.QPHONEMS_SaharaArmPrgDownload(folder, "missing.elf"));
            Assert.True(test.DisconnectFromServer_Sahara());

            // With validation off and 0 as the expected id, the call only reports the chip's
            // serial, MSM id and PK hash, and the hash comes back as 64 characters.
            Assert.True(test.QPHONEMS_SaharaOpenPortWithChipValidation(1, SwDownloadTest.SelectOption.No, 0, out serial, out msmId, out pkHash, out version, SwDownloadTest.SaharaDownloadMode.Download, 5));
            Assert.Equal(64, pkHash.Length);
            // The msmId argument is evaluated before the call, so the value read on the call above
            // is the one checked. Passing that value passes the check. The call below passes a
            // different id and fails.
            Assert.True(test.QPHONEMS_SaharaOpenPortWithChipValidation(1, SwDownloadTest.SelectOption.Yes, msmId, out serial, out msmId, out pkHash, out version, SwDownloadTest.SaharaDownloadMode.Download, 5));
            Assert.False(test.QPHONEMS_SaharaOpenPortWithChipValidation(1, SwDownloadTest.SelectOption.Yes, msmId + 1, out serial, out msmId, out pkHash, out version, SwDownloadTest.SaharaDownloadMode.Download, 5));
            Assert.False(test.QPHONEMS_SaharaOpenPort(out version, 4, SwDownloadTest.SaharaDownloadMode.Download, 5));

            // eMMC library mode is set before the Firehose port is opened.
            Assert.True(test.QPHONEMS_SetEmmcLibMode(true));
            Assert.True(test.QPHONEMS_FireHoseOpenPort(1));
            Assert.True(test.DisconnectFromServer_FireHose());
            // Reconnecting through the simple Firehose connect leaves the phone connected.
            Assert.True(test.QPHONEMS_ConnectToServerSimple_FireHose());
            Assert.True(test.IsPhoneConnected());
        }

        [Fact]
        public void DownloadModeFollowsSwitchesAndResets()
        {
            string mode;
            Assert.True(test.ConnectToPhone_Simple());
            // Reset takes the phone out of download mode, so the status check and the NOP both
            // fail. The mode text is returned either way.
            Assert.True(test.Reset(0));
            Assert.False(test.CheckDeviceStatus(100, out mode));
            Assert.Equal("Not in e Download Mode", mode);
            Assert.False(test.QPHONEMS_DLoad_SendNop(100));

            Assert.True(test.QPHONEMS_SwitchToDownloadMode());
            Assert.True(test.CheckDeviceStatus(100, out mode));
            Assert.Equal("In e Download Mode", mode);
            Assert.True(test.QPHONEMS_DLoad_SendNop(100));
            Assert.True(test.QPHONEMS_DLoad_SendNop_WithRetries(100, 2, 0));
            // The retry, factory-token and erase calls come after the switch, while the phone is
            // in download mode.
            Assert.True(test.QPHONEMS_SetupStrmDlRetries(1, 2, 3, 4));
            Assert.True(test.QPHONEMS_SetFactoryToken("FACTORY"));
            Assert.True(test.QPHONEMS_EraseEMMC(100, 0, 8));

            // Each reset leaves download mode. SwitchToEDL enters it again, and Reset(0) leaves it
            // once more.
            Assert.True(test.QPHONEMS_Dload_Reset());
            Assert.False(test.CheckDeviceStatus(100, out mode));
            Assert.True(test.QPHONEMS_SwitchToDownloadMode_NopValidationOptional(true));
            Assert.True(test.QPHONEMS_StrmDownload_Reset());
            Assert.False(test.CheckDeviceStatus(100, out mode));
            Assert.True(test.QPHONEMS_SwitchToEDL());
            Assert.True(test.CheckDeviceStatus(100, out mode));
            Assert.True(test.Reset(0));
            Assert.False(test.CheckDeviceStatus(100, out mode));
        }

        [Fact]
        public void DloadVersionReqKeepsTheCallbacksOfTheRequest()
        {
            Assert.True(test.ConnectToPhone_Simple());
            Assert.True(test.QPHONEMS_SwitchToDownloadMode());
            // The download-mode version callback is printed to the console and also kept in
            // CallBackInfo.
            Assert.Contains("[CallBack] DLoad version", TestFiles.Output(() => Assert.True(test.QPHONEMS_DloadVersionReq())));
            Assert.Contains("DLoad version", test.CallBackInfo);
        }

        [Fact]
        public void FirehoseSettingsAreSentAndCheckedByThePhone()
        {
            TestFiles.Write(folder, "cmd.xml", "<?xml version=\"1.0\" ?><data><nop/></data>");
            // broken.xml is not well-formed XML, because the nop tag is never closed. It is used
            // below to make the command call fail.
            TestFiles.Write(folder, "broken.xml", "<data><nop></data>");
            TestFiles.Write(folder, "table.bin", 64, 1);
            // The settings below are all sent over this Firehose session.
            Assert.True(test.QPHONEMS_FireHoseOpenPort(1));

            Assert.True(test.QPHONEMS_FireHoseConfigure("49152", "eMMC", "8x26", "100", false, false, false, false, false));
            // The first argument must be a number, so "large" is refused while "49152" is
            // accepted.
            Assert.False(test.QPHONEMS_FireHoseConfigure("large", "eMMC", "8x26", "100", false, false, false, false, false));
            Assert.True(test.QPHONEMS_FireHoseNOP());
            Assert.True(test.QPHONEMS_EnableSkipStorageInit_FireHose(true));
            Assert.True(test.QPHONEMS_EnableReadDataValidation_Firehose(false));
            Assert.True(test.QPHONEMS_EnableReadDataWithSHA256Validation_Firehose(false));
            Assert.True(test.QPHONEMS_EnableReadSHA256Validation_Firehose(false));
            Assert.True(test.QPHONEMS_SetReadbackMode_Firehose(SwDownloadTest.ReadbackMode.NO_READ_BACK));
            Assert.True(test.QPHONEMS_EnableDataLogToFile_Firehose(true));
            Assert.True(test.QPHONEMS_SetSendDataDelay_Firehose(5));
            Assert.True(test.QPHONEMS_FireHoseSetBootableStorageDrive("1"));
            // The drive is also given as a string, so "one" is refused.
            Assert.False(test.QPHONEMS_FireHoseSetBootableStorageDrive("one"));
            Assert.True(test.QPHONEMS_EnableVIP(8192, "table.bin", ""));
            // The table file must exist, so a missing one makes the VIP call fail.
            Assert.False(test.QPHONEMS_EnableVIP(8192, "missing.bin", ""));
            Assert.True(test.QPHONEMS_EnableDryRun(8192, "table.bin", "chained.bin"));
            Assert.True(test.QPHONEMS_ExecuteCommandXML_FireHose("cmd.xml"));
            Assert.False(test.QPHONEMS_ExecuteCommandXML_FireHose("broken.xml"));
            Assert.False(test.QPHONEMS_ExecuteCommandXML_FireHose("missing.xml"));
            Assert.True(test.QPHONEMS_FireHose_Reset("reset", 0));
            // Only known reset commands are accepted, so "blink" is refused.
            Assert.False(test.QPHONEMS_FireHose_Reset("blink", 0));
        }

        [Fact]
        public void SkipFilesAndEraseTakeEffectOnStorage()
        {
            TestFiles.Write(folder, "block.bin", 1024, 9);
            // The rawprogram file lists absent.img, which is never written. The upload can pass
            // only while that file is skipped.
            TestFiles.Rawprogram(folder, "rawprogram0.xml", "absent.img@10");
            TestFiles.Write(folder, "patch0.xml", "<patches/>");
            float size, throughput;
            Assert.True(test.QPHONEMS_FireHoseOpenPort(1));
            try
            {
                test.SkipFiles = "absent.img";
                Assert.True(test.QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles());
                Assert.True(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));
            }
            finally
            {
                // The skip list is cleared in finally, so it does not outlast the test when an
                // assert fails.
                test.SkipFiles = "";
                test.QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles();
            }
            // With the skip list empty, the same upload fails on the missing image.
            Assert.False(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));

            // The 1024 bytes fill 2 sectors of 512 from sector 20 on drive 3. After the erase,
            // reading them back gives all zero bytes.
            Assert.True(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(3, "20", 2, 512, "block.bin", false, ""));
            Assert.True(test.QPHONEMS_FireHose_Erase("3", 100));
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(3, "20", 2, 512, "erased.bin", false, ""));
            Assert.Equal(new byte[1024], File.ReadAllBytes(Path.Combine(folder, "erased.bin")));
        }

        [Fact]
        public void NvSettingsSyncAndSpcReachThePhone()
        {
            Assert.True(test.ConnectToPhone_Simple());
            Assert.True(test.NV_EFSSync());
            Assert.True(test.QPHONEMS_EfsSyncWithWait(10));
            Assert.True(test.QPHONEMS_NV_SetTargetSupportMultiSIM(true));
            Assert.True(test.QPHONEMS_NV_SetCurrentSubscriptionIndex(1));
            Assert.True(test.QPHONEMS_SendDefaultSPC("123456"));
            // A six-digit SPC and an empty one are both accepted.
            Assert.True(test.QPHONEMS_SendDefaultSPC(""));

            // A five-digit SPC fails with 1168.
            Assert.False(test.QPHONEMS_SendDefaultSPC("12345"));
            Assert.Equal(1168, test.SwDownloadErrCode);
        }

        [Fact]
        public void LoggingWritesTheLibraryCallsUntilStopped()
        {
            Assert.True(test.QPHONE_StartLog(true, folder, "qmsl.txt"));
            test.IsPhoneConnected();
            Assert.True(test.QPHONE_StartLog(false, "", ""));
            // This connect runs after logging stopped, so its library call is absent from the log,
            // while the IsPhoneConnected call made before the stop is in it.
            test.ConnectToPhone_Simple();
            string log = File.ReadAllText(Path.Combine(folder, "qmsl.txt"));
            Assert.Contains("IsPhoneConnected", log);
            Assert.DoesNotContain("connectToServerAutoDetect", log);
            // A log folder that does not exist makes StartLog fail.
            Assert.False(test.QPHONE_StartLog(true, Path.Combine(folder, "missing"), "qmsl.txt"));

            string current = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(folder);
            try
            {
                // The index is inserted before the extension, giving station_3.txt. A ".log" name
                // is refused.
                Assert.True(test.EnableQMSLLogging("station.txt", "3", false));
                // The second argument to Path.Combine is a rooted path, so the folder is dropped
                // and the file is looked for in that absolute log directory.
                Assert.True(File.Exists(Path.Combine(folder, @"C:\Talvavan\QRD\SWDL\QMSL_Log\", "station_3.txt")));
                Assert.False(test.EnableQMSLLogging("station.log", "3", false));
            }
            finally
            {
                // Logging is stopped and the current directory restored in finally, so neither
                // carries over if an assert fails.
                test.QPHONE_StartLog(false, "", "");
                Directory.SetCurrentDirectory(current);
            }
        }
    }
}
