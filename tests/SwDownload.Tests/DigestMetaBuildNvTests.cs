/*
 * Tests the SwDownloadTest instance from TestFiles.HostInstance on three features: digest files
 * for a flat build, meta-build uploads chosen through contents.xml, and NV item writes and reads.
 * The file-based tests write their build into a new folder, point the host at it with
 * UseBuildFolder, connect, and check the results against files or SHA-256 values computed here.
 * xUnit makes one class instance per test and calls Dispose after each one. Dispose reconnects
 * only to switch read-back validation off and then disconnects, so a test that enabled validation
 * or disconnected leaves neither behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// Digests of a flat build, meta-build upload from contents.xml and NV items, run as the host
    /// runs them on the connected phone stand-in.
    /// </summary>
    public class DigestMetaBuildNvTests : IDisposable
    {
        readonly SwDownloadTest test = TestFiles.HostInstance<SwDownloadTest>();

        public void Dispose()
        {
            // Read-back validation is a setting of the one shared phone: leave it off, and disconnected.
            test.ConnectToPhone_Simple();
            test.QPHONEMS_EnableReadDataValidation_Firehose(false);
            test.DisconnectFromServer();
        }

        [Fact]
        public void DigestXmlHoldsEachImagesSha256AndTheUploadIsCheckedAgainstIt()
        {
            string folder = TestFiles.NewFolder();
            string first = TestFiles.Write(folder, "digest_first.bin", 1024, 11);
            string second = TestFiles.Write(folder, "digest_second.bin", 512, 12);
            // digest_first.bin is programmed twice, at sectors 0 and 16, but the digest file must
            // name it once. Digests builds a dictionary, which throws on a repeated filename, and
            // the key check below expects exactly two names.
            TestFiles.Rawprogram(folder, "rawprogram0.xml", "digest_first.bin@0", "digest_second.bin@8", "digest_first.bin@16");
            TestFiles.Write(folder, "patch0.xml", "<patches/>");
            TestFiles.UseBuildFolder(folder);
            Assert.True(test.ConnectToPhone_Simple());

            // Given rawprogram0.xml, the test reads the digest from rawprogram0.digest in the
            // build folder, so the host must write it under the rawprogram's name with the
            // extension swapped.
            Assert.True(test.QPHONEMS_FireHoseCreateDigestXmlForFlatBuild("rawprogram0.xml"));
            Dictionary<string, string> digests = Digests(Path.Combine(folder, "rawprogram0.digest"));
            Assert.Equal(new[] { "digest_first.bin", "digest_second.bin" }, digests.Keys.ToArray());
            // The local Sha256 gives uppercase hex, so the comparison ignores case instead of
            // depending on the case the host writes.
            Assert.Equal(Sha256(first), digests["digest_first.bin"], ignoreCase: true);
            Assert.Equal(Sha256(second), digests["digest_second.bin"], ignoreCase: true);

            // The phone checks each image against the digests sent, so a changed image fails.
            Assert.True(test.QPHONEMS_FireHoseSetDigestFromXml("rawprogram0.digest"));
            // Digests are set before validation is switched on and before the upload, so the first
            // upload is checked against unchanged images and must pass.
            Assert.True(test.QPHONEMS_EnableReadDataValidation_Firehose(true));
            float size, throughput;
            Assert.True(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));
            // Same name and length but a different last argument to Write. The file list and sizes
            // stay as before, which leaves the digest check as the difference the failing upload
            // below relies on.
            TestFiles.Write(folder, "digest_second.bin", 512, 13);
            Assert.False(test.QPHONEMS_UploadEmmcImage_FireHose("rawprogram0.xml", "patch0.xml", out size, out throughput));
        }

        [Fact]
        public void DigestXmlHashesNandProgramsAndRejectsARawprogramWithoutPrograms()
        {
            string folder = TestFiles.NewFolder();
            string boot = TestFiles.Write(folder, "nand_boot.mbn", 700, 21);
            // These NAND-style entries carry 2048-byte sectors and 64 pages per block. The second
            // program has an empty filename, and the single key checked below shows that such an
            // entry is left out of the digest file.
            TestFiles.Write(folder, "rawprogram_nand.xml", "<data>\n" +
                "<program PAGES_PER_BLOCK=\"64\" SECTOR_SIZE_IN_BYTES=\"2048\" filename=\"nand_boot.mbn\" label=\"sbl\" physical_partition_number=\"0\" start_sector=\"0\"/>\n" +
                "<program PAGES_PER_BLOCK=\"64\" SECTOR_SIZE_IN_BYTES=\"2048\" filename=\"\" label=\"empty\" physical_partition_number=\"0\" start_sector=\"64\"/>\n</data>\n");
            // This file holds only a patch element and no program element. Creating a digest from
            // it must return false, log the partition-type message and write no .digest file.
            TestFiles.Write(folder, "rawprogram_none.xml", "<data>\n<patch filename=\"DISK\" start_sector=\"2\"/>\n</data>\n");
            TestFiles.UseBuildFolder(folder);
            Assert.True(test.ConnectToPhone_Simple());

            Assert.True(test.QPHONEMS_FireHoseCreateDigestXmlForFlatBuild("rawprogram_nand.xml"));
            Dictionary<string, string> digests = Digests(Path.Combine(folder, "rawprogram_nand.digest"));
            Assert.Equal("nand_boot.mbn", digests.Keys.Single());
            Assert.Equal(Sha256(boot), digests["nand_boot.mbn"], ignoreCase: true);

            // Starts as true so that Assert.False can pass only if the call's own false result was
            // assigned inside Output.
            bool done = true;
            string log = TestFiles.Output(() => done = test.QPHONEMS_FireHoseCreateDigestXmlForFlatBuild("rawprogram_none.xml"));
            Assert.False(done);
            Assert.Contains("Invalid Partition Type", log);
            Assert.False(File.Exists(Path.Combine(folder, "rawprogram_none.digest")));
        }

        [Fact]
        public void NvItemsRoundTripAsHexAndAsText()
        {
            Assert.True(test.ConnectToPhone_Simple());

            test.NV_ID = 4401;
            test.NV_Type = "Hex";
            // 0x1234 is exactly two bytes, which is why NV_NumBytes is set to 2 before the read
            // that must give the same text back.
            test.NV_InputValue = "0x1234";
            Assert.True(test.NV_WriteItem());
            test.NV_NumBytes = 2;
            Assert.True(test.NV_ReadItem());
            Assert.Equal("0x1234", test.NV_OutputValue);

            test.NV_ID = 4402;
            test.NV_Type = "Char";
            test.NV_InputValue = "hello";
            Assert.True(test.NV_WriteItem());
            // NV_NumBytes is still 2 from the hex item, yet all five characters of hello are
            // expected back.
            Assert.True(test.NV_ReadItem());
            Assert.Equal("hello", test.NV_OutputValue);
        }

        [Fact]
        public void NvWriteRejectsNonHexDigitsAndNvNeedsAConnectedPhone()
        {
            Assert.True(test.ConnectToPhone_Simple());
            test.NV_ID = 4403;
            test.NV_Type = "Hex";
            test.NV_NumBytes = 2;
            // G is not a hex digit, so this write must return false.
            test.NV_InputValue = "0x12G4";
            Assert.False(test.NV_WriteItem());

            test.NV_InputValue = "0x1234";
            Assert.True(test.NV_WriteItem());
            // Once disconnected, both write and read must fail even with a valid value.
            Assert.True(test.DisconnectFromServer());
            test.NV_InputValue = "0x5678";
            Assert.False(test.NV_WriteItem());
            Assert.False(test.NV_ReadItem());
        }

        [Fact]
        public void MetaBuildUploadsTheFlavorAndStorageChosenFromContentsXml()
        {
            string top = TestFiles.NewFolder();
            // Two builds: modem_proc as number 0 and apps_proc as number 1, each with rawprogram
            // and patch files for both storages. The upload below picks flavor rumi and storage
            // emmc.
            TestFiles.Write(top, "contents.xml", Contents(
                MetaBuild(top, "modem_proc", 0, "mb_modem.bin", 1024, 100, true),
                MetaBuild(top, "apps_proc", 1, "mb_apps.bin", 1536, 200, true)));
            TestFiles.UseBuildFolder(top);
            Assert.True(test.ConnectToPhone_Simple());

            float size, throughput;
            Assert.True(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("contents.xml", "rumi", "emmc", out size, out throughput));
            // The size is in MiB: (1024 + 1536) / 1048576 = 2560 / 1048576, about 0.00244.
            Assert.Equal((1024 + 1536) / 1048576f, size);

            // The emmc rawprograms put the images at sectors 100 and 200 (the ufs ones 1000 further).
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "100", 2, 512, "back_modem.bin", false, ""));
            Assert.True(test.QPHONEMS_BackupEmmcDataBlock_FireHose(0, "200", 3, 512, "back_apps.bin", false, ""));
            // Comparing with the rumi copy proves which flavor was uploaded, because the asic copy
            // of each image was written with a different last argument.
            Assert.Equal(File.ReadAllBytes(Path.Combine(top, "modem_proc", "rumi", "mb_modem.bin")), File.ReadAllBytes(Path.Combine(top, "back_modem.bin")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(top, "apps_proc", "rumi", "mb_apps.bin")), File.ReadAllBytes(Path.Combine(top, "back_apps.bin")));
        }

        [Fact]
        public void MetaBuildRefusesUnpairedPatchesAndAMissingContentsXml()
        {
            string top = TestFiles.NewFolder();
            // apps_proc gets no patch files while its rawprograms stay listed, so the upload must
            // be refused. The same call with a contents file that does not exist must fail as
            // well.
            TestFiles.Write(top, "contents.xml", Contents(
                MetaBuild(top, "modem_proc", 0, "mb_modem.bin", 1024, 100, true),
                MetaBuild(top, "apps_proc", 1, "mb_apps.bin", 1536, 200, false)));
            TestFiles.UseBuildFolder(top);
            Assert.True(test.ConnectToPhone_Simple());

            float size, throughput;
            Assert.False(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("contents.xml", "asic", "emmc", out size, out throughput));
            Assert.False(test.QPHONEMS_UploadEmmcMetaBuildContent_FireHose("missing_contents.xml", "asic", "emmc", out size, out throughput));
        }

        /// <summary>
        /// A build folder under top with an emmc and a ufs rawprogram (number n) putting the image at
        /// sector, resp. sector + 1000, their patch files unless withPatch is false, and the image
        /// for flavors asic and rumi with different bytes; gives the build's contents.xml entry.
        /// </summary>
        private static string MetaBuild(string top, string build, int n, string image, int size, int sector, bool withPatch)
        {
            string entries = "";
            foreach (string storage in new[] { "emmc", "ufs" })
            {
                string folder = Directory.CreateDirectory(Path.Combine(top, build, storage)).FullName;
                // For n = 0 and sector 100, this writes emmc/rawprogram0.xml with the image at 100
                // and ufs/rawprogram0.xml with the image at 1100.
                TestFiles.Rawprogram(folder, "rawprogram" + n + ".xml", image + "@" + (storage == "emmc" ? sector : sector + 1000));
                TestFiles.Write(folder, "patch" + n + ".xml", "<patches/>");
                // The paths are written relative: the build's linux_root_path is build/ and each
                // entry adds storage/, which matches the folders created above under top.
                entries += Entry("partition_file", storage, "rawprogram" + n + ".xml", storage + "/");
                entries += withPatch ? Entry("partition_patch_file", storage, "patch" + n + ".xml", storage + "/") : "";
            }
            // The last argument differs per build and flavor: n = 0 gives 1 for asic and 2 for
            // rumi, and n = 1 gives 3 and 4, so no two images share one.
            TestFiles.Write(Directory.CreateDirectory(Path.Combine(top, build, "asic")).FullName, image, size, (byte)(2 * n + 1));
            TestFiles.Write(Directory.CreateDirectory(Path.Combine(top, build, "rumi")).FullName, image, size, (byte)(2 * n + 2));
            return "<build><name>" + build + "</name><linux_root_path>" + build + "/</linux_root_path>\n" +
                "<download_file><file_name>" + image + "</file_name><file_path flavor=\"asic\">asic/</file_path>" +
                "<file_path flavor=\"rumi\">rumi/</file_path></download_file>\n" + entries + "</build>\n";
        }

        private static string Entry(string kind, string storage, string name, string path)
        {
            // For example, Entry("partition_file", "emmc", "rawprogram0.xml", "emmc/") gives
            // <partition_file
            // storage_type="emmc"><file_name>rawprogram0.xml</file_name><file_path>emmc/</file_path></partition_file>
            // followed by a newline.
            return string.Format("<{0} storage_type=\"{1}\"><file_name>{2}</file_name><file_path>{3}</file_path></{0}>\n", kind, storage, name, path);
        }

        private static string Contents(params string[] builds)
        {
            // The build entries are joined with no separator, since each already ends in a
            // newline, and placed inside contents/builds_flat.
            return "<?xml version=\"1.0\" ?>\n<contents>\n<builds_flat>\n" + string.Concat(builds) + "</builds_flat>\n</contents>\n";
        }

        /// <summary>
        /// File name -> digest of the getsha256digest elements of a digest file, in file order.
        /// </summary>
        private static Dictionary<string, string> Digests(string digestFile)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(digestFile);
            // ToDictionary throws ArgumentException when two elements share a filename, so a
            // digest file that repeats an image fails the test here.
            return doc.GetElementsByTagName("getsha256digest").Cast<XmlElement>()
                .ToDictionary(e => e.GetAttribute("filename"), e => e.GetAttribute("digest"));
        }

        private static string Sha256(string file)
        {
            using (SHA256 sha = SHA256.Create())
            {
                // BitConverter gives dash-separated uppercase byte pairs; removing the dashes
                // leaves 64 uppercase hex characters.
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
            }
        }
    }
}
