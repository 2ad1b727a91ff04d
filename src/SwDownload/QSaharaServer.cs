/*
 * Runs QSaharaServer.exe on this object's COM port to send a programmer file to the device, then
 * logs that the next stage uses FireHose.
 */
using System;
using System.Diagnostics;


namespace SwDownload
{
    class QSaharaServer : ConsoleFireHoseDownloadApplication
    {
        public QSaharaServer()
            : base("QSaharaServer.exe")
        {

        }

        /* Generate command line argument with user-selected options */
        private string QSaharaSaharaGenArgument(string armPrgPath)
        {
            // For port 3 and C:\p.elf this gives -p \\.\COM3 -s "13:C:\p.elf". The quotes keep
            // paths with spaces together.
            return "-p \\\\.\\COM" + PortNumber.ToString() + " -s \"13:" + armPrgPath + "\"";
        }

        public void QSaharaServerDownloadArmPrg(string armPrgPath)
        {
            try
            {
                RunProcess(QSaharaSaharaGenArgument(armPrgPath));
                UpdateLog(this, "Sending Programmer Finished");
                UpdateLog(this, "Switch To FireHose");
            }
            catch (Exception e)
            {
                throw new Exception("QSaharaServer Fail:" + e.Message);
            }

        }
    }
}
