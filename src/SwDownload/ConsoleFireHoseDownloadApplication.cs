using System;
using System.Diagnostics;
using System.IO;

namespace SwDownload
{
    public delegate void SwDownloadEventHandler(object sender, string information);

    /// <summary>
    /// Base of the console flashing tools (fh_loader.exe, QSaharaServer.exe): holds the tool's path
    /// and the port, runs the tool and hands every line it prints to OnSwDownloadEvent.
    /// </summary>
    class ConsoleFireHoseDownloadApplication
    {
        /// <summary>
        /// Working folder for the files the tools write, such as the read-back digest.
        /// </summary>
        protected readonly string WORK_DIR = Path.Combine(Path.GetTempPath(), "SwDownload");

        private string appName;
        private uint portNumber;

        public event SwDownloadEventHandler OnSwDownloadEvent;

        /// <summary>
        /// The tool's bare name stands until SetAppName gives its full path.
        /// </summary>
        public ConsoleFireHoseDownloadApplication(string appName)
        {
            this.appName = appName;
        }

        public uint PortNumber
        {
            get { return portNumber; }
        }

        public void SetPortNumber(uint portNumber)
        {
            this.portNumber = portNumber;
        }

        public string GetAppName()
        {
            return appName;
        }

        public void SetAppName(string appName)
        {
            this.appName = appName;
        }

        protected void UpdateLog(object sender, string information)
        {
            if (OnSwDownloadEvent != null)
                OnSwDownloadEvent(sender, information);
        }

        /// <summary>
        /// Runs the tool with the arguments, passes each line it prints to UpdateLog as it comes and
        /// throws when the tool exits with a code other than 0.
        /// </summary>
        protected void RunProcess(string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(appName, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;

            using (Process p = new Process())
            {
                p.StartInfo = start;
                p.OutputDataReceived += (sender, e) => { if (e.Data != null) UpdateLog(this, e.Data); };
                p.ErrorDataReceived += (sender, e) => { if (e.Data != null) UpdateLog(this, e.Data); };
                p.Start();
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                p.WaitForExit();

                if (p.ExitCode != 0)
                    throw new Exception(Path.GetFileName(appName) + " exited with code " + p.ExitCode);
            }
        }
    }
}
