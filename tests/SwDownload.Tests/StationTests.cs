/*
 * Exercises SwDownloadTest without a phone: the station delays and timers, the run-status file,
 * running an outside tool and checking its output, adding program entries to a rawprogram file in
 * the build folder, and the COM port check. The checks read settings from global variables, which
 * the tests set just before each call. Failures are checked both by the false return and by
 * SwDownloadErrCode, which the failing call leaves set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using QC.QTMDotNetKernelInterface;
using Xunit;

namespace SwDownload.Tests
{
    /// <summary>
    /// Station timing and bookkeeping, rawprogram entries, and the port check that runs without a
    /// phone.
    /// </summary>
    public class StationTests
    {
        /// <summary>
        /// xUnit makes a new StationTests for each test, so each test gets its own SwDownloadTest,
        /// made with new and not with TestFiles.HostInstance.
        /// </summary>
        readonly SwDownloadTest test = new SwDownloadTest();

        [Fact]
        public void DelaysWaitByPortAndPanel()
        {
            // RandomDelay parses this variable as a number, so "4" works here while "COM4" throws
            // FormatException further down.
            GlobalVariable.SetGlobalVariable("COMPORT_AT_START", "4");
            Assert.True(test.RandomDelay(30));

            Stopwatch watch = Stopwatch.StartNew();
            Assert.True(test.DelayBasedOnPort(1003, 40, 0));
            Assert.True(test.DelayBasedOnPanel("2", 40));
            // The port and panel delays together, each in 40 ms steps, must add up to at least 200
            // ms.
            Assert.True(watch.ElapsedMilliseconds >= 200);
        }

        [Fact]
        public void DelaysRejectPortsAndPanelsOutOfFormat()
        {
            // Port 7 is out of format, and the failure leaves error code 1163.
            Assert.False(test.DelayBasedOnPort(7, 10, 0));
            Assert.Equal(1163, test.SwDownloadErrCode);

            // Panel "0" and "x" fail with error code 1164, while an empty panel is accepted.
            Assert.False(test.DelayBasedOnPanel("0", 10));
            Assert.True(test.DelayBasedOnPanel("", 10));
            Assert.False(test.DelayBasedOnPanel("x", 10));
            Assert.Equal(1164, test.SwDownloadErrCode);

            GlobalVariable.SetGlobalVariable("COMPORT_AT_START", "COM4");
            Assert.Throws<FormatException>(() => test.RandomDelay(10));
        }

        [Fact]
        public void EndTimeMeasuresFromStartTime()
        {
            Assert.True(test.StartTime());
            System.Threading.Thread.Sleep(120);
            double seconds;
            Assert.True(test.EndTime(out seconds));
            // EndTime reports seconds, so the 120 ms sleep must read as at least 0.12.
            Assert.InRange(seconds, 0.12, 5);
        }

        [Fact]
        public void UpdateTestRunProcessWritesTheStatusFileNamedByTheVariable()
        {
            string folder = TestFiles.NewFolder();
            GlobalVariable.SetGlobalVariable("RUN_SLOT", "7");

            // The file name is the prefix, then the variable's value, then ".txt": "run_" + "7"
            // gives run_7.txt.
            Assert.True(test.UpdateTestRunProcess(Path.Combine(folder, "run_"), "RUN_SLOT", "PASSED"));
            Assert.Equal("PASSED", File.ReadAllLines(Path.Combine(folder, "run_7.txt"))[0]);
            Assert.True(test.UpdateTestRunProcess(Path.Combine(folder, "run_"), "RUN_SLOT", "ok"));
            // The second call replaces the file, so only "ok" is left.
            Assert.Equal(new[] { "ok" }, File.ReadAllLines(Path.Combine(folder, "run_7.txt")));
        }

        [Fact]
        public void ExecuteContextMatchesConsoleOrResultFile()
        {
            string folder = TestFiles.NewFolder();
            // ExecuteContext changes the working directory to the folder, so it is saved here and
            // restored in finally for later tests.
            string current = Directory.GetCurrentDirectory();
            try
            {
                // "console" matches the pattern against the tool's output, and any other value
                // names a file in the folder; "done" does not match "flash failed".
                Assert.True(test.ExecuteContext(folder, "echo", "flash done", "console", "flash done", 5000));
                Assert.False(test.ExecuteContext(folder, "echo", "flash failed", "console", "done", 5000));
                Assert.True(test.ExecuteContext(folder, "cp", "/etc/hostname result.txt", "result.txt", ".+", 5000));
                Assert.Equal(folder, Directory.GetCurrentDirectory());

                // Much standard error must not block the tool, and a tool that runs on ends at the timeout.
                Task<bool> run = Task.Run(() => test.ExecuteContext(folder, "sh", "-c \"head -c 200000 /dev/zero >&2; echo flash done\"", "console", "flash done", 5000));
                // The 30 s wait keeps a tool that is stalled on a full standard error pipe from
                // hanging the test run.
                Assert.True(run.Wait(30000) && run.Result);
                Stopwatch watch = Stopwatch.StartNew();
                Assert.False(test.ExecuteContext(folder, "sleep", "20", "console", "", 1000));
                // Ten seconds is well under the 20 s sleep, so the call must have ended at its
                // 1000 ms timeout.
                Assert.InRange(watch.ElapsedMilliseconds, 0, 10000);
            }
            finally
            {
                Directory.SetCurrentDirectory(current);
            }
        }

        [Fact]
        public void AppendEntriesGoBeforeTheFooterOnce()
        {
            string folder = TestFiles.NewFolder();
            string rawprogram = TestFiles.Write(folder, "rawprogram0.xml", "<?xml version=\"1.0\" ?>\n<data>\n</data>\n");
            TestFiles.Write(folder, "dpp.bin", 16, 1);
            TestFiles.Write(folder, "modem.qcn", 16, 2);
            TestFiles.Write(folder, "extra.bin", 16, 3);
            TestFiles.UseBuildFolder(folder);

            // Running the three appends twice checks that an entry already in the file is not
            // added again.
            for (int run = 0; run < 2; run++)
            {
                Assert.True(test.Append_DPP_Entry_To_RawProgramFile("rawprogram0.xml", "dpp.bin"));
                Assert.True(test.Append_QCN_Entry_To_RawProgram("rawprogram0.xml", "modem.qcn"));
                Assert.True(test.Append_New_Entry_To_RawProgram("rawprogram0.xml", 1, "100", 8, 512, 0, "EXTRA", "extra.bin"));
            }

            // Blank lines are dropped so that the footer can be checked as the last line.
            string[] lines = File.ReadAllLines(rawprogram).Where(l => l.Trim().Length > 0).ToArray();
            Assert.Equal("</data>", lines.Last());
            Assert.Single(lines, l => l.Contains("filename=\"dpp.bin\" label=\"DPP\"") && l.Contains("start_sector=\"4096\""));
            Assert.Single(lines, l => l.Contains("filename=\"modem.qcn\" label=\"MODEM_FSG\""));
            // Size is 8 sectors of 512 bytes, which is 4096 bytes or 4 KB.
            Assert.Single(lines, l => l.Contains("filename=\"extra.bin\" label=\"EXTRA\"") && l.Contains("size_in_KB=\"4\"") && l.Contains("physical_partition_number=\"1\""));
            // Load throws if the appends have left the file as XML that is not well formed.
            new System.Xml.XmlDocument().Load(rawprogram);
        }

        [Fact]
        public void AppendNeedsTheBuildFolderAndBothFiles()
        {
            string folder = TestFiles.NewFolder();
            TestFiles.Write(folder, "rawprogram0.xml", "<data>\n</data>\n");
            TestFiles.UseBuildFolder(folder);
            // dpp.bin does not exist in the build folder, so the append fails.
            Assert.False(test.Append_DPP_Entry_To_RawProgramFile("rawprogram0.xml", "dpp.bin"));
            Assert.False(test.Append_QCN_Entry_To_RawProgram("rawprogram1.xml", "dpp.bin"));

            // The rawprogram file is in the build folder, but the folder named here does not
            // exist.
            TestFiles.UseBuildFolder(Path.Combine(folder, "missing"));
            Assert.False(test.Append_New_Entry_To_RawProgram("rawprogram0.xml", 0, "0", 8, 512, 0, "X", "rawprogram0.xml"));
        }

        [Fact]
        public void CheckIfPortExistsFindsNoComPortHere()
        {
            // Serial ports here are /dev/tty*, never COMn, so a COM port is never found.
            Assert.False(test.CheckIfPortExists(57));
            Assert.Equal(1136, test.SwDownloadErrCode);

            Assert.False(test.CheckIfPortExists(0));
            // Port 0 gives a different error code, 1137, than a port that is not found.
            Assert.Equal(1137, test.SwDownloadErrCode);
        }
    }
}
