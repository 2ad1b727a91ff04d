/*
 * Runs each upload, backup and restore path against the phone and then checks the files or storage
 * they leave behind. Every test gets a new instance, so the constructor points the host at the
 * per-test folder and connects first, and each test can use plain file names. Storage contents are
 * read back through Backup, which is also how most uploads are checked. Where a test writes files,
 * it writes them with TestFiles before the call that reads them. Failure cases come last in each
 * test and remove or misname one input at a time, then check the error code or message.
 */
using System;
using System.IO;
using System.Linq;
using QC.QTMDotNetKernelInterface;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// Files sent to and read from the stand-in phone: multi-image and flat-build uploads, sector
    /// blocks, user partitions, QCN backup and restore, QPST-era files, WP8 files and FFU break-down.
    /// </summary>
    public class PhoneImageTests : PhoneTests
    {
        public PhoneImageTests()
        {
            // Relative names given to the test object, such as "dbl.mbn" or "rawprogram0.xml", are
            // resolved in this folder. The tests write their files here under those names.
            test.SwDirectoryName = folder;
            // Connecting here means every test below starts with a phone session open and needs no
            // connect step of its own.
            Assert.True(test.ConnectToPhone_Simple());
        }

        /// <summary>
        /// Reads the given count of 512-byte sectors on drive 0 into backup.bin in the folder and
        /// returns its bytes. The start sector is a string, so it can be a number such as "100" or
        /// an expression such as "NUM_DISK_SECTORS-8". The false and empty arguments leave the file
        /// name with no serial suffix. Each call overwrites the file from the call before.
        /// </summary>
        byte[] Backup(string startSector, uint sectors)
        {
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, startSector, sectors, 512, "backup.bin", false, ""));
            return File.ReadAllBytes(Path.Combine(folder, "backup.bin"));
        }

        [Fact]
        public void MultiImageUploadsGiveThroughputFromTheFileSizes()
        {
            // Sizes grow with the index: 10240, 20480 and so on up to 61440 bytes. The six sizes
            // add up to 10240 × 21 = 215040 bytes, which is the 210 KB checked below.
            string[] sb2 = { "partition.mbn", "dbl.mbn", "fsbl.mbn", "osbl.mbn", "amss.mbn", "cefs_modem.mbn" };
            for (int i = 0; i < sb2.Length; i++)
                TestFiles.Write(folder, sb2[i], 10240 * (i + 1), (byte)i);
            test.CalculateThroughput = SwDownloadTest.SelectOption.Yes;

            // TestFiles.Output returns the console text written while the action runs, so the
            // totals printed by the upload can be checked.
            string output = TestFiles.Output(() => Assert.True(test.QPHONEMS_UploadSB2MultiImage()));
            Assert.Contains("TotalNumOfFiles: 6", output);
            Assert.Contains("TotalFilesSizeBytesKB: 210", output);
            Assert.True(test.SwDownloadThroughput > 0);
            // SB2MultiImageUpload is a second entry point for the same SB2 upload. It succeeds on
            // the same files.
            Assert.True(test.SB2MultiImageUpload());

            // Chained assignments point the SB1 loader and header names at two of the files
            // written above. The three header names left empty are not sent.
            test.PriBootLoader_FileName = test.QCSecBootLoader_FileName = "dbl.mbn";
            test.QCSecBootLoaderHeader_FileName = test.OEMSecBootLoader_FileName = test.OEMSecBootLoaderHeader_FileName = "fsbl.mbn";
            test.ModemFileHeader_FileName = test.AppsFileHeader_FileName = test.AppsBootLoaderFileHeader_FileName = "";
            Assert.True(test.QPHONEMS_UploadSB1MultiImage());
            // With every file name empty and the same flags, the SB1 boot loader call still
            // succeeds.
            Assert.True(test.QPHONEMS_UploadSB1BootLoader("", "", "", "", "", "", true, true, false, 0, 0));

            // With one image of the set gone, the SB2 upload fails and reports QMSL error code 1.
            // The error text names the missing file.
            File.Delete(Path.Combine(folder, "osbl.mbn"));
            Assert.False(test.QPHONEMS_UploadSB2MultiImage());
            Assert.Equal(1, test.QMSLErrorCode);
            Assert.Contains("osbl.mbn", test.SwDownloadErrorInfo);
        }

        [Fact]
        public void SB1BootLoaderSendsTheFilesItIsGiven()
        {
            // Write returns the full path, and the "Downloaded" line prints that same path.
            string armprg = TestFiles.Write(folder, "prog.mbn", 2048, 1);
            TestFiles.Write(folder, "part.mbn", 512, 2);

            string output = TestFiles.Output(() => Assert.True(test.QPHONEMS_UploadSB1BootLoader("prog.mbn", "part.mbn", "", "", "", "", true, true, false, 0, 0)));
            Assert.Contains("Downloaded " + armprg, output);
            // qcsbl.mbn was never written, so the call fails and names that file in its error
            // text.
            Assert.False(test.QPHONEMS_UploadSB1BootLoader("prog.mbn", "", "qcsbl.mbn", "", "", "", true, true, false, 0, 0));
            Assert.Contains("qcsbl.mbn", test.SwDownloadErrorInfo);
        }

        [Fact]
        public void SB1ThroughputIsLeftAtZeroWhenNoTimeWasReported()
        {
            test.CalculateThroughput = SwDownloadTest.SelectOption.Yes;
            // All file names are empty, so no transfer is timed. Throughput stays at 0 even though
            // CalculateThroughput is on.
            Assert.True(test.QPHONEMS_UploadSB1BootLoader("", "", "", "", "", "", true, true, false, 0, 0));
            Assert.Equal(0, test.SwDownloadThroughput);
        }

        [Fact]
        public void SleepTimesReachThePhoneInMillisecondsOnEveryRun()
        {
            // Every file that the download-mode and upload calls below read is written first, so
            // none of them stops before its wait is logged.
            foreach (string name in new[] { "prog.mbn", "sbl1.mbn", "nor.mbn", "cdt.bin", "rawprogram0.xml", "patch0.xml" })
                TestFiles.Write(folder, name, 512, 3);
            test.ARMPRGFileName = "prog.mbn";
            Assert.True(test.QPHONE_StartLog(true, folder, "qmsl.txt"));

            // The results of these eight calls are not checked. Only the sleep times they write to
            // the library log between StartLog(true) and StartLog(false) matter, one line per
            // call.
            test.QPHONEMS_SwitchToDownloadMode();
            test.QPHONEMS_SwitchToDownloadMode_NopValidationOptional(false);
            test.QPHONEMS_UploadSB1MultiImage();
            test.QPHONEMS_UploadSB2MultiImage();
            test.QPHONEMS_UploadEmmcUserParitionImage("sbl1.mbn");
            test.QPHONEMS_UploadNORImage("prog.mbn", "nor.mbn", SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No);
            test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("prog.mbn", "rawprogram0.xml", "patch0.xml", "cdt.bin", SwDownloadTest.SelectOption.No);
            test.QPHONEMS_SwitchToDownloadMode();
            Assert.True(test.QPHONE_StartLog(false, "", ""));

            // The host's defaults: 5 s to download mode, 3 s to the go command.
            string[] waits = File.ReadAllLines(Path.Combine(folder, "qmsl.txt")).Where(line => line.Contains("sleepTime")).ToArray();
            // Eight is one line for each call from the first switch to download mode to the last.
            Assert.Equal(8, waits.Length);
            // The download-mode wait is always 5000 ms. The go-command wait is 3000 ms on the
            // calls that send a go command and 0 on the others.
            Assert.All(waits, line => Assert.Matches("sleepTimeToDownloadMode=5000 sleepTimeToGoCommand=(0|3000)$", line));
        }

        [Fact]
        public void FlatBuildUploadsWriteTheImagesToStorage()
        {
            byte[] boot = File.ReadAllBytes(TestFiles.Write(folder, "boot.img", 8192, 1));
            byte[] system = File.ReadAllBytes(TestFiles.Write(folder, "system.img", 4096, 2));
            // The rawprogram files place boot.img at sector 100 and system.img in the last sectors
            // of the disk. The two Backup calls below read them back at those places.
            TestFiles.Rawprogram(folder, "rawprogram0.xml", "boot.img@100", "@0");
            TestFiles.Rawprogram(folder, "rawprogram1.xml", "system.img@NUM_DISK_SECTORS-8.");
            TestFiles.Write(folder, "patch0.xml", "<patches/>");
            float size, throughput;

            Assert.True(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));
            // Size is given in MB: 8192 / 1048576 = 0.0078125.
            Assert.Equal(8192 / 1048576f, size);
            // Sixteen sectors of 512 bytes are 8192 bytes, the whole of boot.img.
            Assert.Equal(boot, Backup("100", 16));
            // The trailing 2 tells the call how many rawprogram/patch pairs to use, here the first
            // two. The remaining names stay empty.
            Assert.True(test.QPHONEMS_UploadEmmcImages_FireHose("rawprogram0.xml", "patch0.xml", "rawprogram1.xml", "patch0.xml",
                "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 2, out size, out throughput));
            // Sizes add up across both rawprogram files: (8192 + 4096) / 1048576.
            Assert.Equal((8192 + 4096) / 1048576f, size);
            // Eight 512-byte sectors from NUM_DISK_SECTORS-8 are the last 4096 bytes of the disk,
            // the size of system.img.
            Assert.Equal(system, Backup("NUM_DISK_SECTORS-8", 8));
            Assert.True(test.QPHONEMS_UploadEmmcImage_FireHose_NoPatch("rawprogram1.xml", out size, out throughput, true));

            // patch1.xml was never written, so the upload fails.
            Assert.False(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch1.xml", out size, out throughput));
            File.Delete(Path.Combine(folder, "boot.img"));
            // The same call that passed above fails once the image it lists is gone.
            Assert.False(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));
        }

        [Fact]
        public void SectorBlocksRoundTripAndEmptyWithThePattern()
        {
            // The file name carries the serial suffix "_SN1". The restore below names "block.bin"
            // with the serial flag set and "SN1", and so reads this file. Its 2048 bytes fill 4
            // sectors of 512.
            byte[] block = File.ReadAllBytes(TestFiles.Write(folder, "block.bin_SN1", 2048, 5));
            Assert.True(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "300", 4, 512, "block.bin", true, "SN1"));
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "300", 4, 512, "copy.bin", true, "SN1"));
            // The backup adds the same suffix to its output name, so the copy lands in
            // copy.bin_SN1.
            Assert.Equal(block, File.ReadAllBytes(Path.Combine(folder, "copy.bin_SN1")));

            float size, throughput;
            // EMPTY_PATTEN_ALL_1 fills 8 sectors from 300 with 0xFF, which is 4096 bytes. The fill
            // is also written to a host file named after its start, count and sector size.
            Assert.True(test.QPHONEMS_FireHose_Empty(SwDownloadTest.EMPTY_PATTEN.EMPTY_PATTEN_ALL_1, 0, "300", 8, 512, out size, out throughput));
            byte[] ones = Enumerable.Repeat((byte)0xFF, 8 * 512).ToArray();
            Assert.Equal(ones, File.ReadAllBytes(Path.Combine(folder, "One_Out_300_8_512.bin")));
            Assert.Equal(ones, Backup("300", 8));
            // Without the serial flag the restore looks for plain block.bin. Only block.bin_SN1
            // exists, so it fails.
            Assert.False(test.QPHONEMS_RestoreEmmcDataBlock_FireHose(0, "300", 4, 512, "block.bin", false, ""));
        }

        [Fact]
        public void BuildPathIsChosenByTheStorageSize()
        {
            string big = Directory.CreateDirectory(Path.Combine(folder, "big")).FullName;
            string small = Directory.CreateDirectory(Path.Combine(folder, "small")).FullName;
            string selected;

            // A threshold of 1 is below any real storage size, so the first path is chosen. No
            // size can exceed ulong.MaxValue, so that threshold chooses the second path. The
            // result is stored in the BINARY_IMAGE_FOLDER_PATH global variable.
            Assert.True(test.QPHONEMS_SelectBuildPathByStorageSize_FireHose(0, 1, big, small));
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out selected);
            Assert.Equal(big, selected);
            Assert.True(test.QPHONEMS_SelectBuildPathByStorageSize_FireHose(0, ulong.MaxValue, big, small));
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out selected);
            Assert.Equal(small, selected);
            // A chosen folder that does not exist makes the call fail, even though the small path
            // does exist.
            Assert.False(test.QPHONEMS_SelectBuildPathByStorageSize_FireHose(0, 1, Path.Combine(folder, "none"), small));
        }

        [Fact]
        public void UserPartitionImagesAreSentWithTheProgrammer()
        {
            foreach (string name in new[] { "prog.mbn", "sbl1.mbn", "nor.mbn", "cdt.bin", "gpt.bin", "modem.img" })
                TestFiles.Write(folder, name, 512, 3);
            TestFiles.Rawprogram(folder, "rawprogram0.xml", "cdt.bin@0");
            TestFiles.Write(folder, "patch0.xml", "<patches/>");
            test.ARMPRGFileName = "prog.mbn";

            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImage("sbl1.mbn"));
            Assert.True(test.QPHONEMS_UploadNORImage("prog.mbn", "nor.mbn", SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No));
            Assert.True(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("prog.mbn", "rawprogram0.xml", "patch0.xml", "cdt.bin", SwDownloadTest.SelectOption.Yes));
            // The partition name "modem" is paired with modem.img, which exists. The call below
            // pairs "apps" with apps.img, which was never written, and so fails.
            Assert.True(test.QPHONEMS_DownloadUserPartitions("prog.mbn", "gpt.bin", "modem", "modem.img", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 1));
            Assert.False(test.QPHONEMS_DownloadUserPartitions("prog.mbn", "gpt.bin", "apps", "apps.img", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", 1));

            // Each failure case breaks one input. A missing image gives 1120, an unknown
            // programmer file gives 1121, and a build folder that does not exist gives 1119.
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("sbl2.mbn"));
            Assert.Equal(1120, test.SwDownloadErrCode);
            Assert.False(test.QPHONEMS_UploadNORImage("prog.mbn", "nor2.mbn", SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No));
            // Changing ARMPRGFileName changes the programmer used by UploadEmmcUserParitionImage,
            // since that call takes only the image name.
            test.ARMPRGFileName = "prog2.mbn";
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("sbl1.mbn"));
            Assert.Equal(1121, test.SwDownloadErrCode);
            TestFiles.UseBuildFolder(Path.Combine(folder, "none"));
            Assert.False(test.QPHONEMS_UploadEmmcUserParitionImage("sbl1.mbn"));
            Assert.Equal(1119, test.SwDownloadErrCode);
        }

        [Fact]
        public void CdtUploadFindsThePatchFileInARelativeBuildFolder()
        {
            foreach (string name in new[] { "prog.mbn", "cdt.bin", "rawprogram0.xml", "patch0.xml" })
                TestFiles.Write(folder, name, 512, 4);
            string directory = Environment.CurrentDirectory;
            // Set to the folder's parent, so the folder's bare name given below resolves as a
            // relative build folder.
            Environment.CurrentDirectory = Path.GetDirectoryName(folder);
            try
            {
                TestFiles.UseBuildFolder(Path.GetFileName(folder));
                Assert.True(test.QPHONEMS_UploadEmmcUserParitionImageWithCDT("prog.mbn", "rawprogram0.xml", "patch0.xml", "cdt.bin", SwDownloadTest.SelectOption.No));
            }
            finally
            {
                // Restored in finally because the current directory belongs to the whole process,
                // and a failed assert would otherwise leave it changed.
                Environment.CurrentDirectory = directory;
            }
        }

        [Fact]
        public void QcnBackupRestoresTheNvItems()
        {
            // The definitions file lists the NV items to back up. Item 4711 is the one written
            // below.
            string definitions = TestFiles.Write(folder, "nv.def", "NV 4711\nNV 4712\n");
            GlobalVariable.SetGlobalVariable("SN", "SN42");
            test.NV_ID = 4711;
            test.NV_Type = "Hex";
            test.NV_NumBytes = 2;
            test.NV_InputValue = "0x0A0B";
            // Writes 0x0A0B first so the backup holds it. The second write of 0x0C0D then shows
            // that the restore brings back the backed-up value.
            Assert.True(test.NV_WriteItem());
            int result;
            string text, log;

            Assert.True(test.QPHONEMS_DownloadQcnFileFromPhone(definitions, Path.Combine(folder, "backup.qcn"), true,
                SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.Yes, SwDownloadTest.SelectOption.No, out result, out text, out log));
            // With the serial flag true, the serial from the SN global variable is appended before
            // the extension: backup.qcn becomes backupSN42.qcn.
            Assert.True(File.Exists(Path.Combine(folder, "backupSN42.qcn")));
            test.NV_InputValue = "0x0C0D";
            Assert.True(test.NV_WriteItem());
            Assert.True(test.QPHONEMS_UploadQcnFileToPhone(Path.Combine(folder, "backup.qcn"), false,
                SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.Yes, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, out result, out text, out log));
            Assert.True(test.NV_ReadItem());
            // Reading 0x0A0B back shows that the restore overwrote the later 0x0C0D.
            Assert.Equal("0x0A0B", test.NV_OutputValue);

            Assert.True(test.QPHONEMS_BackupNVFromMobileToQCN(Path.Combine(folder, "nv.qcn"), false,
                SwDownloadTest.SelectOption.Yes, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, out result, out text, out log));
            // The written file is nv1.qcn. The 1 matches the phone's port when the first option is
            // Yes, and the file contains an entry for item 4711.
            Assert.Contains("4711=", File.ReadAllText(Path.Combine(folder, "nv1.qcn")));

            Assert.False(test.QPHONEMS_UploadQcnFileToPhone(Path.Combine(folder, "missing.qcn"), false,
                SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, out result, out text, out log));
            // A QCN file that does not exist gives 1126 on restore. A definitions file that does
            // not exist gives 1124 on backup.
            Assert.Equal(1126, test.SwDownloadErrCode);
            Assert.False(test.QPHONEMS_DownloadQcnFileFromPhone(Path.Combine(folder, "missing.def"), Path.Combine(folder, "b.qcn"), false,
                SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, out result, out text, out log));
            Assert.Equal(1124, test.SwDownloadErrCode);
        }

        [Fact]
        public void QcnBackupTaggedWithPortAndPanelIsFoundByTheRestore()
        {
            // DUT_INDEX is read as the panel number when the last option is Yes.
            GlobalVariable.SetGlobalVariable("DUT_INDEX", "2");
            int result;
            string text, log;

            string output = TestFiles.Output(() => Assert.True(test.QPHONEMS_BackupNVFromMobileToQCN(Path.Combine(folder, "tagged.qcn"), false,
                SwDownloadTest.SelectOption.Yes, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.Yes, out result, out text, out log)));
            // Both tags are appended before the extension, port 1 and then panel 2, giving
            // tagged12.qcn. The restore with the same options finds this file from the plain name
            // tagged.qcn.
            Assert.Contains("Added the Panel (DUT_INDEX): " + Path.Combine(folder, "tagged12.qcn"), output);
            Assert.True(test.QPHONEMS_UploadQcnFileToPhone(Path.Combine(folder, "tagged.qcn"), false,
                SwDownloadTest.SelectOption.Yes, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.No, SwDownloadTest.SelectOption.Yes, out result, out text, out log));
        }

        [Fact]
        public void QpstDownloadsKeepTheEfsImageAndReadTheVersion()
        {
            byte[] modem = File.ReadAllBytes(TestFiles.Write(folder, "cefs_modem.mbn", 3000, 4));
            TestFiles.Write(folder, "partition.mbn", 100, 5);
            TestFiles.Write(folder, "all.mbn", 100, 6);
            // With this option on, the QPST calls take their files from the host folder set in the
            // constructor.
            test.UseDirectoryPathFromQMSCT = SwDownloadTest.SelectOption.Yes;

            Assert.True(test.UploadHexFile());
            Assert.True(test.UploadCEFSFile());
            string efs = Path.Combine(folder, "efs.bin");
            test.LocalFile = efs;
            Assert.True(test.DownloadCEFSFile());
            // The EFS image read back from the phone matches the cefs_modem.mbn sent by
            // UploadCEFSFile.
            Assert.Equal(modem, File.ReadAllBytes(efs));
            Assert.True(test.FactoryImageDownload());
            Assert.True(test.DisplayVersion());
            // DisplayVersion fills SWVersion and CompileDate. The test checks only that neither is
            // empty.
            Assert.NotEqual("", test.SWVersion);
            Assert.NotEqual("", test.CompileDate);

            test.CefsModemFileName = "missing.mbn";
            Assert.False(test.UploadCEFSFile());
            // A missing CEFS modem file gives 1161.
            Assert.Equal(1161, test.SwDownloadErrCode);
            test.LocalFile = Path.Combine(folder, "missing.img");
            Assert.False(test.FactoryImageDownload());
        }

        [Fact]
        public void FilesGoToThePhoneAndComeBack()
        {
            string host = TestFiles.Write(folder, "prov.txt", "provisioning");
            // Two host files: plain prov.txt and prov.txt with the serial SN9 appended. With the
            // SN option the upload sends the suffixed one.
            TestFiles.Write(folder, "provSN9.txt", "provisioning for SN9");
            GlobalVariable.SetGlobalVariable("SN", "SN9");
            GlobalVariable.SetGlobalVariable("PANEL", "");

            Assert.True(test.WP8_Upload_File_To_Target("/data/prov.txt", host, SwDownloadTest.SelectBackupRestoreOption.SN));
            Assert.True(test.WP8_Download_File_From_Target("/data/prov.txt", Path.Combine(folder, "out.txt"), SwDownloadTest.SelectBackupRestoreOption.SN));
            // The download appends the serial too, writing outSN9.txt. Its content proves that
            // provSN9.txt, not prov.txt, went to the phone.
            Assert.Equal("provisioning for SN9", File.ReadAllText(Path.Combine(folder, "outSN9.txt")));

            Assert.False(test.WP8_Download_File_From_Target("/data/none.txt", Path.Combine(folder, "out.txt"), SwDownloadTest.SelectBackupRestoreOption.SN));
            // PANEL was set empty, and the panel-tagged upload fails.
            Assert.False(test.WP8_Upload_File_To_Target("/data/prov.txt", host, SwDownloadTest.SelectBackupRestoreOption.Panel));
        }

        [Fact]
        public void FfuBreakDownIsKeptWhileTheTimeStampsHold()
        {
            TestFiles.Write(folder, "image.ffu", 5000, 7);
            // Breaking down the FFU writes image.bin, a rawprogram0.xml that lists it, and
            // ImageTimestamp.dat, which holds the times checked on later runs.
            Assert.True(test.QPHONEMS_BreakDownFFUToRawProgram("image.ffu"));
            Assert.True(File.Exists(Path.Combine(folder, "image.bin")));
            Assert.Contains("filename=\"image.bin\"", File.ReadAllText(Path.Combine(folder, "rawprogram0.xml")));
            Assert.True(File.Exists(Path.Combine(folder, "ImageTimestamp.dat")));

            string output = TestFiles.Output(() => Assert.True(test.QPHONEMS_BreakDownFFUToRawProgram("image.ffu")));
            // Nothing changed since the first run, so the break-down is skipped and the earlier
            // output is kept.
            Assert.Contains("Timestamp of rawprogram0.xml has not changed", output);
            Assert.True(test.ValidateImageTimeStamps(folder));

            // Rewriting the FFU with new content and a write time an hour ahead makes the stored
            // timestamps stale. The next call breaks it down again, and image.bin takes the new
            // 6000-byte size.
            File.SetLastWriteTime(TestFiles.Write(folder, "image.ffu", 6000, 8), DateTime.Now.AddHours(1));
            output = TestFiles.Output(() => Assert.True(test.QPHONEMS_BreakDownFFUToRawProgram("image.ffu")));
            Assert.Contains("Breaking down the FFU file", output);
            Assert.Equal(6000, new FileInfo(Path.Combine(folder, "image.bin")).Length);

            // patch0.xml is one of the outputs of the break-down. Once it is deleted, the
            // timestamp check fails.
            File.Delete(Path.Combine(folder, "patch0.xml"));
            Assert.False(test.ValidateImageTimeStamps(folder));
            Assert.False(test.QPHONEMS_BreakDownFFUToRawProgram("missing.ffu"));
        }

        [Fact]
        public void ChangedImageIsFoundWhileAnotherKeepsItsOldTimeStamp()
        {
            // A fixed stamp is used so both files get the same known time and only the deliberate
            // change below differs.
            DateTime stamp = new DateTime(2026, 1, 5, 10, 0, 0);
            File.SetLastWriteTime(TestFiles.Write(folder, "a.bin", 10, 1), stamp);
            File.SetLastWriteTime(TestFiles.Write(folder, "b.bin", 10, 2), stamp);
            Assert.True(test.ValidateImageTimeStamps(folder));

            File.SetLastWriteTime(Path.Combine(folder, "a.bin"), stamp.AddHours(1));
            // Moving only a.bin's time is enough to fail the check, while b.bin keeps its stored
            // time.
            Assert.False(test.ValidateImageTimeStamps(folder));
        }
    }
}
