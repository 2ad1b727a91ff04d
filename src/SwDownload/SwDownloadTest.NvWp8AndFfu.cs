/*
 * Reads and writes NV items, runs EFS syncs, moves files between host and target, and prepares
 * flash images for a connected phone. Each method reports pass or fail as a bool and logs its
 * progress. NV_WriteItem and NV_ReadItem take their inputs from the attributed properties and
 * convert between text and byte order around the phone calls. The two WP8 transfer methods add a
 * global SN or PANEL value to the host file name, then call the FTM_AP wrappers. FFU breakdown and
 * rawprogram editing work inside the folder held in the BINARY_IMAGE_FOLDER_PATH global, each
 * under a named mutex, and ValidateImageTimeStamps records and compares file write times so the
 * FFU is broken down again only when the recorded times no longer match.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using QC.QTMDotNetKernelInterface;
using QC.QMSLPhone;
using System.Linq;
using System.Threading;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        #region Declarations

        /// <summary>
        /// Hex text or characters to write, depending on NV_Type. In hex mode NV_WriteItem strips
        /// everything up to the first 'x' from the backing field itself, so after a write with
        /// "0x1A" this property returns "1A".
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input,
                TestList = "NV_WriteItem", 
                Description = "NV Value to Write in Hex", DefaultValue = "", 
               NumberOfElements = 1)]
        public string NV_InputValue
        {
            get { return nvInputValue; }
            set { nvInputValue = value; }
        }

        /// <summary>
        /// Only the exact text "Char" selects character handling in NV_WriteItem and NV_ReadItem;
        /// every other value, including "Hex", takes the hex path.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input, 
                TestList = "NV_WriteItem, NV_ReadItem", 
                DisplayHint = DisplayHints.NONE, 
                Description = "NV Item Type ", Constraints = "Hex;Char;")]
        public string NV_Type
        {
            get { return nvType; }
            set { nvType = value; }
        }

        /// <summary>
        /// Filled by NV_ReadItem: in hex mode it always starts with "0x", and in Char mode it holds
        /// the buffer text with leading and trailing NUL characters trimmed.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Output, 
                TestList = "NV_ReadItem", 
                Description = "NV Value Read in Hex", DefaultValue = "", 
                NumberOfElements = 1)]
        public string NV_OutputValue
        {
            get { return nvOutputValue; }
            set { nvOutputValue = value; }
        }
        /// <summary>
        /// Used only by the hex path of NV_ReadItem, as the count of leading buffer bytes reversed
        /// into the output. With zero the copy loop does nothing; a count above the read buffer's
        /// size makes the copy throw, and the read then returns false.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input,
               TestList = "NV_ReadItem",
               Description = "Number of NV bytes to read", DefaultValue = "", 
               NumberOfElements = 1)]
        public int NV_NumBytes
        {
            get { return nvNumBytes; }
            set { nvNumBytes = value; }
        }
        /// <summary>
        /// Read by NV_WriteItem after NVWrite returns; when true, a sync that throws makes the
        /// write report false even though NVWrite already completed, because both calls share one
        /// try block.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input, 
                TestList = "NV_WriteItem",
               Description = "Perform EFS Sync after write?", DefaultValue = "False",
               NumberOfElements = 1)]
        public bool EFS_Sync
        {
            get { return nvEfsSync; }
            set { nvEfsSync = value; }
        }
        /// <summary>
        /// Passed unchanged to phone.EFS_SyncWithWait by both NV_WriteItem and NV_EFSSync.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input, 
            TestList = "NV_WriteItem, NV_EFSSync",
               Description = "EFS Sync Timeout", DefaultValue = "10", 
               NumberOfElements = 1)]
        public int EFS_SyncTimeout
        {
            get { return efsSyncTimeout; }
            set { efsSyncTimeout = value; }
        }

        /// <summary>
        /// Backing value for the attributed parameter; the rawprogram methods below take their own
        /// rawprogramfile argument, which hides this field inside them.
        /// </summary>
        [QTMParameter(IOType = QC.QTMDotNetKernelInterface.ParameterIOType.Input, 
            TestList = "QPHONEMS_BreakDownFFUToRawProgram, GetImageFiles",
            Description = "Raw Program file name for Windows Phone ", DefaultValue = "rawprogram0.xml",
            NumberOfElements = 1)]
        public string RawProgramFile
        {
            get { return rawprogramfile; }
            set { rawprogramfile = value; }
        }


        /// <summary>
        /// Members take implicit values from 0 in declaration order, so inserting or reordering
        /// entries changes the number of every member after that point.
        /// </summary>
        public enum ArmPrgID
        {
            apStandard,
            apMSM6000,
            apMSM6050,
            apMSM6200_1,
            apMSM6100,
            apMSM6100NAND,
            apMSM6250,
            apMSM6250NAND,
            apMSM6500,
            apMSM6500NAND,
            apMSM6100NORFFA,
            apMSM6550,
            apMSM6550NAND,
            apMSM6550PB,
            apEM6700,
            apMSM6275NOR,
            apMSM6275NAND,
            apMSM6800NOR,
            apMSM6800NAND,
            apMSM6250Sec,
            apMSM7500NAND,
            apMSMSC1x,
            apMSM6280NAND,
            apMSM7200NAND,
            apMSM7500NOR,
            apMSM6260NAND,
            apMSM6245NAND,
            apMSM6255aNAND,
            apMSM6800NAND65nm,
            apMSMSC2x,
            apMSM7200a,
            apMSM7600,
            apMSMSC2xNOR,
            apMSMSC2xNAND,
            apMSM6260NOR,
            apMSM7500a,
            apMDM1000,
            apMSM6235NOR,
            apMSM6235NAND,
            apMSM7225NAND,
            apMSM6246NAND,
            apMSM6245NOR,
            apMSM6246NOR,
            apMSM6255aNOR,
            apMSM6800bNOR,
            apMSM7200NOR,
            apMSM7200aNOR,
            apMSM7225NOR,
            apMSM7500aNOR,
            apMSM7600NOR,
            apMSM7800NAND,
            apMSMQSC6270x40NAND,
            apQsd8250NANDV1,
            apQsd8650NANDV1,
            apQsc1100NOR,
            apQsc1110NOR,
            apQsd8250NANDV2,
            apQsd8650NANDV2,
            apQst1105NAND,
            apMSM7625NAND,
            apQsc7630NAND,
            apMDM8200NAND,
            apQst1105NOR,
            apQsc6295NAND,
            apMsm1500NAND,
            apMsm1500NOR,
            apMsm1600NAND,
            apMsm1600NOR,
            apMsm1700NAND,
            apMsm1700NOR,
            apMsm7525NAND,
            apMsm7627NAND,
            apQsc6695NAND,
            apQsc6195NAND,
            apQsc7230NAND,
            apQsc7830NAND,
            apQsc6695NAND_2,
            apMdm9kNAND,
            apMdm6600NAND,
            apMsm7x30NAND,
            apMsm7x30eMMC,
            apMarkerForDialog,
        }

        /// <summary>
        /// The underlying type is fixed to int and both members carry explicit values, so their
        /// numbers don't depend on declaration order.
        /// </summary>
        public enum EMPTY_PATTEN : int
        {
            EMPTY_PATTEN_ALL_0 = 0x0, /* All the blocks filled with 0's */
            EMPTY_PATTEN_ALL_1 = 0x1  /* All the blocks filled with 1's */
        }


        #endregion

        #region NV Memory Manipulation

        /// <summary>
        /// Write NV item.
        /// </summary>
        /// <returns>True if pass else false</returns>
        public bool NV_WriteItem()
        {
            #region Writing an NV Item
            // Starts as pass; once the phone is connected, only the catch below turns it to fail.
            bool returnValue = true;
            // Sized from the raw input length, before any "0x" prefix is removed, and NVWrite
            // receives this array's full length; in hex mode entries past those set by the pair
            // loop stay zero.
            byte[] nvBytearray = new byte[nvInputValue.Length];
            byte[] inputArray = new byte[nvInputValue.Length];

            //Check if the phone is connected
            if (!phone.IsPhoneConnected())
            {
                DebugMessage.Write("Error", "Phone not connected", TraceLevel.Verbose);
                return false;
            }

            try
            {
                // Char mode stores each character's code as one byte, so "AB" becomes {0x41,
                // 0x42}; Convert.ToByte throws for characters above 255, and the catch turns that
                // into a failed write.
                if (nvType == "Char")
                {
                    char[] nvChar = nvInputValue.ToCharArray();

                    for (int i = 0; i < nvChar.Length; ++i)
                    {
                        nvBytearray[i] = Convert.ToByte(nvChar[i]);
                    }
                }
                else
                {
                    // did the user tag "x" after zero?
                    bool indicated_x = nvInputValue.Contains("x");
                    // Everything up to and including the first 'x' is dropped, so "0x1A2B" becomes
                    // "1A2B"; the shortened text replaces the property's stored value.
                    if (indicated_x)
                    {
                        int index_of_x = nvInputValue.IndexOf('x');
                        nvInputValue = nvInputValue.Substring(index_of_x + 1);
                    }

                    // The stripped text and its length go to util.ConvertStringToByteArray, and
                    // the loop below combines the entries it returns two at a time.
                    inputArray = util.ConvertStringToByteArray(nvInputValue, nvInputValue.Length);

                    //Swap bytes because NVWrite expects little endian
                    if (inputArray.Length > 1)
                    {
                        int j = 0;
                        // Each pair (i, i+1) becomes one byte with the second entry in the high
                        // four bits: entries {0x1, 0xA} give (0xA << 4) + 0x1 = 0xA1. With an odd
                        // count the last entry is never used, because i stops before the final
                        // index.
                        for (int i = 0; i < inputArray.Length - 1; i += 2)
                        {
                            nvBytearray[j] = (byte)(inputArray[i + 1] << 4);
                            nvBytearray[j] += inputArray[i];
                            j++;
                        }
                    }
                    else
                    {
                        // A result of zero or one entry replaces the preallocated array, so its
                        // own length is what NVWrite receives.
                        nvBytearray = inputArray;
                    }
                }

                //Write the NV Item
                phone.NVWrite((QC.QMSLPhone.nv_items_enum_type) nvID, nvBytearray, (short)nvBytearray.Length);

                //if write was requested to do an EFS Sync after that, perform EFS Sync
                if (EFS_Sync)
                {
                    // Runs only after NVWrite returned without throwing.
                    phone.EFS_SyncWithWait(efsSyncTimeout);
                }
            }
            catch (Exception exp)
            {
                // Any exception from conversion, write or sync ends here; it is logged and the
                // method reports failure instead of rethrowing.
                DebugMessage.Write("Error", "Exception Writing NV_ID " + NV_ID.ToString(), TraceLevel.Verbose);
                returnValue = false;
            }
            
            return returnValue;
            #endregion
        }


        /// <summary>
        /// Read NV Item
        /// </summary>
        /// <returns>True if pass else false</returns>
        public bool NV_ReadItem()
        {
            #region Reading an NV Item
            bool returnValue = true;
            // The buffer and the read request both use MAX_IMAGE_DIGEST_ENTRY bytes, so the whole
            // read lands in nvBuffer whatever NV_NumBytes holds.
            Byte[] nvBuffer = new Byte[MAX_IMAGE_DIGEST_ENTRY];

            //Check if phone is connected
            if (!phone.IsPhoneConnected())
            {
                DebugMessage.Write("Error", "Phone not connected", TraceLevel.Verbose);
                return false;
            }

            try
            {
                // NV_OutputValue is cleared only after the read returns, so a read that throws
                // leaves the previous output in place.
                phone.NVRead((QC.QMSLPhone.nv_items_enum_type)NV_ID, nvBuffer, (short)MAX_IMAGE_DIGEST_ENTRY);
                NV_OutputValue = "";

                if (nvType == "Char")
                {
                    // Every byte of the buffer becomes a character, including zeros past the
                    // item's data; the Trim then removes NUL characters from both ends only, so
                    // zeros between characters remain.
                    for (int i = 0; i <= nvBuffer.Length - 1; i++)
                    {
                        NV_OutputValue += Convert.ToString(Convert.ToChar(nvBuffer[i]));
                    }
                    NV_OutputValue = NV_OutputValue.Trim(new Char[] { '\0' });
                }
                else
                {
                    {
                        String hexstr = "";
                        //Extracts the bytes from the given index
                        //Swap bytes because received data is in little endian
                        byte[] tempBuf = new byte[MAX_IMAGE_DIGEST_ENTRY];
                        // Copies the first nvNumBytes bytes in reverse, turning the little-endian
                        // read into most-significant-first: with nvNumBytes = 2 and nvBuffer
                        // starting {0x34, 0x12}, tempBuf starts {0x12, 0x34}.
                        int indexJ = nvNumBytes - 1;
                        int tempBufIndex = 0;
                        while (indexJ >= 0)
                        {
                            tempBuf[tempBufIndex] = nvBuffer[indexJ];
                            indexJ--;
                            tempBufIndex++;
                        }
                        
                        //Converts the bytes into a string in hexadecimal
                        util.ConvertByteArrayToHexString(tempBuf, nvNumBytes, out hexstr);
                        // The prefix is added whatever hexstr holds, so the hex path never leaves
                        // NV_OutputValue empty.
                        NV_OutputValue = "0x";
                        NV_OutputValue += hexstr;
                    }
                }

                // An empty result is logged and fails the read.
                if (String.IsNullOrEmpty(NV_OutputValue))
                {
                    // Because of the hex prefix, this can only happen in Char mode, when the
                    // trimmed text is empty because every byte read was NUL.
                    DebugMessage.Write("Error", "Error Reading NV_ID " + NV_ID.ToString(), TraceLevel.Verbose);
                    returnValue = false;
                }
                else
                {
                    returnValue = true;
                }
            }
            catch (Exception exp)
            {
                DebugMessage.Write("Error", "Exception Reading NV_ID " + NV_ID.ToString(), TraceLevel.Verbose);
                returnValue = false;
            }

            return returnValue;

            #endregion
        }

        /// <summary>
        /// EFS Sync
        /// </summary>
        /// <returns>True if pass else false</returns>
        public bool NV_EFSSync()
        {
            #region EFS Sync
            // Same connection check and failure handling as the NV methods, with only the sync
            // inside the try.
            bool returnValue = true;

            //Check if phone is connected
            if (!phone.IsPhoneConnected())
            {
                DebugMessage.Write("Error", "Phone not connected", TraceLevel.Verbose);
                return false;
            }

            try
            {
                phone.EFS_SyncWithWait(efsSyncTimeout);
            }
            catch (Exception exp)
            {
                DebugMessage.Write("Error", "Exception perfroming EFS Sync ", TraceLevel.Verbose);
                returnValue = false;
            }

            return returnValue;
            #endregion
        }

        #endregion

        /// <summary>
        /// Copies a host file to the target through FTM_AP_WRITE_FILE after adding the SN or PANEL
        /// value to the host name. Success needs both a call that didn't throw and a device error
        /// code of zero. A missing host folder, an empty global value or a name without a '.'
        /// throws inside UpdatedHostFileNameBasedOnBackupOption and becomes false here.
        /// </summary>
        public bool WP8_Upload_File_To_Target(string file_target_location, string host_filename, SelectBackupRestoreOption backup_Option)
        {
            UpdateStatus("________________________WP8_Upload_File_To_Target____________________");
            UpdateStatus("Starting to upload file \r\n ");
            try
            {
                UInt16 errorcode = 0;

                bool returnvalue = false;
                // The changed name replaces the argument, so both the logs and the transfer use
                // it.
                host_filename = UpdatedHostFileNameBasedOnBackupOption(backup_Option, host_filename);

                returnvalue = FTM_AP_WRITE_FILE( ref errorcode, file_target_location, host_filename);
                if ((returnvalue) && (errorcode == 0))
                {
                    UpdateStatus("Uploaded the target file" + host_filename + " successfully!"  + "\r\n");
                    return true;
                }
                else
                {
                    UpdateStatus("Failed to read log file " + host_filename + " successfully!" + "\r\n");
                    return false;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Mirror of the upload: the target file is read into the changed host path through
        /// FTM_AP_READ_FILE, with the same success rule, and the same exceptions turned into false.
        /// </summary>
        public bool WP8_Download_File_From_Target( string file_target_location, string host_filename, SelectBackupRestoreOption backup_Option)
        {
            UpdateStatus("________________________WP8_Download_File_From_Target____________________");
            UpdateStatus("Starting the Download_Provisioning_Log test" + " \r\n ");
            try
            {
                UInt16 errorcode = 0;

                bool returnvalue = false;
                host_filename = UpdatedHostFileNameBasedOnBackupOption(backup_Option, host_filename);

                returnvalue = FTM_AP_READ_FILE(ref errorcode, file_target_location, host_filename);
                if (returnvalue && (errorcode == 0))
                {
                    UpdateStatus("Read the file" + host_filename + " successfully!" + "\r\n");
                    return true;
                }
                else
                {
                    UpdateStatus("Failed to read the file " + host_filename + " successfully!" + "\r\n");
                    return false;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus(ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Returns true whenever phone.FTM_AP_WriteFile returns without throwing; the device
        /// outcome comes back only through the ref error code, which is zeroed first so a value
        /// left unset reads as 0. sRemoteFile is the target path and sLocalFile the host path.
        /// </summary>
        private bool FTM_AP_WRITE_FILE(ref UInt16 FTM_AP_ERROR_CODE, string sRemoteFile, string sLocalFile)
        {
            try
            {
                FTM_AP_ERROR_CODE = 0;
                phone.FTM_AP_WriteFile(ref FTM_AP_ERROR_CODE, sRemoteFile, sLocalFile);
                UpdateStatus("Error Code returned is " + FTM_AP_ERROR_CODE.ToString());
                return true;
            }
            catch ( Exception ex)
            {
                UpdateStatus(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same contract as FTM_AP_WRITE_FILE for phone.FTM_AP_ReadFile: true means no exception,
        /// and the caller must still check the error code for zero.
        /// </summary>
        private bool FTM_AP_READ_FILE(ref UInt16 FTM_AP_ERROR_CODE, string sRemoteFile, string sLocalFile)
        {
            try
            {
                FTM_AP_ERROR_CODE = 0;
                phone.FTM_AP_ReadFile(ref FTM_AP_ERROR_CODE, sRemoteFile, sLocalFile);
                UpdateStatus("Error Code returned is " + FTM_AP_ERROR_CODE.ToString());
                return true;
            }
            catch (Exception ex)
            {
                UpdateStatus(ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Inserts the SN or PANEL global value just before the first '.' of the file name: with SN
        /// "1234", "C:\logs\backup.qcn" becomes "C:\logs\backup1234.qcn". Every failure throws
        /// instead of returning, and the callers turn that into false.
        /// </summary>
        private string UpdatedHostFileNameBasedOnBackupOption(SelectBackupRestoreOption backup_Option, string hostFileName)
        {
            string updatedHostFileName = "";

            // The host file's folder must exist; a download creates the file there. Only the
            // decorated name is passed on to the transfer.
            if (!Directory.Exists(Path.GetDirectoryName(Path.GetFullPath(hostFileName))))
            {
                // GetFullPath resolves a relative name against the current directory for this
                // check only; the returned path keeps the caller's relative form.
                throw new Exception("Host folder of " + hostFileName + " does not exists");
            }

            // When hostFileName has no folder part, dir is empty and Path.Combine returns the
            // changed name alone.
            string dir = Path.GetDirectoryName(hostFileName);
            string filename = Path.GetFileName(hostFileName);


            if(backup_Option  == SelectBackupRestoreOption.SN) 
            {
                string sn_string = "";
                // An empty SN fails the call. A file name without any '.' makes IndexOf return -1
                // and Insert throw, which also fails it. Only the first '.' counts, so "a.b.c"
                // with "7" gives "a7.b.c".
                GlobalVariable.GetGlobalVariable("SN", out sn_string);
                if (sn_string.Length > 0)
                {
                    filename = filename.Insert(filename.IndexOf('.'), sn_string);
                    updatedHostFileName = Path.Combine(dir, filename);
                }
                else
                {
                    throw new Exception("Failed to find SN");
                }
            }
            else if (backup_Option == SelectBackupRestoreOption.Panel)
            {
                string panel_val_str = "";
                // Same insertion as the SN branch, using the PANEL global.
                GlobalVariable.GetGlobalVariable("PANEL", out panel_val_str);
                if (panel_val_str.Length > 0)
                {
                    filename = filename.Insert(filename.IndexOf('.'), panel_val_str);
                    updatedHostFileName = Path.Combine(dir, filename);
                }
                else
                {
                    throw new Exception("Failed to get the Panel Number");
                }
            }
            else
            {
                // Any option other than SN or Panel is rejected, so a transfer never runs under
                // the unchanged name.
                throw new Exception("Something went terribly wrong!  Should not be here!");
            }
            return updatedHostFileName;
        }


        /// <summary>
        /// Routes the status lines of the WP8 transfer methods and their FTM wrappers to
        /// DebugMessage under the "Debug" category.
        /// </summary>
        public void UpdateStatus(string content)
        {
            DebugMessage.Write("Debug", content);
        }

        #region Windows Phone API needed for  Windows Phone 8 , Windows Phone Blue and Windows phone Gold
        /// <summary>
        /// Named, so it is shared with every process in the same session that opens this name; it
        /// serializes the breakdown and the check, delete and rewrite of the timestamp file. It is
        /// created unowned, and only QPHONEMS_BreakDownFFUToRawProgram takes it.
        /// </summary>
        private static Mutex timestampfilemutex = new Mutex(false, "TIMESTAMP_FILE_MUTEX");
        /// <summary>
        /// Splits the FFU named by ffUFileName into raw program files in the image folder, but only
        /// when needed. With no ImageTimestamp.dat it always splits; otherwise it splits again only
        /// if ValidateImageTimeStamps reports a change. It returns what the last validation
        /// returned, and false if the folder or FFU is missing or any step throws.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_BreakDownFFUToRawProgram(string ffUFileName)
        {
            // Set only after WaitOne returns, so the finally block releases the mutex only when
            // this call owns it; the early returns before the wait skip the release.
            bool mutexTaken = false;
            UpdateDebugWindow("------------------------QPHONEMS_BreakDownFFUToRawProgram------------------------\r\n");

            try
            {
                string imageFolderPath, imageFullPath;
                const string TIMESTAMP_FILEPATH = "ImageTimestamp.dat";
                string comportAtStart;
                bool bTimeStampsValid = false;

                GlobalVariable.GetGlobalVariable("COMPORT_AT_START", out comportAtStart);

                // make sure image directory exists
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out imageFolderPath);
                if (!Directory.Exists(imageFolderPath))
                {
                    UpdateDebugWindow("Build directory does not exists !" + imageFolderPath);
                    return false;
                }

                string ImageTimeStampFullPath = Path.Combine(imageFolderPath, TIMESTAMP_FILEPATH);


                imageFullPath = Path.Combine(imageFolderPath, ffUFileName);
                if (!File.Exists(imageFullPath))
                {
                    UpdateDebugWindow(string.Format("File {0} does not exist!", imageFullPath));
                    return false;
                }

                UpdateDebugWindow("\r\nFFUFileName is = " + imageFullPath);

                
                // Taken after the input checks, so a missing folder or file fails without waiting
                // on other processes.
                timestampfilemutex.WaitOne();
                mutexTaken = true;


                // if the path does not exist or the time stamps listed do not match...
                if (!File.Exists(ImageTimeStampFullPath))
                {
                    UpdateDebugWindow("Attempting to break down FFU file first time, please wait..\n");
                                        
                    // The first breakdown writes the split files, and the validate call after it
                    // creates ImageTimestamp.dat from the .bin, .xml and .ffu files now in the
                    // folder. When the file is missing, that validate call returns true without
                    // comparing anything.
                    phone.QPHONEMS_FFUToRawProgram(imageFullPath, imageFolderPath);
                    bTimeStampsValid = ValidateImageTimeStamps(imageFolderPath);

                }
                else
                {
                    // Compares against the recorded times; a change to any recorded .bin, .xml or
                    // .ffu file, or a recorded file that is gone, gives false.
                    bTimeStampsValid = ValidateImageTimeStamps(imageFolderPath);
                    if (!bTimeStampsValid) //if the time stamps of the FFU, patch.xml and rawprogram0.xml have changed
                    {
                        //delete the timestamp file
                        if (File.Exists(ImageTimeStampFullPath))
                        {
                            // Deleting the record first makes the validate call after the
                            // breakdown write a fresh record from the new files and return true,
                            // instead of comparing against the old times.
                            File.Delete(ImageTimeStampFullPath);
                        }

                        UpdateDebugWindow("Breaking down the FFU file\n");
                        phone.QPHONEMS_FFUToRawProgram(imageFullPath, imageFolderPath);
                        bTimeStampsValid = ValidateImageTimeStamps(imageFolderPath);
                        
                    }
                    // This branch returns here, so the success line below is logged only for the
                    // first breakdown.
                    return bTimeStampsValid;

                }

                UpdateDebugWindow("\r\n FFUFile successfully broken down\n");

                return bTimeStampsValid;

            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
            finally
            {
                if (mutexTaken)
                {
                    UpdateDebugWindow("Releasing the timestamp mutex\n");
                    timestampfilemutex.ReleaseMutex();
                }
            }
        }
               
        /// <summary>
        /// Programs the device through the phone's Firehose upload from a rawprogram file without
        /// applying patches, and reports image size in MB and throughput through the out
        /// parameters. A bare file name is resolved against the image folder and must exist there;
        /// a name with any folder part is passed on as given, without that existence check.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcImage_FireHose_NoPatch(string rawprogramfile, out float imageSizeInMB, out float throughput, bool read_rawprogram_toptobottom )
        {
            // Both outputs are zeroed first so they are assigned on every return path, including
            // the failures; the phone call then overwrites them through ref.
            imageSizeInMB = 0;
            throughput = 0;
            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcImage_FireHose_ForWindows------------------------\r\n");
            try
            {
                string imageFolderPath;

                //Check if build folder exists
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out imageFolderPath);
                if (!Directory.Exists(imageFolderPath))
                {
                    UpdateDebugWindow("Build directory does not exists !" + imageFolderPath);
                    return false;
                }

                string rawProgramDir = Path.GetDirectoryName(rawprogramfile);
                // GetDirectoryName gives an empty string for a bare name such as
                // "rawprogram0.xml", which is the only case that gets joined to the image folder.
                if (rawProgramDir.Length == 0)
                {
                    rawprogramfile = Path.Combine(imageFolderPath, rawprogramfile);
                    if (!File.Exists(rawprogramfile))
                    {
                        UpdateDebugWindow(string.Format("File {0} does not exist!", rawprogramfile));
                        return false;
                    }
                }

                // A failure in the phone call surfaces as an exception and is logged by the catch;
                // reaching the next lines means the upload returned normally.
                phone.QPHONEMS_UploadEmmcImage_FireHose_NoPatch(rawprogramfile, ref imageSizeInMB, ref throughput, read_rawprogram_toptobottom);
                UpdateDebugWindow("\r\n imageSizeInMB = " + imageSizeInMB);
                UpdateDebugWindow("\r\n throughput = " + throughput);
                UpdateDebugWindow("\r\nFiles programmed successfully into the device in Firehose");
                return true;
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
        }


        /// <summary>
        /// Asks the phone to switch to Emergency Download Mode; true means only that the call
        /// returned without throwing.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SwitchToEDL()
        {
            UpdateDebugWindow("------------------------QPHONEMS_SwitchToEDL------------------------\r\n");

            try
            {
                phone.QPHONEMS_SwitchToEDL();
                UpdateDebugWindow("The device is now in Emergency Download Mode");
              
                return true;
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);


                return false;
            }
        }










        /// <summary>
        /// Named mutex shared by the three Append methods, and by other processes in the session
        /// that use the same name, so only one of them rewrites a rawprogram file at a time.
        /// </summary>
        private static Mutex rawprogram_mutex = new Mutex(false, "RAWPROGRAM_FILE_MUTEX");

        /// <summary>
        /// Adds one DPP program entry to a rawprogram XML file in the image folder, unless that
        /// exact entry text is already present. The geometry is fixed: 16384 sectors of 512 bytes
        /// is 8388608 bytes, written as 8192.0 KB, and start sector 4096 times 512 is 2097152,
        /// written as 0x200000. Only the file name varies, and both files must exist in the image
        /// folder.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool Append_DPP_Entry_To_RawProgramFile(string rawprogramfile, string dpp_filename)
        {
            try
            {
                string rawprogram_entry = "<program SECTOR_SIZE_IN_BYTES=\"512\" file_sector_offset=\"0\" filename=\"" + dpp_filename + "\" label=\"DPP\" num_partition_sectors=\"16384\" physical_partition_number=\"0\" size_in_KB=\"8192.0\" sparse=\"false\" start_byte_hex=\"0x200000\" start_sector=\"4096\"/>";
                string rawprogram_footer = "\n</data>";
                string imageFolderPath;
                string rawprogram_full_path;
                string dpp_full_path;

                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out imageFolderPath);
                if (!Directory.Exists(imageFolderPath))
                {
                    UpdateDebugWindow("The image directory does not exist \n");
                    return false;
                }

                rawprogram_full_path = Path.Combine(imageFolderPath, rawprogramfile);
                if (!File.Exists(rawprogram_full_path))
                {
                    UpdateDebugWindow("The rawprogram file does not exists \n");
                    return false;
                }

                dpp_full_path = Path.Combine(imageFolderPath, dpp_filename);
                if (!File.Exists(dpp_full_path))
                {
                    UpdateDebugWindow("The DPP file does not exists: " + dpp_full_path + "\n");
                    return false;
                }

                try
                {
                    rawprogram_mutex.WaitOne();

                    // ReadLines reads lazily; Any stops at the first match and releases the file
                    // before it is read in full below.
                    var content = File.ReadLines(rawprogram_full_path);
                   

                    // The match is a substring test on the whole entry, so an entry that differs
                    // in any attribute, spacing or order counts as absent and is appended.
                    if (content.Any(line => line.Contains(rawprogram_entry)))
                    {
                        UpdateDebugWindow("The rawprogram file already contains the DPP programming entry!\n");
                    }
                    else
                    {
                        // delete the rawprogram footer
                        var list = File.ReadAllLines(rawprogram_full_path).ToList();
                        // Rewrites the file without its last line, which must be the closing
                        // </data> tag; the new entry and a fresh footer are appended next. An
                        // empty file gives GetRange a count of -1, which throws and is reported as
                        // false by the catch below.
                        File.WriteAllLines(rawprogram_full_path, list.GetRange(0, list.Count - 1));

                        //Append the program entry to raw program
                        File.AppendAllText(rawprogram_full_path, rawprogram_entry);
                        // WriteAllLines ended every kept line with a newline, so the entry starts
                        // on its own line; the footer puts </data> on the next line with no
                        // trailing newline, which keeps it as the last line for the next append.
                        File.AppendAllText(rawprogram_full_path, rawprogram_footer);
                        UpdateDebugWindow("Appended the rawprogram file with the DPP programming entry\n");
                    }

                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    // Released here on success and in the catch below, not in a finally block, so
                    // each path out of this try releases the mutex itself.
                    rawprogram_mutex.ReleaseMutex();

                    return true;
                }
                catch (Exception exp)
                {
                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    rawprogram_mutex.ReleaseMutex();

                    UpdateDebugWindow(exp.Message);
                    
                    return false;
                }
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Same steps as Append_DPP_Entry_To_RawProgramFile, for a MODEM_FSG entry pointing at the
        /// QCN file: 3072 sectors of 512 bytes is 1572864 bytes, written as 1536.0 KB, and start
        /// sector 20480 times 512 is 10485760, written as 0xa00000.
        /// </summary>
        public bool Append_QCN_Entry_To_RawProgram(string rawprogramfile, string qcn_filename)
        {
            try
            {
                string rawprogram_entry = "<program SECTOR_SIZE_IN_BYTES=\"512\" file_sector_offset=\"0\" filename=\"" + qcn_filename + "\" label=\"MODEM_FSG\" num_partition_sectors=\"3072\" partofsingleimage=\"false\" physical_partition_number=\"0\" readbackverify=\"false\" size_in_KB=\"1536.0\" sparse=\"false\" start_byte_hex=\"0xa00000\" start_sector=\"20480\"/>";
                string rawprogram_footer = "\n</data>";
                string imageFolderPath;
                string rawprogram_full_path;
                string qcn_full_path;

                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out imageFolderPath);
                if (!Directory.Exists(imageFolderPath))
                {
                    UpdateDebugWindow("The image directory does not exist \n");
                    return false;
                }

                rawprogram_full_path = Path.Combine(imageFolderPath, rawprogramfile);
                if (!File.Exists(rawprogram_full_path))
                {
                    UpdateDebugWindow("The rawprogram file does not exists \n");
                    return false;
                }

                qcn_full_path = Path.Combine(imageFolderPath, qcn_filename);
                if (!File.Exists(qcn_full_path))
                {
                    UpdateDebugWindow("The QCN file does not exists: " + qcn_full_path + "\n");
                    return false;
                }

                try
                {
                    rawprogram_mutex.WaitOne();

                    var content = File.ReadLines(rawprogram_full_path);

                    if (content.Any(line => line.Contains(rawprogram_entry)))
                    {
                        UpdateDebugWindow("The rawprogram file already contains the QCN programming entry!\n");
                    }
                    else
                    {
                        // delete the rawprogram footer
                        var list = File.ReadAllLines(rawprogram_full_path).ToList();
                        File.WriteAllLines(rawprogram_full_path, list.GetRange(0, list.Count - 1));

                        //Append the program entry to raw program
                        File.AppendAllText(rawprogram_full_path, rawprogram_entry);
                        File.AppendAllText(rawprogram_full_path, rawprogram_footer);
                        UpdateDebugWindow("Appended the rawprogram file with the QCN programming entry\n");
                    }

                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    rawprogram_mutex.ReleaseMutex();

                    return true;
                }
                catch (Exception exp)
                {
                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    rawprogram_mutex.ReleaseMutex();

                    UpdateDebugWindow(exp.Message);

                    return false;
                }
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a program entry from the arguments instead of fixed values, then adds it with the
        /// same mutex, duplicate check and footer removal as the other Append methods. The named
        /// file must exist in the image folder. Unlike the fixed entries it has no start_byte_hex
        /// attribute, and startSector is inserted exactly as the given text.
        /// </summary>
        public bool Append_New_Entry_To_RawProgram(string rawprogramfile, UInt32 physicalPartitionNumber, string startSector, UInt32 numPartitionSectors, UInt32 sectorSizeInBytes, UInt32 offset, string sectorName, string fileName)
        {
            try
            {
                string rawprogram_entry = @"<program SECTOR_SIZE_IN_BYTES=""";
                rawprogram_entry += sectorSizeInBytes.ToString();
                rawprogram_entry += @""" file_sector_offset=""";
                rawprogram_entry += offset.ToString();
                rawprogram_entry += @""" filename=""";
                rawprogram_entry += fileName;
                rawprogram_entry += @""" label=""";
                rawprogram_entry += sectorName;
                rawprogram_entry += @""" num_partition_sectors=""";
                rawprogram_entry += numPartitionSectors.ToString();
                rawprogram_entry += @""" partofsingleimage=""false";
                rawprogram_entry += @""" physical_partition_number=""";
                rawprogram_entry += physicalPartitionNumber.ToString();
                rawprogram_entry += @""" readbackverify=""false";
                rawprogram_entry += @""" size_in_KB=""";
                // The product is taken in 64 bits so large sector counts don't wrap in UInt32
                // before the division. For example, 3072 sectors of 512 bytes gives 1572864 / 1024
                // = 1536, which formats as "1536", not "1536.0", so it never matches an entry
                // written by Append_QCN_Entry_To_RawProgram.
                rawprogram_entry += ((float)((UInt64)numPartitionSectors * sectorSizeInBytes) / 1024d).ToString();
                rawprogram_entry += @""" sparse=""false";
                rawprogram_entry += @""" start_sector=""";
                rawprogram_entry += startSector;
                rawprogram_entry += @"""/>";

                string rawprogram_footer = "\n</data>";
                string imageFolderPath;
                string rawprogram_full_path;
                string file_full_path;

                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out imageFolderPath);
                if (!Directory.Exists(imageFolderPath))
                {
                    UpdateDebugWindow("The image directory does not exist \n");
                    return false;
                }

                rawprogram_full_path = Path.Combine(imageFolderPath, rawprogramfile);
                if (!File.Exists(rawprogram_full_path))
                {
                    UpdateDebugWindow("The rawprogram file does not exists \n");
                    return false;
                }

                file_full_path = Path.Combine(imageFolderPath, fileName);
                if (!File.Exists(file_full_path))
                {
                    UpdateDebugWindow("The file does not exists: " + file_full_path + "\n");
                    return false;
                }

                try
                {
                    rawprogram_mutex.WaitOne();

                    var content = File.ReadLines(rawprogram_full_path);

                    // The duplicate test uses this generated text, so it recognizes only entries
                    // built with the same argument values and formatting.
                    if (content.Any(line => line.Contains(rawprogram_entry)))
                    {
                        UpdateDebugWindow("The rawprogram file already contains the QCN programming entry!\n");
                    }
                    else
                    {
                        // delete the rawprogram footer
                        var list = File.ReadAllLines(rawprogram_full_path).ToList();
                        File.WriteAllLines(rawprogram_full_path, list.GetRange(0, list.Count - 1));

                        //Append the program entry to raw program
                        File.AppendAllText(rawprogram_full_path, rawprogram_entry);
                        File.AppendAllText(rawprogram_full_path, rawprogram_footer);
                        UpdateDebugWindow("Appended the rawprogram file with the QCN programming entry\n");
                    }

                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    rawprogram_mutex.ReleaseMutex();

                    return true;
                }
                catch (Exception exp)
                {
                    UpdateDebugWindow("Releasing the rawprogram mutex\n");
                    rawprogram_mutex.ReleaseMutex();

                    UpdateDebugWindow(exp.Message);

                    return false;
                }
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
        }








        /// <summary>
        /// Lists the .bin, .xml and .ffu files directly in folder with their last write times.
        /// Without ImageTimestamp.dat it writes one name=time line per file and returns true. When
        /// the record exists, every recorded line must name a file still present whose time text is
        /// unchanged; only recorded names are checked, so a file added after the record doesn't
        /// cause false. Exceptions are logged and return false.
        /// </summary>
        public bool ValidateImageTimeStamps(string folder)
        {
            try
            {
                // fullpath is later reused to hold each line read from the record.
                string fullpath = "ImageTimestamp.dat";
                fullpath = Path.Combine(folder, fullpath);

                Hashtable Filedictionary = new Hashtable(); //hashtable for the FFU, currently loaded rawprogram0.xml and patch.xml
                DirectoryInfo d = new DirectoryInfo(folder); //grabs the contain of the directory

                // loads all the files into hashtable
                var Files = d.GetFiles("*.bin").Union(d.GetFiles("*.xml")).Union(d.GetFiles("*.ffu")).ToArray();
                // Files is built once with ToArray, so the table and a newly written record come
                // from the same listing.
                foreach (FileInfo file in Files)
                {
                    // Times are kept as DateTime.ToString() text, the same current-culture
                    // formatting that string.Format uses when writing the record, so an unchanged
                    // file gives equal strings.
                    Filedictionary[file.Name] = file.LastWriteTime.ToString();
                }

                if (!File.Exists(fullpath)) //creates ImageTimestamp.dat for further comparison in the future
                {
                    const bool append = false;
                    // append is false, so the writer would overwrite an existing file, but this
                    // branch runs only when the record is absent.
                    using (StreamWriter outfile = new StreamWriter(fullpath, append))
                    {
                        foreach (FileInfo file in Files)
                        {
                            string line = string.Format("{0}={1}" ,file.Name, file.LastWriteTime);
                            outfile.WriteLine(line);
                        }
                    }
                    return true;
                }
                else
                {
                    if (Files == null)
                    {
                        UpdateDebugWindow("The image directory does not contained any image files\n");
                        return false;
                    }
                    using (System.IO.StreamReader timestampfile = new System.IO.StreamReader(fullpath))
                    {
                        //goes through the list looking for any change in the time stamps
                        while ((fullpath = timestampfile.ReadLine()) != null)
                        {
                            // Each line is split at '=' into name and time text; the first line
                            // that names an absent file or carries a different time ends the check
                            // with false.
                            string[] words = fullpath.Split('=');

                            if (Filedictionary.ContainsKey(words[0]))
                            {
                                if (words[1].Equals(Filedictionary[words[0]]))
                                {
                                    UpdateDebugWindow("Timestamp of " + words[0] + " has not changed\n");
                                }
                                else
                                {
                                    UpdateDebugWindow(words[0] + " Has been modified\n");
                                    return false;
                                }
                            }
                            else
                            {
                                UpdateDebugWindow("The image file" + words[0] + " has not been previously logged\n");
                                return false;
                            }
                        }
                        // Reached only when every recorded line matched, which includes a record
                        // file with no lines.
                        UpdateDebugWindow("The FFU has already been broken down for the FFU file\n");
                        return true;
                    }
                }
            }
            catch (Exception exp)
            {
                UpdateDebugWindow(exp.Message);
                return false;
            }
            
        }

        #endregion

    }
}
