/*
 * Wraps two external command-line tools, a Sahara server and a Firehose loader, as
 * harness-callable test steps. Every public method logs a banner, checks its inputs and delegates
 * to one of the two tool objects created in the constructor. It turns every exception into a
 * logged message and a false return, so callers learn of failure only through the bool. Relative
 * file names resolve against the BINARY_IMAGE_FOLDER_PATH global, and all FHLoader_* methods share
 * one FHLoader, so the port and path set by FHLoader_Initialize carry into later calls.
 * FHLoader_Empty builds or reuses a pattern image, guarded by a machine-wide named mutex, and
 * sends it to a start sector.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

using QC.QTMDotNetKernelInterface;

namespace SwDownload
{
    [QTMTestClass]
    public class FHLoaderDownload
    {
        /// <summary>
        /// The one QSaharaServer used by QSaharaServer_DownloadArmPrg. That method sets the port
        /// and application path on it each call, and they stay on the object until the next call
        /// overwrites them.
        /// </summary>
        QSaharaServer qss;
        /// <summary>
        /// One FHLoader shared by every FHLoader_* method. None of them creates its own, so each
        /// acts with whatever port and application path were stored on this instance last, normally
        /// by FHLoader_Initialize.
        /// </summary>
        FHLoader fhl;
        /// <summary>
        /// A named mutex is shared by every process on the machine that opens the same name, not
        /// only by threads in this one. It starts unowned (false) and is static, so all instances
        /// of this class contend for the same lock around the pattern files in FHLoader_Empty.
        /// </summary>
        static Mutex emptyfile_mutex = new Mutex(false,"EMPTY_FILE_MUTEX");

        /// <summary>
        /// Both tool objects report progress to the same handler. The callback cache therefore
        /// mixes messages from both tools in the order they arrive.
        /// </summary>
        public FHLoaderDownload()
        {
            qss = new QSaharaServer();
            qss.OnSwDownloadEvent += new SwDownloadEventHandler(OnSwDownloadEvent);

            fhl = new FHLoader();
            fhl.OnSwDownloadEvent += new SwDownloadEventHandler(OnSwDownloadEvent);

        }

        /// <summary>
        /// Chooses the byte value FHLoader_Empty writes and expects. ALL_0 means every byte is 0x00
        /// and the file name starts Zero_Out_; ALL_1 means every byte is 0xFF and the name starts
        /// One_Out_.
        /// </summary>
        public enum EMPTY_PATTEN
        {
            EMPTY_PATTEN_ALL_0,
            EMPTY_PATTEN_ALL_1
        }

        /// <summary>
        /// The C runtime memset, called through P/Invoke with the cdecl convention. It writes the
        /// low byte of c into the first count bytes of dest. count must not exceed the array
        /// length, because the native side has no bounds check. Here it fills sector buffers with
        /// 0xFF, and the returned pointer is ignored.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr memset(byte[] dest, int c, int count);

        /// <summary>
        /// The C runtime memcmp: it returns 0 when the first count bytes of both arrays are equal
        /// and non-zero at the first difference. count must not exceed either array's length.
        /// </summary>
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);

        /// <summary>
        /// Holds only the most recent tool callback messages, capped at five by
        /// UpdateWindowForCallBacks.
        /// </summary>
        private Queue<string> callBackCache = new Queue<string>();

        // This is where callback information is sent to the UI
        private void OnSwDownloadEvent(object sender, string information)
        {
            // Event handler signature required by SwDownloadEventHandler; the sender is ignored
            // and only the text is kept.
            UpdateWindowForCallBacks(information);
        }

        private void UpdateWindowForCallBacks(string information)
        {
            // Every message goes to the debug output under the "CallBack" category before it is
            // cached, so nothing is lost from the log when the cache drops old entries.
            DebugMessage.Write("CallBack", information);
            // Drops the oldest entry before adding when five are already held. For example, after
            // m1..m5 the arrival of m6 removes m1, leaving m2..m6. An equality test is enough
            // because this is the only place that enqueues, so the count never goes past five.
            if (callBackCache.Count == 5)
            {
                callBackCache.Dequeue();
            }
            callBackCache.Enqueue(information);
        }
        private void UpdateDebugWindow(string information)
        {
            // Writes method progress and error text under the "Debug" category, kept apart from
            // the tool callback messages.
            DebugMessage.Write("Debug", information);
        }

        //#############################################################################################################
        /// <summary> 
        /// 
        /// Sahara api list:
        ///      QSaharaServer_DownloadArmPrg()
        ///      
        /// /// </summary>
        //#############################################################################################################
       
        //###############################################
        // QSaharaServer_DownloadArmPrg()
        //
        // This function implements sahara function to download firehose programmer
        //
        //###############################################
        [QTMParameter(ArgumentName = "AppFullName", DefaultValue = @"C:\Program Files (x86)\Qualcomm\QPST\bin\QSaharaServer.exe", Description = "The full path of QSaharaServer")]
        public bool QSaharaServer_DownloadArmPrg(int PortNumber, string AppFullName, string ArmPrgDirectory, string ArmPrgFileName)
        {
            // The steps run in order: check the directory, check the programmer file, set the port
            // and application path, check the application exists, then run the download. Every
            // check throws into the one catch below, so the first failure ends the method with
            // false.
            UpdateDebugWindow("----------------QSaharaServer_DownloadArmPrg-----------------\r\n");
            QSaharaServer qssFh;

            try
            {
                // An alias for the shared field, not a new server, so the port and path set below
                // persist on qss after this call.
                qssFh = qss;

                // The directory is checked before the file so the error message can tell a missing
                // directory from a missing file inside it.
                if (!Directory.Exists(ArmPrgDirectory))
                {
                    throw new Exception("Directory :" + ArmPrgDirectory + "does not exists");
                }

                // The caller's bare name is kept only for the error message, since ArmPrgFileName
                // is replaced by the combined path on the next line.
                string bareFileName = ArmPrgFileName;
                // Path.Combine joins the two parts, for example "C:\img" and "prog.elf" give
                // "C:\img\prog.elf". If ArmPrgFileName is already rooted, Combine returns it
                // unchanged and the directory is ignored, although the directory was still
                // required to exist above.
                ArmPrgFileName = Path.Combine(ArmPrgDirectory, ArmPrgFileName);

                if (!File.Exists(ArmPrgFileName))
                {
                    throw new Exception("File :" + bareFileName + "does not exists in the Directory " + ArmPrgDirectory);
                }

                UpdateDebugWindow("Starting QSaharaServer_DownloadArmPrg\r\n");
                // The int port is cast to uint without a range check, so -1 becomes 4294967295.
                qssFh.SetPortNumber((uint)PortNumber);
                qssFh.SetAppName(AppFullName);

                // Checks the path as stored on the server object, read back after SetAppName,
                // rather than the raw argument.
                if (!File.Exists(qssFh.GetAppName()))
                    {
                        throw new Exception("File : " + qssFh.GetAppName() + " does not exist");
                    }

                    // Runs the actual programmer download. Any exception it raises skips the
                    // success message and reaches the catch.
                    qssFh.QSaharaServerDownloadArmPrg(ArmPrgFileName);

                UpdateDebugWindow("QSaharaServer download firehose programmer succeeded\r\n");

                return true;
            }
            catch (Exception e)
            {
                // Missing directory, file or application and download errors all end here. They
                // are logged with a "Sahara Fail:" prefix and returned as false instead of being
                // rethrown.
                UpdateDebugWindow("Sahara Fail:" + e.Message);
                return false;
            }
        }

        //#############################################################################################################
        /// <summary> 
        /// 
        /// Firehose api list:
        ///      FHLoader_Initialize(), called only once and must be called 1st.
        ///      FHLoader_Configuration()
        ///      FHLoader_SetGoldenDigestFileList()
        ///      FHLoader_DownloadFlatBuildRawprogram*()
        ///      FHLoader_DownloadFlatBuildPatch*()
        ///      FHLoader_SetBootPartition()
        ///      FHLoader_ResetPhone()  // called only once
        ///      
        /// /// </summary>
        //#############################################################################################################
        
        //###############################################
        // FHLoader_Initialize()
        //
        // This function check the validity of the parameter 
        // and initialize the FHLoader object
        //###############################################
        [QTMParameter(ArgumentName = "AppFullName", DefaultValue = @"C:\Program Files (x86)\Qualcomm\QPST\bin\fh_loader.exe", Description = "The full path of FH_Loader")]
        public bool FHLoader_Initialize(int PortNumber, string AppFullName)
        {
            // Stores the port and application path on the shared FHLoader that every later
            // FHLoader_* method uses, so this call has to come before them for those values to be
            // in place.
            UpdateDebugWindow("----------------FHLoader_Initialize-----------------\r\n");

            FHLoader fhl;

                // An alias for the shared field; the settings below change the instance all other
                // FHLoader_* methods use.
                fhl = this.fhl;

            try
            {
                // The port is cast from int to uint unchecked, so a negative value wraps to a
                // large number.
                fhl.SetPortNumber((uint)PortNumber);
                fhl.SetAppName(AppFullName);

                // Unlike the Sahara method, a missing application is reported directly and returns
                // false without throwing. The port and path have already been stored on fhl by
                // this point and stay there.
                if (!File.Exists(fhl.GetAppName()))
                {
                    UpdateDebugWindow("File : " + fhl.GetAppName() + " does not exist");
                    return false;
                }

                UpdateDebugWindow("FHLoader initialize successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                // Exceptions from the setters are logged as their bare message, and the method
                // reports failure through its return value.
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_Configuration()
        //
        // This function call firehose command, which maybe optional 
        //
        //###############################################
        [QTMParameter(ArgumentName = "useVerboseAttr", DefaultValue = "false")]
        [QTMParameter(ArgumentName = "specifiedMaxPayloadSizeInBytes", DefaultValue = "false")]
        [QTMParameter(ArgumentName = "maxPayloadSizeToTargetInBytes", DefaultValue = "49152")]
        [QTMParameter(ArgumentName = "ackRawDataEveryNumPacketsAttr", DefaultValue = "false")]
        [QTMParameter(ArgumentName = "packetNumber", DefaultValue = "100")]
        [QTMParameter(ArgumentName = "skipWriteAttr", DefaultValue = "false")]
        [QTMParameter(ArgumentName = "alwaysValidateAttr", DefaultValue = "false")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_Configuration(FireHoseValidationMode validationMode,
                                            string memoryName,
                                            string targetName,
                                            bool specifiedMaxPayloadSizeInBytes,
                                            uint maxPayloadSizeToTargetInBytes,
                                            bool ackRawDataEveryNumPacketsAttr,
                                            uint packetNumber,
                                            bool alwaysValidateAttr,
                                            bool skipWriteAttr,
                                            bool useVerboseAttr)
        {
            FHLoader fhl;

            // Uses the shared instance, so the port and application path come from an earlier
            // FHLoader_Initialize.
            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_Configuration-----------------\r\n");
            try
            {
                // The arguments pass through unchanged and in signature order. alwaysValidateAttr
                // comes before skipWriteAttr here, so reordering them would silently swap two bool
                // settings. The attribute defaults are matched to parameters by name, not
                // position.
                fhl.FHLoaderConfiguration(validationMode,
                                          memoryName, 
                                          targetName, 
                                          specifiedMaxPayloadSizeInBytes,
                                          maxPayloadSizeToTargetInBytes, 
                                          ackRawDataEveryNumPacketsAttr, 
                                          packetNumber, 
                                          alwaysValidateAttr, 
                                          skipWriteAttr, 
                                          useVerboseAttr);
                UpdateDebugWindow("Firehose configure successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                // Any failure inside the tool call is reported only as its message, and the method
                // returns false.
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_SendXml()
        //
        // This function call firehose command, can send rawprogram xml or patch xml
        //
        //###############################################
        public bool FHLoader_SendXml(string XmlFile)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_SendXml-----------------\r\n");
            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // The build directory comes from a harness global. If it is unset or missing, the
                // method returns false before looking at XmlFile.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }
                // Path.GetDirectoryName gives an empty string for a bare name such as
                // "rawprogram0.xml". Only then is the build directory prefixed. A name such as
                // "sub\a.xml" has directory "sub" and so stays relative to the process working
                // directory.
                string XmlFileDirectory = Path.GetDirectoryName(XmlFile);

                if (XmlFileDirectory.Length == 0)
                {
                    XmlFile = Path.Combine(CurrentBuildDir, XmlFile);
                }
                // The existence check runs on the resolved path, and the message shows that full
                // path.
                if (!File.Exists(XmlFile))
                {
                    UpdateDebugWindow(String.Format("Xml File {0} does not exist!", XmlFile));
                    return false;
                }

                // FHLoaderProvision gets the resolved path; its exceptions are caught below.
                fhl.FHLoaderProvision(XmlFile);
                UpdateDebugWindow("Send XML file successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_SetGoldenDigestFileList()
        //
        // This function set the golden digest file list which will be processed by 
        // with firehose command when performing provision.
        //
        //###############################################
        [QTMParameter(ArgumentName = "DigestFileList", DefaultValue = @"rawprogram_unsparse.digest", Description = "Digest file(s), if more than one, then divide them by comma. Eg. rawprogram_unsparse.digest, rawprogram2.digest")]
        public bool FHLoader_SetGoldenDigestFileList(string DigestFileList)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_SetGoldenDigestFileList-----------------\r\n");

            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // Same build-directory lookup and early exit as FHLoader_SendXml.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }

                // Splits on spaces and commas and drops empty pieces. For example,
                // "rawprogram_unsparse.digest, rawprogram2.digest" gives two entries, and the
                // blank left after the comma is discarded.
                string[] DigestList = DigestFileList.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                List<string> LstDigestFiles = new List<string>();
                string DigestPath;

                foreach (string ITEM in DigestList)
                {
                    string DigestPathWithoutFileName = Path.GetDirectoryName(ITEM);

                    DigestPath = ITEM;
                    // Each entry resolves on its own, so bare names and paths with directories can
                    // be mixed in one list.
                    if (DigestPathWithoutFileName.Length == 0)
                    {
                        DigestPath = Path.Combine(CurrentBuildDir, DigestPath);
                    }
                    // The first missing file ends the method with false before anything reaches
                    // the loader, so a list is passed either whole or not at all.
                    if (!File.Exists(DigestPath))
                    {
                        UpdateDebugWindow(String.Format("RawProgram File {0} does not exist!", DigestPath));
                        return false;
                    }

                    LstDigestFiles.Add(DigestPath);
                }

                // The list is empty only when the input held nothing but separators, for example
                // "" or " , ".
                if (LstDigestFiles.Count == 0)
                {
                    UpdateDebugWindow("Invalid parameters");
                    return false;
                }

                // All resolved paths go in one call, in the order they were given.
                fhl.FHLoaderSetGoldenDigestPerFileList(LstDigestFiles);
                UpdateDebugWindow("Set golden digest file list successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_DownloadFlatBuildRawprogram()
        //
        // This function support download flat build with rawprogram, 
        // with this function can download rawprogram_unsparse.xml rawprogram2.xml, ans so on.
        //
        //###############################################
        [QTMParameter(ArgumentName = "RawProgramFiles", DefaultValue = @"rawprogram_unsparse.xml", Description = "Rawprogram file(s), if more than one, then divide them by comma. Eg. rawprogram_unsparse.xml, rawprogram2.xml")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_DownloadFlatBuildRawprogram(string RawProgramFiles)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_DownloadFlatBuildRawprogram-----------------\r\n");

            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // Relative rawprogram names resolve against this directory; missing or unset means
                // false.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }

                // Same comma-or-space splitting as the digest list. "a.xml,b.xml" and "a.xml
                // b.xml" both give two files.
                string[] RawprogramList = RawProgramFiles.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                List<string> LstRawprogramFiles = new List<string>();
                string RawprogramPath;

                foreach (string ITEM in RawprogramList)
                {
                    string RawprogramPathWithoutFileName = Path.GetDirectoryName(ITEM);

                    RawprogramPath = ITEM;
                    if (RawprogramPathWithoutFileName.Length == 0)
                    {
                        RawprogramPath = Path.Combine(CurrentBuildDir, RawprogramPath);
                    }
                    // One missing file aborts the whole download before the loader is called.
                    if (!File.Exists(RawprogramPath))
                    {
                        UpdateDebugWindow(String.Format("RawProgram File {0} does not exist!", RawprogramPath));
                        return false;
                    }

                    LstRawprogramFiles.Add(RawprogramPath);
                }

                // This catches input made only of separators, which would otherwise pass an empty
                // list to the loader.
                if (LstRawprogramFiles.Count == 0)
                {
                    UpdateDebugWindow("Invalid parameters");
                    return false;
                }

                // Every rawprogram file goes in one call, in the given order.
                fhl.FHLoaderDownloadFlatBuildRawprogram(LstRawprogramFiles);
                UpdateDebugWindow("Download flat build raw program successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }


        //###############################################
        // FHLoader_DownloadFlatBuildPatch()
        //
        // This function support download flat build with patch xml, 
        // with this function can download patchVal.xml, ans so on.
        //
        //###############################################
        [QTMParameter(ArgumentName = "PatchFiles", DefaultValue = @"patch0.xml", Description = "Patch file(s), if more than one, then divide them by comma. Eg. patch0.xml, patch2.xml")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_DownloadFlatBuildPatch(string PatchFiles)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_DownloadFlatBuildPatch-----------------\r\n");

            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // Patch names resolve against the same build directory as the rawprogram files.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }

                // Same splitting rule: "patch0.xml, patch2.xml" gives two entries.
                string[] PatchList = PatchFiles.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);

                List<string> LstPatchFiles = new List<string>();
                string PatchPath;

                foreach (string ITEM in PatchList)
                {
                    string PatchPathWithoutFileName = Path.GetDirectoryName(ITEM);

                    PatchPath = ITEM;
                    if (PatchPathWithoutFileName.Length == 0)
                    {
                        PatchPath = Path.Combine(CurrentBuildDir, PatchPath);
                    }
                    // The first missing patch file returns false, and none are sent.
                    if (!File.Exists(PatchPath))
                    {
                        UpdateDebugWindow(String.Format("Patch File {0} does not exist!", PatchPath));
                        return false;
                    }

                    LstPatchFiles.Add(PatchPath);
                }

                // Only separator-only input reaches this check.
                if (LstPatchFiles.Count == 0)
                {
                    UpdateDebugWindow("Invalid parameters");
                    return false;
                }

                // All patch files are passed together, in input order.
                fhl.FHLoaderDownloadFlatBuildPatch(LstPatchFiles);
                UpdateDebugWindow("Download flat build patch successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }


        //###############################################
        // FHLoader_SetBootPartition()
        //
        // Set boot to LUN partition
        //
        //###############################################
        [QTMParameter(ArgumentName = "bootPartition", DefaultValue = "0", Description = "0-eMMC, 1-UFS")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_SetBootPartition(int bootPartition)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_SetBootPartition-----------------\r\n");

            try
            {
                // The int is cast to uint unchecked, so -1 would reach the loader as 4294967295.
                // The value is otherwise passed through as given.
                fhl.FHLoaderSetBootPartition((uint)bootPartition);

                UpdateDebugWindow("Set boot partition successfully\r\n");

                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_ResetPhone()
        //
        // This function is to reset the phone when the download process finished.
        // The delay parameter is currently not used.
        //
        //###############################################

        [QTMParameter(ArgumentName = "DelayInSeconds", DefaultValue = "10", Description = "This parameter is not used currently")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_ResetPhone(int DelayInSeconds)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_ResetPhone-----------------\r\n");
            try
            {
                // The delay argument is only logged as unsupported; the reset call below does not
                // use it.
                UpdateDebugWindow("Currently the DelayInSeconds parameter is not supported\r\n");
                // The reset goes through the shared instance; any failure is caught and logged
                // like the other steps.
                fhl.FHLoaderReset(true);
                UpdateDebugWindow(" successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }


        //###############################################
        // FHLoader_SendNop()
        //
        // This function is to send NOP with ACK
        //
        //###############################################

        public bool FHLoader_SendNop()
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_SendNop-----------------\r\n");
            try
            {

                // Takes no arguments and checks no files, so it depends only on the state already
                // stored on the shared loader.
                fhl.FHLoaderSendNop();
                UpdateDebugWindow("Send firehose Nop command successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        //###############################################
        // FHLoader_FlatBuildCreateDigestPerFile()
        //
        // This function is to create digest per file
        //
        //###############################################

        [QTMParameter(ArgumentName = "DigestperfileDir", DefaultValue = "", Description = "If this parameter is empty, then the digest file will be generated in the same directory of rawprogram file")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_FlatBuildCreateDigestPerFile(string RawprogramFile, string DigestperfileDir)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_FlatBuildCreateDigestPerFile-----------------\r\n");
            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // The rawprogram file is resolved against the build directory, which must exist
                // even when a full path is given.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }
                // A bare file name is prefixed with the build directory; a name with any directory
                // part is used as written.
                string RawprogramFileDirectory = Path.GetDirectoryName(RawprogramFile);

                if (RawprogramFileDirectory.Length == 0)
                {
                    RawprogramFile = Path.Combine(CurrentBuildDir, RawprogramFile);
                }
                if (!File.Exists(RawprogramFile))
                {
                    UpdateDebugWindow(String.Format("Patch File {0} does not exist!", RawprogramFile));
                    return false;
                }

                // DigestperfileDir is passed unchanged and is not resolved or checked here, unlike
                // RawprogramFile.
                fhl.FHLoaderFlatBuildCreateDigestPerFile(RawprogramFile, DigestperfileDir);
                UpdateDebugWindow("Create digest per file successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }



        //###############################################
        // FHLoader_FlattenMetaBuild()
        //
        // Flatten Meta build to flat build
        //
        //###############################################
        [QTMParameter(ArgumentName = "ContentXmlFile", DefaultValue = "contents.xml", Description = "The content xml file of Meta build")]
        [QTMParameter(ArgumentName = "ProductFlavor", DefaultValue = "asic")]
        [QTMParameter(ArgumentName = "StorageType", DefaultValue = "eMMC", Description = "Flash type, could be eMMC or UFS")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_FlattenMetaBuild(string LocalDirectoryLocation, string ContentXmlFile, string ProductFlavor, string StorageType)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_FlattenMetaBuild-----------------\r\n");

            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // The build directory must exist even though the flattened output goes to
                // LocalDirectoryLocation.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }
                // Only the contents file is resolved against the build directory when it is a bare
                // name.
                string ContentXmlFileDirectory = Path.GetDirectoryName(ContentXmlFile);

                if (ContentXmlFileDirectory.Length == 0)
                {
                    ContentXmlFile = Path.Combine(CurrentBuildDir, ContentXmlFile);
                }

                if (!File.Exists(ContentXmlFile))
                {
                    UpdateDebugWindow(String.Format("Patch File {0} does not exist!", ContentXmlFile));
                    return false;
                }

                // LocalDirectoryLocation, ProductFlavor and StorageType are passed unchanged and
                // unchecked; only ContentXmlFile has been resolved and confirmed to exist.
                fhl.FHLoaderFlattenMetaBuild(LocalDirectoryLocation, ContentXmlFile, ProductFlavor, StorageType);
                UpdateDebugWindow("Flat Meta build successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }


        //##############################################
        // FHLoader_DownloadMetaBuild()
        //
        // Download Meta build
        //
        //###############################################
        [QTMParameter(ArgumentName = "ContentXmlFile", DefaultValue = "contents.xml", Description = "The content xml file of Meta build")]
        [QTMParameter(ArgumentName = "ProductFlavor", DefaultValue = "asic")]
        [QTMTest(Description = "Test expects a FH_Loader initialization.")]
        public bool FHLoader_DownloadMetaBuild(string ContentXmlFile, string ProductFlavor)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("----------------FHLoader_DownloadMetaBuild-----------------\r\n");

            try
            {
                //Get build location dir
                string CurrentBuildDir = "";
                // Same lookup and early exit as the other build-relative methods.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out CurrentBuildDir);

                if (!Directory.Exists(CurrentBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + CurrentBuildDir);
                    return false;
                }


                // A bare contents file name such as "contents.xml" is looked up in the build
                // directory.
                string ContentXmlFileDirectory = Path.GetDirectoryName(ContentXmlFile);

                if (ContentXmlFileDirectory.Length == 0)
                {
                    ContentXmlFile = Path.Combine(CurrentBuildDir, ContentXmlFile);
                }

                if (!File.Exists(ContentXmlFile))
                {
                    UpdateDebugWindow(String.Format("Patch File {0} does not exist!", ContentXmlFile));
                    return false;
                }

                // The resolved path and flavor are logged before the call, so a failure message
                // can be matched to the inputs used.
                UpdateDebugWindow("ContentXmlFile = " + ContentXmlFile);
                UpdateDebugWindow("ProductFlavor = " + ProductFlavor);
                // ProductFlavor is passed through unvalidated; errors from the download reach the
                // catch.
                fhl.FHLoaderDownloadMetaBuild(ContentXmlFile, ProductFlavor);
                UpdateDebugWindow("Download Meta build successfully\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }


        //##########################################################
        // FHLoader_Empty()
        //
        // Empty specified region with Zero pattern or One pattern
        //
        //############################################
        [QTMParameter(ArgumentName = "patten", DefaultValue = "EMPTY_PATTEN.EMPTY_PATTEN_ALL_0", Description = "empty patten, specify zero out or one out")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool FHLoader_Empty(EMPTY_PATTEN patten, uint startSector, uint numPartitionSectors, uint sectorSizeInBytes)
        {
            FHLoader fhl;

            fhl = this.fhl;

            UpdateDebugWindow("------------------------FHLoader_Empty------------------------\r\n");
            // Set only while this thread owns the named mutex, so the finally clause can tell
            // whether it must release it.
            bool mutexHeld = false;
            try
            {
                string EmptyFile;
                string BinaryImageDir = "";
                // The pattern file lives in the image folder, so that folder must exist before any
                // name is built.
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out BinaryImageDir);

                if (!Directory.Exists(BinaryImageDir))
                {
                    throw new Exception("Image directory does not exists !" + BinaryImageDir);
                }

                if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                {
                    // The name encodes every parameter that shapes the file content. For example,
                    // the defaults (start 0, 256 sectors, 512 bytes, zero pattern) give
                    // "Zero_Out_0_256_512.bin". Each distinct combination gets its own file, which
                    // later calls with the same values reuse.
                    EmptyFile = Path.Combine(BinaryImageDir, "Zero_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }
                else
                {
                    EmptyFile = Path.Combine(BinaryImageDir, "One_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }

                /*
                IMPORTANT: All empty files share the same name pattern. As the kernel supports 
                multiple threads running multiple tasks, the synchronization below should be kept.
                 */
                emptyfile_mutex.WaitOne();
                // mutexHeld records ownership of the mutex so the finally block releases it exactly
                // once; it is cleared right after the explicit release so a later failure in the
                // send does not release a mutex this thread no longer owns.
                mutexHeld = true;

                // A file is created only when absent. One left by an earlier call or another
                // process is reused as is, then checked below.
                if (!File.Exists(EmptyFile))
                {
                    UpdateDebugWindow("The empty section file does not exists, create it");
                    // File.OpenWrite creates the file here because it was just found not to exist.
                    // The using block disposes the stream even if a write throws.
                    using (FileStream fs = File.OpenWrite(EmptyFile))
                    {
                        // One sector's worth of pattern is built once and written repeatedly,
                        // instead of allocating the whole region in memory.
                        byte[] sectorPattern = new byte[sectorSizeInBytes];
                        if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                        {
                            Array.Clear(sectorPattern, 0, (int)sectorSizeInBytes);
                        }
                        else
                        {
                            memset(sectorPattern, 0xFF, (int)sectorSizeInBytes);
                        }

                        // Writes numPartitionSectors copies. With the defaults that is 256 × 512 =
                        // 131072 bytes. A count of 0 gives an empty file, which the size check
                        // below still accepts.
                        for (uint count = 0; count < numPartitionSectors; count++)
                        {
                            fs.Write(sectorPattern, 0, (int)sectorSizeInBytes);
                        }

                        fs.Close();
                    }
                }

                using (FileStream rs = File.OpenRead(EmptyFile))
                {
                    FileInfo info = new FileInfo(EmptyFile);
                    // Both values are widened to long before multiplying, so the expected size
                    // cannot wrap. For example, 4096 × 2097152 is 8589934592, which would wrap to
                    // 0 in 32-bit unsigned arithmetic.
                    if (info.Length != (long)sectorSizeInBytes * numPartitionSectors)
                    {
                        throw new Exception("empty section file size is not correct");
                    }

                    // expectedSector holds the reference sector pattern that every sector read back
                    // from the file must match byte for byte.
                    byte[] expectedSector = new byte[sectorSizeInBytes];
                    // The reference sector is built the same way as the written one, so a file
                    // created under the other pattern, or altered on disk, fails the comparison.
                    if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                    {
                        Array.Clear(expectedSector, 0, (int)sectorSizeInBytes);
                    }
                    else
                    {
                        memset(expectedSector, 0xFF, (int)sectorSizeInBytes);
                    }

                    byte[] readSector = new byte[sectorSizeInBytes];

                    // Reads and compares sector by sector. The first mismatch throws with its
                    // sector index, and the catch returns false without sending anything.
                    for (uint index = 0; index < numPartitionSectors; index++)
                    {
                        rs.Read(readSector, 0, (int)sectorSizeInBytes);
                        // A non-zero memcmp result means some byte in this sector differs from the
                        // expected pattern.
                        if (memcmp(readSector, expectedSector, new UIntPtr(sectorSizeInBytes)) != 0)
                        {
                            throw new Exception("empty section file data is not valid index " + index.ToString());
                        }
                    }
                    rs.Close();
                }

                // The lock is released before the transfer, so other callers can create or verify
                // their own files while this one sends. The file has been checked by then.
                emptyfile_mutex.ReleaseMutex();
                mutexHeld = false;
                // The verified file is sent starting at startSector. An exception here goes to the
                // catch, and the finally clause does not release again because the flag was
                // cleared.
                fhl.FHLoaderSendImage(EmptyFile, startSector);
                return true;
            }
            catch (Exception e)
            {
                // Every failure is logged and reported as false: missing folder, wrong file size,
                // pattern mismatch or send error.
                UpdateDebugWindow(e.Message);
                return false;
            }
            finally { if (mutexHeld) emptyfile_mutex.ReleaseMutex(); }
        }
    }
}
