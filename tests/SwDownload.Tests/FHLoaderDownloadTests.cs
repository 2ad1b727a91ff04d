/*
 * Tests FHLoaderDownload driving the fh_loader and QSaharaServer programs that sit next to the
 * test assembly, with a fresh FHLoaderDownload for each test because xUnit makes one class
 * instance per test. Most tests point the build folder with TestFiles.UseBuildFolder and call
 * FHLoader_Initialize, then usually FHLoader_Configuration, before any step. Each step runs
 * through Run, which captures console output and asserts the returned bool. fh_loader echoes its
 * arguments as its first line, so CommandLine can pick that line out and the tests can check which
 * flags a step passed. Other assertions look for what fh_loader printed while acting on those
 * flags.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// FHLoaderDownload as the host runs it (one instance, BINARY_IMAGE_FOLDER_PATH set,
    /// steps in sequence) with the fh_loader and QSaharaServer stand-ins from the test output folder.
    /// </summary>
    public class FHLoaderDownloadTests
    {
        /// <summary>
        /// Both programs are looked up in the folder the test assembly runs from. The failure cases
        /// below pass paths inside the build folder instead, where neither program exists.
        /// </summary>
        static readonly string FhLoader = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "fh_loader.exe");
        static readonly string SaharaServer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QSaharaServer.exe");
        const FireHoseValidationMode Validate = FireHoseValidationMode.Always_SHA256_Verify_With_Build_Validation_Digest;

        readonly FHLoaderDownload fh = new FHLoaderDownload();

        [Fact]
        public void SaharaSendsTheProgrammerThroughTheTool()
        {
            string folder = TestFiles.NewFolder();
            string programmer = TestFiles.Write(folder, "prog_firehose_ddr.elf", 64, 1);

            // The relayed tool output must name the programmer by its full path in folder and
            // report its 64-byte length.
            string log = Run(() => fh.QSaharaServer_DownloadArmPrg(3, SaharaServer, folder, "prog_firehose_ddr.elf"), true);
            Assert.Contains("[CallBack] Sent " + programmer + " (64 bytes) as image 13", log);

            // Three failures follow: a programmer that is not there, a tool path in the image
            // folder where no QSaharaServer.exe exists, and an image folder that does not exist.
            Run(() => fh.QSaharaServer_DownloadArmPrg(3, SaharaServer, folder, "missing.elf"), false);
            Run(() => fh.QSaharaServer_DownloadArmPrg(3, Path.Combine(folder, "QSaharaServer.exe"), folder, "prog_firehose_ddr.elf"), false);
            Run(() => fh.QSaharaServer_DownloadArmPrg(3, SaharaServer, Path.Combine(folder, "missing"), "prog_firehose_ddr.elf"), false);
        }

        [Fact]
        public void FlatBuildRunsEveryStepAndPassesValidationAgainstTheCreatedDigest()
        {
            string folder = FlatBuild();
            TestFiles.Write(folder, "provision.xml", "<?xml version=\"1.0\" ?>\n<data>\n<ufs bNumberLU=\"7\"/>\n</data>\n");
            Initialize(folder);
            // This is the validation mode that checks SHA-256 values against a digest; the other
            // arguments match the other eMMC configurations in this class.
            Assert.True(fh.FHLoader_Configuration(Validate, "eMMC", "8x26", false, 49152, false, 100, false, false, false));

            Run(() => fh.FHLoader_FlatBuildCreateDigestPerFile("rawprogram0.xml", ""), true);
            // There is one digest line for each program in rawprogram0.xml, namely boot.img and
            // system.img.
            Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "rawprogram0.digest")).Length);
            // The golden list is the digest just created, so every image matches and validation
            // succeeds.
            Assert.True(fh.FHLoader_SetGoldenDigestFileList("rawprogram0.digest"));

            string log = Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram0.xml"), true);
            // fh_loader prints Read back only when --convertprogram2read is given without
            // --simulate, so in this validation mode the download must pass that flag.
            Assert.Contains("Read back system.img", log);
            Assert.Contains("Validation Succeded", log);
            Assert.Contains(" --sendxml=patch0.xml", CommandLine(Run(() => fh.FHLoader_DownloadFlatBuildPatch("patch0.xml"), true)));
            Assert.Contains("Set partition 1 active", Run(() => fh.FHLoader_SetBootPartition(1), true));
            Assert.Contains("Sent NOP", Run(() => fh.FHLoader_SendNop(), true));
            Assert.Contains("Reset the phone", Run(() => fh.FHLoader_ResetPhone(10), true));
            Assert.Contains("Processing " + Path.Combine(folder, "provision.xml"), Run(() => fh.FHLoader_SendXml("provision.xml"), true));
        }

        [Fact]
        public void ConfigurationFlagsReachTheCommandLine()
        {
            Initialize(FlatBuild());

            // Of the last three flags, the middle one is set here and must add --skipwrite. In the
            // next configuration the first of them is set and must add --testvipimpact. The memory
            // name given second is passed as --memoryname.
            Assert.True(fh.FHLoader_Configuration(FireHoseValidationMode.No_Validation, "UFS", "8x26", false, 49152, false, 100, false, true, false));
            string download = CommandLine(Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram0.xml"), true));
            Assert.Contains(" --skipwrite", download);
            Assert.DoesNotContain("--testvipimpact", download);
            Assert.Contains(" --memoryname=UFS", download);
            // --setactivepartition appears only on the command line of FHLoader_SetBootPartition,
            // never on the download or NOP command lines.
            Assert.DoesNotContain("--setactivepartition", download);
            Assert.Contains(" --setactivepartition=1", CommandLine(Run(() => fh.FHLoader_SetBootPartition(1), true)));

            Assert.True(fh.FHLoader_Configuration(FireHoseValidationMode.No_Validation, "eMMC", "8x26", false, 49152, false, 100, true, false, false));
            // Reconfiguring replaces the earlier flags, so --skipwrite from the first
            // configuration must be gone.
            string nop = CommandLine(Run(() => fh.FHLoader_SendNop(), true));
            Assert.Contains(" --testvipimpact", nop);
            Assert.DoesNotContain("--skipwrite", nop);
            Assert.Contains(" --memoryname=eMMC", nop);
            Assert.DoesNotContain("--setactivepartition", nop);
        }

        [Fact]
        public void ValidationFailsWhenAnImageOrTheGoldenListDiffers()
        {
            string folder = FlatBuild();
            Initialize(folder);
            Assert.True(fh.FHLoader_Configuration(Validate, "eMMC", "8x26", false, 49152, false, 100, false, false, false));
            // The digest is taken from the build as it is now, before boot.img is rewritten, so
            // the download that follows sees boot.img differ from it.
            Run(() => fh.FHLoader_FlatBuildCreateDigestPerFile("rawprogram0.xml", ""), true);

            TestFiles.Write(folder, "boot.img", 2048, 99);
            // The mismatch names the image together with its start sector from rawprogram0.xml,
            // boot.img at 34.
            Assert.Contains("boot.img(34):Digest mismatch", Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram0.xml"), false));

            // The build's own digest matches again; only the golden list differs, for system.img.
            Run(() => fh.FHLoader_FlatBuildCreateDigestPerFile("rawprogram0.xml", ""), true);
            string[] golden = File.ReadAllLines(Path.Combine(folder, "rawprogram0.digest"));
            // Lines follow rawprogram order, so index 1 is system.img. Its last 64 characters are
            // the SHA-256 hex, and they are replaced here so that only this entry differs.
            golden[1] = golden[1].Substring(0, golden[1].Length - 64) + new string('0', 64);
            File.WriteAllLines(Path.Combine(folder, "golden.digest"), golden);
            Assert.True(fh.FHLoader_SetGoldenDigestFileList("golden.digest"));
            Assert.Contains("system.img(98):Digest mismatch", Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram0.xml"), false));
        }

        [Fact]
        public void FlatBuildStepsReturnFalseOnToolFailureOrMissingInput()
        {
            string folder = FlatBuild();
            TestFiles.Rawprogram(folder, "rawprogram_bad.xml", "gone.img@34");
            TestFiles.UseBuildFolder(folder);
            // This tool path points into the build folder, where no fh_loader.exe exists, so
            // initialization fails. The Initialize that follows uses the path next to the test
            // assembly.
            Assert.False(fh.FHLoader_Initialize(1, Path.Combine(folder, "fh_loader.exe")));
            Initialize(folder);
            Assert.True(fh.FHLoader_Configuration(FireHoseValidationMode.No_Validation, "eMMC", "8x26", false, 49152, false, 100, false, false, false));

            // gone.img is never written, so fh_loader exits with code 1 and the host reports that
            // exit code.
            Assert.Contains("fh_loader.exe exited with code 1", Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram_bad.xml"), false));
            // None of these inputs exists in this folder: patch1.xml, provision.xml,
            // rawprogram1.xml, and rawprogram0.digest, which this test never creates.
            Run(() => fh.FHLoader_DownloadFlatBuildPatch("patch1.xml"), false);
            Run(() => fh.FHLoader_SendXml("provision.xml"), false);
            Run(() => fh.FHLoader_FlatBuildCreateDigestPerFile("rawprogram1.xml", ""), false);
            Run(() => fh.FHLoader_SetGoldenDigestFileList("rawprogram0.digest"), false);
            // A list holding only commas and spaces names no file and must be refused with Invalid
            // parameters.
            Assert.Contains("Invalid parameters", Run(() => fh.FHLoader_SetGoldenDigestFileList(", ,"), false));

            TestFiles.UseBuildFolder(Path.Combine(folder, "missing"));
            // With the build folder changed to one that does not exist, the step must fail and log
            // the missing build directory.
            Assert.Contains("Build directory does not exists", Run(() => fh.FHLoader_DownloadFlatBuildRawprogram("rawprogram0.xml"), false));
        }

        [Fact]
        public void MetaBuildIsFlattenedAndDownloadedFromContentsXml()
        {
            string folder = TestFiles.NewFolder();
            // A contents.xml naming only the asic flavor is enough, because fh_loader only finds
            // the file and then copies it or reports it as sent.
            TestFiles.Write(folder, "contents.xml", "<contents><product_flavors><pf><name>asic</name></pf></product_flavors></contents>\n");
            string flat = Path.Combine(folder, "flat");
            Initialize(folder);
            Assert.True(fh.FHLoader_Configuration(FireHoseValidationMode.No_Validation, "UFS", "8x26", false, 49152, false, 100, false, false, false));

            // Flattening passes the target folder as --flattenbuildto, and fh_loader copies
            // contents.xml into it, which the next check relies on.
            string flatten = CommandLine(Run(() => fh.FHLoader_FlattenMetaBuild(flat, "contents.xml", "asic", "UFS"), true));
            Assert.Contains(" --flattenbuildto=" + flat, flatten);
            Assert.True(File.Exists(Path.Combine(flat, "contents.xml")));

            string log = Run(() => fh.FHLoader_DownloadMetaBuild("contents.xml", "asic"), true);
            // The contents file is passed with its full path in the build folder, followed by the
            // flavor.
            Assert.Contains(" --contentsxml=" + Path.Combine(folder, "contents.xml") + " --flavor=asic", CommandLine(log));
            Assert.Contains("Sent the build described by", log);

            // meta.xml does not exist, so both flattening and downloading must fail.
            Run(() => fh.FHLoader_FlattenMetaBuild(flat, "meta.xml", "asic", "UFS"), false);
            Run(() => fh.FHLoader_DownloadMetaBuild("meta.xml", "asic"), false);
        }

        [Fact]
        public void EmptyCreatesThePatternFileOfTheRegionAndSendsIt()
        {
            string folder = TestFiles.NewFolder();
            Initialize(folder);

            // ALL_1 at sector 40 with 8 sectors of 512 bytes: the host writes
            // One_Out_40_8_512.bin, 8 × 512 = 4096 bytes of 0xFF, in the build folder and sends it
            // with --sendimage and --start_sector=40.
            string log = Run(() => fh.FHLoader_Empty(FHLoaderDownload.EMPTY_PATTEN.EMPTY_PATTEN_ALL_1, 40, 8, 512), true);
            byte[] ones = File.ReadAllBytes(Path.Combine(folder, "One_Out_40_8_512.bin"));
            Assert.Equal(8 * 512, ones.Length);
            Assert.All(ones, b => Assert.Equal(0xFF, b));
            Assert.Contains(" --sendimage=One_Out_40_8_512.bin", CommandLine(log));
            Assert.Contains(" --start_sector=40", CommandLine(log));

            // The zero pattern names its file Zero_Out_<start>_<count>_<size>.bin and fills it
            // with 4 × 256 = 1024 zero bytes.
            Run(() => fh.FHLoader_Empty(FHLoaderDownload.EMPTY_PATTEN.EMPTY_PATTEN_ALL_0, 0, 4, 256), true);
            Assert.Equal(new byte[4 * 256], File.ReadAllBytes(Path.Combine(folder, "Zero_Out_0_4_256.bin")));

            // A file left with the wrong length or pattern is not sent.
            TestFiles.Write(folder, "One_Out_0_2_512.bin", 512, 0);
            // The expected file is 2 × 512 = 1024 bytes of 0xFF, but the file present has only 512
            // bytes.
            Run(() => fh.FHLoader_Empty(FHLoaderDownload.EMPTY_PATTEN.EMPTY_PATTEN_ALL_1, 0, 2, 512), false);
        }

        /// <summary>
        /// A build folder with rawprogram0.xml (boot.img at 34, system.img at 98) and patch0.xml.
        /// </summary>
        static string FlatBuild()
        {
            string folder = TestFiles.NewFolder();
            TestFiles.Write(folder, "boot.img", 2048, 1);
            TestFiles.Write(folder, "system.img", 1024, 2);
            TestFiles.Rawprogram(folder, "rawprogram0.xml", "boot.img@34", "system.img@98");
            TestFiles.Write(folder, "patch0.xml", "<?xml version=\"1.0\" ?>\n<patches>\n</patches>\n");
            return folder;
        }

        void Initialize(string folder)
        {
            TestFiles.UseBuildFolder(folder);
            Assert.True(fh.FHLoader_Initialize(1, FhLoader));
        }

        /// <summary>
        /// Runs a step with Console.Out captured, checks what it returned and gives what it printed.
        /// </summary>
        static string Run(Func<bool> step, bool expected)
        {
            // Starts opposite to expected, so the assertion cannot pass unless the step's own
            // result was assigned.
            bool result = !expected;
            string output = TestFiles.Output(() => result = step());
            // On failure the assertion message carries the captured output, which includes the
            // tool's log.
            Assert.True(result == expected, "expected " + expected + ", got " + result + ":\n" + output);
            return output;
        }

        /// <summary>
        /// The first fh_loader command line the stand-in echoed in a step's output.
        /// </summary>
        static string CommandLine(string log)
        {
            // First throws if no line has the prefix, so a step that never ran fh_loader fails
            // here. TrimEnd drops the carriage return left by Windows line endings.
            return log.Split('\n').First(l => l.StartsWith("[CallBack] fh_loader.exe ")).TrimEnd('\r');
        }
    }
}
