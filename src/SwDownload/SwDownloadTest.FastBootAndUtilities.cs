/*
 * Drives the fastboot command-line tool and a phone object for software download tests, and adds
 * timing, delay, logging and status-file helpers. Most public fastboot methods check the token and
 * tool directory and build a quoted command line with "-s <token>". They hand that line to one of
 * three private runners, each of which starts cmd, writes the command to its standard input and
 * closes it so cmd exits when the command ends. ExecuteCommand returns the error-stream text and
 * ExecuteCommand_StandardOut the output-stream text, while ExecuteCommand_Asynch returns the
 * fastbootOutput field that process_ErrorDataReceived fills and ends its wait through m_ADBEvent.
 * Most failures set SwDownloadErrCode before throwing, and the catch blocks log and turn the error
 * into a false return, often after calling Verify_Error_Type.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Xml.Serialization;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

using QC.QTMDotNetKernelInterface;
using QC.QMSLPhone;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        #region FastBootTest

        public bool ExecuteFastBootFlashCommand(string token, string fastbootToolDirectory, string fastBootParams, string file, int timeoutMilliSecForEveryCommand)
        {
            // Both shared results are reset at entry, so a failure is never reported with a code
            // or output left over from an earlier call.
            SwDownloadErrCode = 0;
            fastbootOutput = "";
            try
            {
                this.UpdateDebugWindow("------------ExecuteFastBootFlashCommand--------------");

                String strCommand = "fastboot";


                // A null token throws on Length and lands in the catch with the code still 0.
                if (token.Length == 0)
                {
                    // The code is set before throwing so it is already in place when
                    // Verify_Error_Type runs in the catch.
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootFlashCommand;
                    throw new Exception("Incorrect Token provided!");
                }

                // Unlike the raw-command methods, an empty directory is rejected here, because
                // Directory.Exists("") is false, so the tool must always be given by folder.
                if (!Directory.Exists(fastbootToolDirectory))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootFlashCommand;
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);
                }

                strCommand = Path.Combine(fastbootToolDirectory, strCommand);
                // The tool and image paths are quoted so spaces in them stay one argument.
                strCommand = "\"" + strCommand + "\"";
                strCommand += " -s ";
                strCommand += token;

                // The parameters go in unquoted so they can hold several words, such as "flash
                // boot"; only the tool and the image file are quoted.
                String strCommandLine = strCommand + " " + fastBootParams + " \"" + file + "\"";

            this.UpdateDebugWindow("Executing the command " + strCommandLine);
                // Only the error-stream text is compared, because ExecuteCommand returns nothing
                // from the output stream.
                String strresponse = ExecuteCommand(strCommandLine, timeoutMilliSecForEveryCommand);
                if (Regex.IsMatch(strresponse, fastbootFlashRegular) == true)
                {
                    return true;
                }
            }
            catch (Exception theException)
            {
                // Every exception, whether from the checks above or from a runner timeout, becomes
                // a false return after it is logged.
                Verify_Error_Type(false);
                this.UpdateDebugWindow(theException.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs "&lt;quoted tool&gt; -s &lt;token&gt; reboot" and returns true only when the
        /// error-stream text matches fastbootRebootRegular.
        /// </summary>
        public bool ExecuteFastBootRebootCommand(string token, string fastbooToolDirectory)
        {
            SwDownloadErrCode = 0;
            fastbootOutput = "";
            try
            {
                this.UpdateDebugWindow("------------ExecuteFastBootRebootCommand--------------");

                String strCommand = "fastboot";


                if (token.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootRebootCommand;
                    throw new Exception("Incorrect Token provided!");
                }

                if (!Directory.Exists(fastbooToolDirectory))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootRebootCommand;
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbooToolDirectory);
                }


                strCommand = Path.Combine(fastbooToolDirectory, strCommand);
                strCommand = "\"" + strCommand + "\"";
                strCommand += " -s ";
                strCommand += token;

                String strCommandLine = strCommand + " reboot";

                this.UpdateDebugWindow("Executing the command " + strCommandLine);
                // The timeout is fixed at 1000 ms. A tool that runs longer makes ExecuteCommand
                // throw, and the method then returns false with the timeout code that
                // ExecuteCommand set.
                String strresponse = ExecuteCommand(strCommandLine, 1000);
                if (Regex.IsMatch(strresponse, fastbootRebootRegular) == true)
                {
                    return true;
                }
            }
            catch (Exception theException)
            {
                Verify_Error_Type(false);
                this.UpdateDebugWindow(theException.Message);
            }

            return false;
        }

        /// <summary>
        /// Runs "fastboot devices", reads the output stream and returns true when any line holds
        /// both the token and the word "fastboot". With an empty fastbootToolDirectory, the bare
        /// "fastboot" is left for cmd to find on its search path. An empty token is contained in
        /// every string, so then any line containing "fastboot" counts.
        /// </summary>
        public bool IsDeviceInFastBootMode(string fastbootToolDirectory, string token, int timeoutMilliSec)
        {
            SwDownloadErrCode = 0;
            try
            {
                this.UpdateDebugWindow("------------IsDeviceInFastBootMode--------------");
                String strCommand = "";
                if (fastbootToolDirectory.Length == 0)
                {
                    strCommand = @"fastboot devices";
                }
                else
                {
                    // Example: dir "tools" gives "\"tools\fastboot\" devices"; the backslash is
                    // added literally rather than through Path.Combine.
                    strCommand = string.Format(@"""{0}\fastboot"" devices", fastbootToolDirectory);
                }

                this.UpdateDebugWindow("Executing command: " + strCommand);
                string strresponse = ExecuteCommand_StandardOut(strCommand, timeoutMilliSec);

                // The text also holds cmd's own banner and echoed prompt lines, because cmd's
                // output stream is read, so those lines are scanned as well. Splitting on '\n'
                // leaves a '\r' at the end of each line, which does not affect Contains.
                if (strresponse.Length > 0)
                {
                    //get the devices
                    String[] tokens = strresponse.Split('\n');
                    foreach (String deviceLine in tokens)
                    {
                        // Example: the line "ABC123\tfastboot" matches token "ABC123". The test is
                        // a substring test, so token "ABC" would match that line too.
                        if (deviceLine.Contains(token) && deviceLine.Contains("fastboot"))
                        {
                            this.UpdateDebugWindow("Device Found to be in ADB Mode : " + deviceLine);
                            return true;
                        }
                    }
                    // Both not-found paths set the same code and return false without calling
                    // Verify_Error_Type, which runs only for exceptions.
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT;
                    this.UpdateDebugWindow("Device not found to be in ADB mode with Token " + token);
                }
                else
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT;
                    this.UpdateDebugWindow("Device not found to be in ADB mode with Token " + token);
                }
            }
            catch (Exception theException)
            {
                Verify_Error_Type(false);
                this.UpdateDebugWindow(theException.Message);
            }

            return false;
        }


        #endregion

        /// <summary>
        /// With bIsStartLog false, it stops logging and returns true without looking at the path.
        /// With true, LogPath must exist; logging then starts on LogPath\LogName and the log flags
        /// are set afterwards. A null phone returns false before anything else runs.
        /// </summary>
        [QTMTest(Description = "Start QMSL Log or Stop QMSL Log")]
        public bool QPHONE_StartLog(bool bIsStartLog, string LogPath, string LogName)
        {
            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                return false;
            }

            UpdateDebugWindow("------------------------QPHONEMS_StartQlibLog------------------------\r\n");

            try
            {
                if (!bIsStartLog)
                {
                    phone.StopLogging();
                    return true;
                }

                if (!Directory.Exists(LogPath))
                {
                    UpdateDebugWindow("Build directory does not exists !" + LogPath);
                    return false;
                }

                string sFullDataPath = Path.Combine(LogPath, LogName);

                phone.StartLogging(sFullDataPath);

                phone.SetLogFlags();

                return true;

            }
            catch (Exception theException)
            {
                UpdateDebugWindow(theException.Message);

            }

            return false;
        }


        /// <summary>
        /// The asynchronous raw variant converts both timeouts from seconds to milliseconds (30
        /// gives 30000). It neither resets SwDownloadErrCode nor calls Verify_Error_Type. It
        /// returns true whenever ExecuteCommand_Asynch returns, whatever the text, and returns
        /// false with an empty response when a check fails or the runner throws on a timeout.
        /// </summary>
        public bool FastBootRawCommand_Asynch(string token, string fastbootToolDirectory, string RawCmdString, int timeoutInSecs_ExitProcess, int timeoutInSecs_Response, out string RawRespString)
        {
            int timeoutmsecs_ExitProcess = timeoutInSecs_ExitProcess * 1000;
            int timeoutmsecs_Response = timeoutInSecs_Response * 1000;

            try
            {
                this.UpdateDebugWindow("------------ExcuteFastBootRawCommand_AsyncRead--------------");
                string strCommand = "fastboot";
                if (token.Length == 0)
                {
                    throw new Exception("Incorrect Token provided!");
                }
                // An empty directory is allowed here and leaves the bare "fastboot" for cmd to
                // find, while a non-empty one must exist.
                if ((fastbootToolDirectory.Length > 0) && (!Directory.Exists(fastbootToolDirectory)))
                {
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);
                }
                if (fastbootToolDirectory.Length > 0)
                {
                    // Quoted so a directory containing spaces stays one argument.
                    strCommand = "\"" + Path.Combine(fastbootToolDirectory, strCommand) + "\"";
                }

                // Trimming both ends stops stray spaces from doubling the separator. Example: "
                // getvar all " becomes "getvar all", giving "fastboot -s ABC123 getvar all".
                string RawString = RawCmdString.TrimStart();
                RawString = RawString.TrimEnd();


                strCommand += " -s ";
                strCommand += token;
                strCommand += " ";
                strCommand += RawString;

                this.UpdateDebugWindow("Executing the command " + strCommand);
                // The field is cleared right before the runner, because process_ErrorDataReceived
                // only appends to it and the runner returns it as the response.
                fastbootOutput = "";
                RawRespString = ExecuteCommand_Asynch(strCommand, timeoutmsecs_ExitProcess, timeoutmsecs_Response);

                return true;
            }

            catch (Exception theException)
            {
                this.UpdateDebugWindow(theException.Message);
            }

            RawRespString = "";
            return false;
        }

        /// <summary>
        /// Returns true whenever ExecuteCommand finishes, whatever the text, so the caller must
        /// inspect RawRespString itself. A timeout returns false with an empty response and leaves
        /// the timeout code that ExecuteCommand set.
        /// </summary>
        public bool FastBootRawCommand(string token, string fastbootToolDirectory, string RawCmdString, int timeoutInSecs, out string RawRespString)
        {
            SwDownloadErrCode = 0;
            int timeoutmsecs = timeoutInSecs * 1000;
            bool needSelectAdbRootDevice = false;
            try
            {
                this.UpdateDebugWindow("------------ExcuteFastBootRawCommand--------------");
                String strCommand = "fastboot";
                if (token.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootRawCommand;
                    throw new Exception("Incorrect Token provided!");
                }
                if ((fastbootToolDirectory.Length > 0) && (!Directory.Exists(fastbootToolDirectory)))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootRawCommand;
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);
                }
                if (fastbootToolDirectory.Length > 0)
                {
                    // Quoted so a directory containing spaces stays one argument.
                    strCommand = "\"" + Path.Combine(fastbootToolDirectory, strCommand) + "\"";
                }

                string RawString = RawCmdString.TrimStart();
                RawString = RawString.TrimEnd();


                strCommand += " -s ";
                strCommand += token;
                strCommand += " ";
                strCommand += RawString;

                this.UpdateDebugWindow("Executing the command " + strCommand);
                RawRespString = ExecuteCommand(strCommand, timeoutmsecs);
                return true;
            }
            catch (Exception theException)
            {
                // needSelectAdbRootDevice is never changed in this method, so false is always
                // passed.
                Verify_Error_Type(needSelectAdbRootDevice);
                this.UpdateDebugWindow(theException.Message);
            }

            RawRespString = "";
            return false;
        }
        /// <summary>
        /// Erases each partition in a comma-separated list with its own "erase" command and its own
        /// timeout. Example: "userdata,cache" runs "... -s ABC123 erase userdata" and then "... -s
        /// ABC123 erase cache". It returns true only if every response matches
        /// fastbootEraseRegular.
        /// </summary>
        public bool ExecuteFastBootEraseCommand(string token, string fastbootToolDirectory, string EraseUserPartitionList, int timeoutMilliSecForEveryCommand)
        {
            SwDownloadErrCode = 0;
            fastbootOutput = "";
            bool needSelectAdbRootDevice = false;
            try
            {
                this.UpdateDebugWindow("------------ExecuteFastBootEraseCommand--------------");

                if (token.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootEraseCommand;
                    throw new Exception("Incorrect Token provided!");
                }

                // An empty list is rejected before the directory is checked, with its own error
                // code.
                if (EraseUserPartitionList.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_PARTITION_NAME_PROVIDED;
                    throw new Exception("Incorrect Partition name provided!");
                }

                if (!Directory.Exists(fastbootToolDirectory))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootEraseCommand;
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);
                }

                String strCommand = "fastboot";


                strCommand = Path.Combine(fastbootToolDirectory, strCommand);
                // Quoted so a directory containing spaces stays one argument.
                strCommand = "\"" + strCommand + "\"";
                strCommand += " -s ";
                strCommand += token;
                strCommand += " erase";

                string cmd;
                // Items are used as given: they are not trimmed, and an empty item, such as one
                // left by a trailing comma, still runs an erase command with no name after it.
                String[] EraseUserPartitionStrings = EraseUserPartitionList.Split(new char[] { ',' });
                String strPartitionName = "";
                for (int iCount = 0; iCount < EraseUserPartitionStrings.Length; iCount++)
                {
                    strPartitionName = EraseUserPartitionStrings[iCount];
                    cmd = strCommand + " " + strPartitionName;
                    this.UpdateDebugWindow("Executing the command " + cmd);
                    String strresponse = ExecuteCommand(cmd, timeoutMilliSecForEveryCommand);
                    // The loop stops at the first response that does not match. Earlier erases
                    // stay done, and later partitions are not tried.
                    if (Regex.IsMatch(strresponse, fastbootEraseRegular) == false)
                    {
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_FastbootEraseCommand;
                        throw new Exception("Failed to program the command " + cmd);
                    }
                }

                return true;
            }
            catch (Exception theException)
            {
                Verify_Error_Type(needSelectAdbRootDevice);
                this.UpdateDebugWindow(theException.Message);
            }

            return false;
        }

        /// <summary>
        /// Waits on two timeouts in turn: first for the response, which ends when
        /// process_ErrorDataReceived sees an empty or null line and sets m_ADBEvent, then for the
        /// process to exit. A process still running after both waits causes a throw even if the
        /// response arrived. A response wait that timed out causes a throw only once the process
        /// has exited. The result is fastbootOutput, built line by line by the handler.
        /// </summary>
        private string ExecuteCommand_Asynch(string command, int timeoutMilliSecForEveryCommand, int timeoutMilliSecForResponse)
        {
            ProcessStartInfo start = new ProcessStartInfo("cmd");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            bool WaitSucess = false;
            using (Process p = Process.Start(start))
            {
                // Closing the input after the single command line makes cmd exit as soon as that
                // command finishes.
                StreamWriter sw = p.StandardInput;
                #region AsynchRead via DataReceived
                // The handler is attached before BeginErrorReadLine, so no error-stream line
                // arrives before it can be recorded.
                p.ErrorDataReceived += new DataReceivedEventHandler(process_ErrorDataReceived);
                p.BeginErrorReadLine();
                #endregion

                sw.WriteLine(command);
                sw.Close();

                // m_ADBEvent is a shared field. This wait returns true once the handler sets it
                // within timeoutMilliSecForResponse.
                WaitSucess = m_ADBEvent.WaitOne(timeoutMilliSecForResponse);

                // After the timed wait, the untimed one lets the handler take the last lines.
                if (p.WaitForExit(timeoutMilliSecForEveryCommand))
                    p.WaitForExit();

                #region check timeouts
                // The handler is detached before the process is closed or killed, so no late lines
                // append to fastbootOutput. Both branches kill the process and throw.
                if (!p.HasExited)
                {
                    if (p.Responding)
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.CloseMainWindow();
                        p.Kill();
                        throw new Exception("Timedout! closing the process");
                    }
                    else
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.Kill();
                        throw new Exception("Timedout, and not responding; therefore, Kill the process");
                    }
                }

                // Reached only after the process has exited without an empty or null error line
                // setting the event in time.
                if (!WaitSucess)
                {
                    throw new Exception("ADB command response Timedout!");
                }

                #endregion
            }
            UpdateDebugWindow(fastbootOutput);
            return fastbootOutput;
        }

        /// <summary>
        /// Returns the output-stream text of cmd, which includes cmd's banner and the echoed
        /// command along with the tool's own output. ReadToEnd returns only when cmd closes its
        /// output stream as it exits, and the timed wait and the timeout checks run after that.
        /// </summary>
        private string ExecuteCommand_StandardOut(string command, int timeoutMilliSecForEveryCommand)
        {
            System.Diagnostics.ProcessStartInfo start = new ProcessStartInfo("cmd");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            SwDownloadErrCode = 0;
            string str = "";
            using (Process p = Process.Start(start))
            {
                StreamWriter sw = p.StandardInput;
                StreamReader sr = p.StandardOutput;

                sw.WriteLine(command);
                sw.Close();

                str = sr.ReadToEnd();

                p.WaitForExit(timeoutMilliSecForEveryCommand);

                if (!p.HasExited)
                {
                    if (p.Responding)
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.CloseMainWindow();
                        // Each runner has its own timeout codes, so SwDownloadErrCode shows which
                        // runner timed out and which branch it took.
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand_StandardOut;
                        throw new Exception("Timedout! closing the process");
                    }
                    else
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.Kill();
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand_StandardOut;
                        throw new Exception("Timedout, and not responding; therefore, Kill the process");
                    }
                }
            }
            UpdateDebugWindow(str);
            return str;
        }
        /// <summary>
        /// Returns only the error-stream text. cmd's banner and prompt go to the output stream, so
        /// the result is what the tool wrote to its error stream. SwDownloadErrCode is reset at
        /// entry, so afterwards it is either 0 or one of the two timeout codes set here.
        /// </summary>
        private string ExecuteCommand(string command, int timeoutMilliSecForEveryCommand)
        {
            SwDownloadErrCode = 0;
            System.Diagnostics.ProcessStartInfo start = new ProcessStartInfo("cmd");
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.CreateNoWindow = true;
            string str = "";
            using (Process p = Process.Start(start))
            {
                StreamWriter sw = p.StandardInput;
                StreamReader sr = p.StandardError;

                sw.WriteLine(command);
                sw.Close();

                // The error stream is read while the process runs, so the timeout below also ends
                // a command that never finishes, such as fastboot waiting for a device.
                Task<string> errorText = sr.ReadToEndAsync();

                // WaitForExit returns false on timeout, but that result is not used; the HasExited
                // check below decides whether the process is closed or killed.
                p.WaitForExit(timeoutMilliSecForEveryCommand);

                if (!p.HasExited)
                {
                    if (p.Responding)
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.CloseMainWindow();
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand;
                        throw new Exception("Timedout! closing the process");
                    }
                    else
                    {
                        p.ErrorDataReceived -= new DataReceivedEventHandler(process_ErrorDataReceived);
                        p.Kill();
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand;
                        throw new Exception("Timedout, and not responding; therefore, Kill the process");
                    }
                }
                // Result blocks until the error stream ends, which happens once the process has
                // exited.
                str = errorText.Result;
            }
            UpdateDebugWindow(str);
            return str;
        }
        /// <summary>
        /// Works out the size in MB and the seconds that fastboot reports after "finished. total
        /// time:". Example: input ending "finished. total time: 2.345s" for a 52428800-byte file
        /// gives sizeMB 50 and timeInSecs 2.345. A missing file sets the code, calls
        /// Verify_Error_Type and throws, so the caller must catch.
        /// </summary>
        private void FastBootThroughput(string input, string file, out double sizeMB, out double timeInSecs)
        {
            String strCompareString = "";
            sizeMB = 0;
            timeInSecs = 0;
            SwDownloadErrCode = 0;
            bool selectAdbRootDevice = false;
            if (File.Exists(file))
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(file);
                double fileLengthInBytes = fileInfo.Length;
                String sSearchString = "finished. total time:";
                // Takes everything after the search phrase up to the end of the input.
                strCompareString = input.Substring(input.IndexOf(sSearchString) + sSearchString.Length, input.Length - input.IndexOf(sSearchString) - sSearchString.Length);

                if (strCompareString.Contains("s"))
                {
                    strCompareString = strCompareString.Substring(0, strCompareString.IndexOf('s'));
                }

                // Dividing twice by 1024 turns bytes into binary megabytes: 52428800 / 1024 / 1024
                // = 50.
                fileLengthInBytes /= 1024;
                fileLengthInBytes /= 1024;

                sizeMB = fileLengthInBytes;
                timeInSecs = Convert.ToDouble(strCompareString);
            }
            else
            {
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_FILE;
                Verify_Error_Type(selectAdbRootDevice);
                throw new Exception("Failed to find the file " + file);
            }
        }

        /// <summary>
        /// Appends each non-empty standard-error line to fastbootOutput, each followed by its line
        /// break. An empty or null line sets m_ADBEvent instead, which ends the response wait in
        /// ExecuteCommand_Asynch.
        /// </summary>
        private void process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                UpdateDebugWindow(e.Data);
                fastbootOutput += e.Data + Environment.NewLine;
            }
            else
            {
                m_ADBEvent.Set();
            }
        }
        /// <summary>
        /// Uploads the CEFS modem file and its partition file through the phone object. When
        /// bUseDirectoryPathFromQMSCT is Yes, both file fields are first joined with the
        /// BINARY_IMAGE_FOLDER_PATH global variable. The download-message callback is enabled for
        /// the upload, and the finally block turns it off on every path, including failure.
        /// </summary>
        [QTMTest(Description = "Test requires a QPST connection")]
        public bool UploadCEFSFile()
        {
            SwDownloadErrCode = 0;
            bool selectADBDevice = false;
            try
            {

                if (bUseDirectoryPathFromQMSCT == SelectOption.Yes)
                {
                    string strImageFolderPath = "";
                    QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out strImageFolderPath);
                    if (Directory.Exists(strImageFolderPath))
                    {
                        // The fields themselves are overwritten. Path.Combine returns its second
                        // argument unchanged when that argument is rooted, so once the folder is
                        // rooted, a later call leaves these paths as they are.
                        sCefsModemFileName = Path.Combine(strImageFolderPath, sCefsModemFileName);
                        sPartitionFileName = Path.Combine(strImageFolderPath, sPartitionFileName);
                    }
                    else
                    {
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS;
                        // This path calls Verify_Error_Type twice: here with false, and again with
                        // true in the catch below.
                        Verify_Error_Type(selectADBDevice);
                        throw new Exception("Directory: " + strImageFolderPath + " does not exists!");
                    }
                }
                if (!File.Exists(sCefsModemFileName))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_MODEM_FILE;
                    throw new Exception("Failed to find CEFS file: " + sCefsModemFileName);
                }
                if (!File.Exists(sPartitionFileName))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_PARTITION_FILE;
                    throw new Exception("Failed to find CEFS file: " + sPartitionFileName);
                }

                UpdateDebugWindow("Uploading CEFS File: " + sCefsModemFileName + "partition file: " + sPartitionFileName);

                phone.EnableSwDownloadMessagesCallback(true);
                // The upload starts only after a 300 ms pause that follows enabling the callback.
                Thread.Sleep(300);

                phone.UploadCEFSFile(sCefsModemFileName, sPartitionFileName);
                UpdateDebugWindow("Successfully uploaded the CEFS file " + sCefsModemFileName);
                return true;
            }
            catch (Exception theException)
            {
                // Every failure, including a missing file, reaches Verify_Error_Type with true
                // here and returns false.
                selectADBDevice = true;
                Verify_Error_Type(selectADBDevice);
                UpdateDebugWindow(theException.Message);

                return false;
            }
            finally
            {
                phone.EnableSwDownloadMessagesCallback(false);
            }
        }

        /// <summary>
        /// Sleeps for a random time in [0, maximumDelayInMilliSecs), seeded with the
        /// COMPORT_AT_START port number plus the current millisecond. Example: port "12" at
        /// millisecond 345 seeds Random with 357. An empty port string skips the delay. It always
        /// returns true, and a port string that is not a number throws out of the method.
        /// </summary>
        public bool RandomDelay(int maximumDelayInMilliSecs)
        {
            String strPort;
            QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("COMPORT_AT_START", out strPort);
            if (strPort.Length > 0)
            {
                int portnumber = Convert.ToInt32(strPort);
                int timeSeed = DateTime.Now.Millisecond;
                Random random = new Random(portnumber + timeSeed);
                int nextRandomNumber = random.Next(0, maximumDelayInMilliSecs);

                this.UpdateDebugWindow("Waiting for " + nextRandomNumber + " milisecs ");


                Thread.Sleep(nextRandomNumber);
            }
            return true;
        }

        /// <summary>
        /// Always sleeps baseTimeOutInSecs seconds first, then adds (portNumber - 1000) *
        /// offsetInMilliSecs. Example: port 1003 with the defaults waits 1000 ms and then 300 ms. A
        /// port of 1000 or less sets the error code and returns false after the base sleep.
        /// </summary>
        public bool DelayBasedOnPort(int portNumber, int offsetInMilliSecs = 100, int baseTimeOutInSecs = 1)
        {
            SwDownloadErrCode = 0;
            bool selectADBDevice = false;

            this.UpdateDebugWindow("------------DelayBasedOnPort--------------");

            try
            {
                
                System.Threading.Thread.Sleep(baseTimeOutInSecs * 1000);
                if (portNumber > 1000)
                {
                    portNumber = portNumber - 1000;
                    int delayInMilliSecs = portNumber * offsetInMilliSecs;
                    UpdateDebugWindow("Waiting for Milli Secs: " + delayInMilliSecs.ToString());
                    System.Threading.Thread.Sleep(delayInMilliSecs);
                }
                else
            {
                    UpdateDebugWindow("Do not have the panel number in correct format: " + portNumber.ToString());
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PORT;
                    Verify_Error_Type(selectADBDevice);
                return false;
            }

            }
            catch (Exception ex)
            {
                // An exception in the try, such as Thread.Sleep rejecting a negative delay, is
                // only logged, and the method still returns true.
                UpdateDebugWindow(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Sleeps panelNumber * offsetInMilliSecs. Example: panel "3" with offset 200 waits 600 ms.
        /// An empty string returns true without waiting. A value of 0 or less returns false without
        /// an error code, and text that Convert.ToInt32 cannot parse lands in the catch.
        /// </summary>
        public bool DelayBasedOnPanel(string panel,int offsetInMilliSecs)
        {
            SwDownloadErrCode = 0;
            bool selectADBDevice = false;

            this.UpdateDebugWindow("------------DelayBasedOnPanel--------------");

            try
            {
                if(panel.Length>0)
                {
                    int panelNumber=Convert.ToInt32(panel);
                    if(panelNumber>0)
                    {
                        int delayInMilliSecs = panelNumber * offsetInMilliSecs;
                        UpdateDebugWindow("Panel Number " + panelNumber + " Waiting for Milli Secs: " + delayInMilliSecs.ToString());
                        System.Threading.Thread.Sleep(delayInMilliSecs);
                    }
                    else
                    {
                        UpdateDebugWindow("Panel needs to be > 0");
                        return false;
                    }
                }
                else
                {
                    this.UpdateDebugWindow("Panel variable does not contain any value");
                    return true;
                }
            }
            catch (Exception theException)
            {
                // A panel that is not a number sets 1164.
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PANEL;
                Verify_Error_Type(selectADBDevice);
                UpdateDebugWindow(theException.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Records the start of a measured span in the shared startTime field, which EndTime reads.
        /// </summary>
        public bool StartTime()
        {
            startTime = System.DateTime.Now;
            return true;
        }

        /// <summary>
        /// Measures from startTime, so StartTime must run first, or the span runs from whatever the
        /// field held before. Example: a 90-second gap gives 90.0. Both ends use local
        /// DateTime.Now, so a clock change between them shifts the result.
        /// </summary>
        public bool EndTime(out double totalElapsedTimeInSeconds)
        {
            System.DateTime endTime=System.DateTime.Now;
            System.TimeSpan diffTime = endTime.Subtract(startTime);
            this.UpdateDebugWindow("-------------- Total Time Diff --------------");
            this.UpdateDebugWindow("Start Time    : " + startTime.ToString());
            this.UpdateDebugWindow("End Time      : " + endTime.ToString());
            this.UpdateDebugWindow("TimeDiff      : " + diffTime.TotalSeconds.ToString()+ " secs");
            totalElapsedTimeInSeconds = diffTime.TotalSeconds;
            return true;
        }


        /// <summary>
        /// Starts a factory image download of sLocalFile with the message callback enabled and a
        /// 300 ms pause before the download. bUseCustomArmProg is cast to byte and armprgID to uint
        /// for the call. Any exception returns false after Verify_Error_Type(true), and the finally
        /// block always turns the callback off.
        /// </summary>
        [QTMTest(Description = "Test requires a QPST connection")]
        public bool FactoryImageDownload()
        {
            SwDownloadErrCode = 0;
            try
            {
                UpdateDebugWindow("Factory Image download File: " + sLocalFile);
                UpdateDebugWindow("Program ID: " + armprgID.ToString());
                phone.EnableSwDownloadMessagesCallback(true);
                Thread.Sleep(300);
                phone.StartFactoryImageDownload(sLocalFile, (byte)bUseCustomArmProg, (uint)armprgID);
                UpdateDebugWindow("Factory Image downloaded: " + sLocalFile);
                return true;
            }
            catch (Exception theException)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(theException.Message);
                return false;
            }
            finally
            {
                phone.EnableSwDownloadMessagesCallback(false);
            }
        }

        /// <summary>
        /// Writes status into the file "&lt;filebaseName&gt;&lt;global variable value&gt;.txt".
        /// Example: "run_" with the value "3" gives "run_3.txt", resolved against the process's
        /// current directory. The write is tried MAX_EMMC_USER_PARTITION_ENTRY times with no pause
        /// between tries; a count of 0 or less means no attempt. When every try fails, the method
        /// returns false without setting an error code.
        /// </summary>
        public bool UpdateTestRunProcess(string filebaseName, string globalVariableName, string status)
        {
            SwDownloadErrCode = 0;
            bool needSelectADBDevice = false;
            try
            {
                String strGlobalVariable = "";
                QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable(globalVariableName, out strGlobalVariable);
                string fileUnique = filebaseName + strGlobalVariable + ".txt";

                for (int retry = MAX_EMMC_USER_PARTITION_ENTRY; retry > 0; retry--)
                {
                    try
                    {

                        // Create replaces any earlier content with the status.
                        FileStream fStream = System.IO.File.Open(fileUnique, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
                        StreamWriter swrite = new StreamWriter(fStream);
                        swrite.WriteLine(status);
                        swrite.Flush();
                        fStream.Close();
                        UpdateDebugWindow("Updated File " + fileUnique + " with status " + status);
                        return true;
                    }
                    catch (Exception theException)
                    {
                        UpdateDebugWindow(theException.Message + " Retrying to update the file status ");
                    }
                }
            }
            catch (Exception theException)
            {
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UPDATE_TEST_RUN_PROCESS;
                Verify_Error_Type(needSelectADBDevice);
                UpdateDebugWindow("Error encounter: " + theException.Message);
            }
            return false;
        }

        /// <summary>
        /// Starts phone logging into a fixed log folder, creating it if needed, under a name built
        /// from fileName. The port text, and optionally a timestamp, are inserted before the first
        /// ".txt". A name without ".txt" returns false and starts nothing.
        /// </summary>
        public bool EnableQMSLLogging(string fileName, string portConcatination, bool insertTimeStamp)
        {
            const string SwDownload_Log = @"C:\Talvavan\QRD\SWDL\QMSL_Log\";
            SwDownloadErrCode = 0;
            try
            {
                if (!System.IO.Directory.Exists(SwDownload_Log))
                {
                    System.IO.Directory.CreateDirectory(SwDownload_Log);
                }

                this.UpdateDebugWindow("---------------------------EnableQMSLLogging--------------------------");

                if (fileName.Contains(".txt"))
                {
                    if (!insertTimeStamp)
                    {
                        // Example: "qmsl.txt" with port "COM5" becomes "qmsl_COM5.txt".
                        fileName = fileName.Insert(fileName.IndexOf(".txt"), "_" + portConcatination);
                    }
                    else
                    {
                        DateTime curTime = DateTime.Now;
                        // The six fields are year, month, day, hour, minute and second with no
                        // zero padding, so the length of the name varies over time.
                        string strTimeStamp = string.Format("{0}_{1}_{2}_{3}_{4}_{5}", curTime.Year.ToString(), curTime.Month.ToString(), curTime.Day.ToString(), curTime.Hour.ToString(), curTime.Minute.ToString(), curTime.Second.ToString());
                        fileName = fileName.Insert(fileName.IndexOf(".txt"), "_" + portConcatination + "_" + strTimeStamp);
                    }

                    phone.StartLogging(Path.Combine(SwDownload_Log, fileName));
                    return true;
                }
                else
                {
                    this.UpdateDebugWindow("Failed to get the file name");
                }
            }
            catch (Exception theException)
            {
                this.UpdateDebugWindow(theException.Message);
            }
            return false;
        }

        private void UpdateDebugWindow(string information)
        {
            DebugMessage.Write("Debug", information);
        }

        /// <summary>
        /// Logs each callback message and keeps only the last five in callBackCache. When
        /// calculateThroughput is Yes, each "Downloaded" message also adds its time and its file's
        /// size to the running totals.
        /// </summary>
        private void UpdateWindowForCallBacks(string information)
        {
            DebugMessage.Write("CallBack", information);

            // The oldest entry is dropped before the new one is queued, so the queue never grows
            // past five through this method.
            if (callBackCache.Count == 5)
            {
                callBackCache.Dequeue();
            }
            callBackCache.Enqueue(information);

            if (calculateThroughput == SelectOption.Yes)
            {
                if (information.Contains("Downloaded"))
                {
                    UpdateDebugWindow(information);
                    // The message is split on single spaces, with the path taken from token 1 and
                    // the time from token 3, which must end in "ms". Example: "Downloaded a.mbn in
                    // 1200ms" gives path "a.mbn" and adds 1200 to totalTimeSpentInMilliSecs.
                    string[] callbackStrings = information.Split(' ');
                    string filePath = callbackStrings[1];

                    // A message is counted only when its path exists on this machine, because the
                    // size comes from the local file.
                    if (File.Exists(filePath))
                    {
                        string timeTaken = callbackStrings[3];
                        int index = timeTaken.LastIndexOf("ms");
                        string timeTakenMilliSecs = timeTaken.Substring(0, index);
                        totalTimeSpentInMilliSecs += Convert.ToInt32(timeTakenMilliSecs);
                        totalNumOfFiles++;

                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                        totalFilesSizeBytes += fileInfo.Length;
                    }
                }
            }
        }

        /// <summary>
        /// Joins up to five queued callback messages, oldest first, each followed by "\r\n", and
        /// removes them from the cache. An empty cache yields an empty string.
        /// </summary>
        private void RecordCallBacks(out string callBackInfo)
        {
            int count;
            callBackInfo = "";
            count = 5;
            while (callBackCache.Count > 0 && count > 0)
            {
                callBackInfo += callBackCache.Dequeue();
                callBackInfo += "\r\n";
                count--;
            }
        }

        private void ClearCallBackLog()
        {
            callBackCache.Clear();
        }

        /// <summary>
        /// Throws if targetDirectory does not exist, then reads a fixed configuration file as a
        /// DeviceConfiguration. The using block closes the stream even if deserialization throws.
        /// </summary>
        private void GetFilesFor_QPHONEMS_UploadSB2MultiImage(string targetDirectory)
        {
            string xmlFileNameS = Path.Combine(targetDirectory, "DeviceConfig.xml");
            if (!Directory.Exists(targetDirectory))
            {
                throw new Exception("Directory " + targetDirectory + " does not exist");
            }

            using (FileStream fileStream = new FileStream(@"C:\SwDownloadConfig.xml", FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(DeviceConfiguration));
                DeviceConfiguration listoffiles = (DeviceConfiguration)serializer.Deserialize(fileStream);
            }
        }

        /// <summary>
        /// Maps QMSL download error numbers 1 to 26 to their names; 21 has no entry. Any other
        /// value, 21 included, returns an empty string.
        /// </summary>
        private string DisplayInfoOnSwDownloadErrorCode(int errorCode)
        {
            string ErrCodeString = "";

            switch (errorCode)
            {
                case 1:
                    ErrCodeString = "QMSL_DOWNLOAD_FILE_NOT_FOUND";
                    break;
                case 2:
                    ErrCodeString = "QMSL_DOWNLOAD_FILE_TYPE_NOT_SUPPORT";
                    break;
                case 3:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SET_SECURITY_MODE";
                    break;
                case 4:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_PARTITION";
                    break;
                case 5:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_DBL";
                    break;
                case 6:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_OSBL";
                    break;
                case 7:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_FSBL";
                    break;
                case 8:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_MODEM";
                    break;
                case 9:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_GET_AMSS_VERSION";
                    break;
                case 10:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_DIAG_DOWDLOAD_CMD";
                    break;
                case 11:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_DIAG_OFFLINE_CMD";
                    break;
                case 12:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_REPOPEN_PORT";
                    break;
                case 13:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_DOWNLOAD_ARMPRG";
                    break;
                case 14:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_FETCH_DL_PARAM";
                    break;
                case 15:
                    ErrCodeString = "QMSL_DOWNLOAD_NO_HELLO_COMMAND_RESPONSE";
                    break;
                case 16:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_DSP1";
                    break;
                case 17:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_DSP2";
                    break;
                case 18:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_PBL";
                    break;
                case 19:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_QCSBL";
                    break;
                case 20:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_QCSBLH";
                    break;
                case 22:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_OEMSBL";
                    break;
                case 23:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_APPS_BOOTLOADER";
                    break;
                case 24:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_APPS";
                    break;
                case 25:
                    ErrCodeString = "QMSL_DOWNLOAD_FAIL_TO_SEND_WINMOBILE";
                    break;
                case 26:
                    ErrCodeString = "QMSL_DOWNLOAD_ERROR_UNKNOWN";
                    break;
                default:
                    break;
            }

            return ErrCodeString;
        }

        /// <summary>
        /// Checks the phone once and then retries up to tries times, sleeping before each retry.
        /// Example: tries 3 with 500 ms sleeps makes at most four checks and sleeps at most 1.5 s.
        /// It returns false only when the last check still fails.
        /// </summary>
        public bool VerifyPhoneConnect(int tries, int sleepEachTryMilliSec)
        {
            this.UpdateDebugWindow("Checking if phone is connected...");
            bool isPhoneConnected = phone.IsPhoneConnected();
            while (!isPhoneConnected && tries > 0)
            {
                System.Threading.Thread.Sleep(sleepEachTryMilliSec);
                tries--;
                this.UpdateDebugWindow("Checking for phone connection: " + iPortNumber);
                isPhoneConnected = phone.IsPhoneConnected();
            }

            if (!isPhoneConnected)
            {
                this.UpdateDebugWindow("Phone is not connected to: " + iPortNumber);
                return false;
            }

            this.UpdateDebugWindow("IsPhoneConnected: Passed.  Phone is connected");
            return true;
        }

        /// <summary>
        /// Prefixes the code with "SD_" before passing it on, so "42" becomes "SD_42".
        /// </summary>
        private void UpdateErrorCode(string errorcode)
        {
            string errorCodeStr = "SD_" + errorcode;
            QTMInfo.SetErrorCode(errorCodeStr);
        }

        /// <summary>
        /// Runs executer with arguments inside workingDir and passes when matchRegEx matches the
        /// result text. The result text is the process's output stream when outputDest is "console"
        /// (in any letter case); otherwise it is the content of the outputDest file. Every failure,
        /// whether a timeout, a missing file or a mismatch, is written to the "Error" category and
        /// returns false.
        /// </summary>
        public bool ExecuteContext(string workingDir, string executer, string arguments, string outputDest, string matchRegEx, int timeoutMilliSecForCommand)
        {
            try
            {
                // This changes the current directory for the whole process, so relative paths used
                // later, such as the status files of UpdateTestRunProcess, resolve against
                // workingDir.
                System.IO.Directory.SetCurrentDirectory(workingDir);

                bool blConsole = outputDest.Equals("console", StringComparison.OrdinalIgnoreCase);

                // An old result file is deleted first, so a file left over from an earlier run can
                // never produce a match.
                if (!blConsole && File.Exists(outputDest))
                {
                    DebugMessage.Write("Debug", "Delete result file " + outputDest);
                    File.Delete(outputDest);
                }

                ProcessStartInfo start = new ProcessStartInfo(executer);

                start.Arguments = arguments;
                start.UseShellExecute = false;
                start.RedirectStandardInput = true;
                start.RedirectStandardOutput = true;
                start.RedirectStandardError = true;
                start.CreateNoWindow = true;

                string str = "";

                using (Process p = Process.Start(start))
                {
                    StreamReader sr = p.StandardOutput;

                    // Input is closed and both outputs are read while the process runs, so the
                    // process can neither block on them nor outlast the timeout.
                    p.StandardInput.Close();
                    p.BeginErrorReadLine();
                    Task<string> outputText = sr.ReadToEndAsync();

                    p.WaitForExit(timeoutMilliSecForCommand);

                    if (!p.HasExited)
                    {
                        if (p.Responding)
                        {
                            p.CloseMainWindow();
                            throw new Exception("Timedout! closing the process");
                        }

                        else
                        {
                            p.Kill();
                            throw new Exception("Timedout, and not responding; therefore, Kill the process");
                        }
                    }
                    str = outputText.Result;

                    // The file's content replaces the output-stream text. If the process never
                    // created the file, the reader throws and the method returns false.
                    if (!blConsole)
                    {
                        using (StreamReader sr2 = new StreamReader(outputDest))
                        {
                            str = sr2.ReadToEnd();
                        }
                    }

                    // Regex.IsMatch searches anywhere in the text, so the pattern "PASS" matches a
                    // result such as "Test PASS done". On a mismatch, the whole text is logged
                    // before the throw.
                    if (Regex.IsMatch(str, matchRegEx) == true)
                    {
                        DebugMessage.Write("Debug", "Execution Passed");
                        return true;
                    }
                    else
                    {
                        DebugMessage.Write("Debug", str);
                        throw new Exception("Execution result mismatch");
                    }

                }
            }
            catch (Exception theException)
            {
                DebugMessage.Write("Error", theException.Message);
            }

            return false;
        }

        #region NV_ReadWrite

        /// <summary>
        /// Exposes nvID as a one-element input parameter for the NV_WriteItem and NV_ReadItem
        /// tests, with an empty default value.
        /// </summary>
        [QTMParameter(ParameterIOType.In, TestList = "NV_WriteItem, NV_ReadItem", Description = "ID of NV item", DefaultValue = "", NumberOfElements = 1)]
        public int NV_ID
        {
            get { return nvID; }
            set { nvID = value; }
        }

        #endregion

    }
}
