/*
 * Wraps operations on the shared phone object with logging through UpdateDebugWindow and reports
 * success as a bool, for use as test steps. Most steps reset SwDownloadErrCode first, set a
 * specific code on known failures and call Verify_Error_Type. Some also clear the callback log
 * before the library call and copy it out with RecordCallBacks. The QCN steps build a tagged file
 * name from the port number and the DUT_INDEX and SN global variables, then load NV items into the
 * phone or back them up from it. The two fastboot steps run one external command per recognised
 * image file, check each response against fastbootFlashRegular and add up size and time from
 * FastBootThroughput into a total throughput.
 */
using System;
using System.Text;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using QC.QMSLPhone;
using Process = System.Diagnostics.Process;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;
using QC.QTMDotNetKernelInterface;
using System.Xml.XPath;
using System.Xml.Serialization;
using System.IO.Ports;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        /// <summary>
        /// Builds the final QCN path, checks that it exists, waits for the phone, loads the QCN
        /// into the library and writes its NV items to the phone with retries. Any exception thrown
        /// inside the try fills resultCode, codeStringVal and callBackLog and returns false. The
        /// finally block turns the QCN callbacks off on every exit, including the early return when
        /// the phone cannot be reached.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadQcnFileToPhone(string qcnFile, bool enableDebugMessages, SelectOption addPortNumToFile, SelectOption addSnToFile, SelectOption addDefaultSnIfSnNotAvailable, SelectOption addPanelNumber, out int resultCode, out string codeStringVal, out string callBackLog)
        {
            int numNvItemsLoaded = 0;
            int resultVal = -1;
            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";
            // The reset means a code left by an earlier step is not reported here. Only the
            // not-found and write-failure branches below set a new one.
            SwDownloadErrCode = 0;
            bool bRetVal = false;

            try
            {
                // Clearing first makes RecordCallBacks in the catch return only the messages from
                // this call.
                ClearCallBackLog();
                UpdateDebugWindow("------------------QPHONEMS_UploadQcnFileToPhone----------------");

                // The tags are applied in a fixed order, port then panel then SN, and each is
                // inserted before the first dot of the file name. A name with no dot makes IndexOf
                // return -1, so Insert throws and the method fails through the catch.
                if (addPortNumToFile == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);
                    // With iPortNumber 3, "nv.qcn" becomes "nv3.qcn". With "nv.v2.qcn" the port
                    // goes before the first dot, giving "nv3.v2.qcn".
                    fileName = fileName.Insert(fileName.IndexOf('.'), iPortNumber.ToString());
                    qcnFile = Path.Combine(dirName, fileName);
                }

                if (addPanelNumber == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);
                    string dutIndex = "";
                    GlobalVariable.GetGlobalVariable("DUT_INDEX", out dutIndex);

                    // An empty DUT_INDEX only logs a message; the name keeps its earlier tags and
                    // processing continues.
                    if (dutIndex.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), dutIndex);
                        qcnFile = Path.Combine(dirName, fileName);
                        UpdateDebugWindow("Added the Panel (DUT_INDEX): " + qcnFile);
                    }
                    else
                        UpdateDebugWindow("Failed to find the the Panel (DUT_INDEX)");
                }

                if (addSnToFile == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(qcnFile);
                    string fileName = Path.GetFileName(qcnFile);
                    string sn = "";
                    GlobalVariable.GetGlobalVariable("SN", out sn);

                    // A non-empty SN is inserted as is. With SN "ABC" and earlier tags "nv3", the
                    // name becomes "nv3ABC.qcn".
                    if (sn.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), sn);
                        qcnFile = Path.Combine(dirName, fileName);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        // The fixed default tag is used only when the SN global variable is empty
                        // and the default option is Yes.
                        fileName = fileName.Insert(fileName.IndexOf('.'), "N00000000");
                        qcnFile = Path.Combine(dirName, fileName);
                    }
                }

                // Existence is checked after all tags are applied, so the fully tagged name must
                // be on disk.
                if (!File.Exists(qcnFile))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_QCN_FILE_NOT_FOUND;
                    throw new Exception("QCN file: " + qcnFile + " Not found!");
                }

                UpdateDebugWindow("Uploading QCN file to the phone: " + qcnFile);

                // This return skips the catch, so resultCode stays 0 and codeStringVal and
                // callBackLog stay empty. SwDownloadErrCode is not set here.
                if (!VerifyPhoneConnect(20, 1000))
                    return false;

                // Callbacks are turned on only when asked for. The finally block turns them off
                // either way.
                if (enableDebugMessages)
                    phone.EnableQcnNvItemCallBacks();

                // resultVal starts at -1 and is passed by reference to both library calls; its
                // latest value becomes resultCode on failure.
                phone.LoadNVsFromQCN(qcnFile, ref numNvItemsLoaded, ref resultVal);
                // MAX_EMMC_USER_PARTITION_ENTRY is used as the attempt limit. If it is zero or
                // less, no write is tried and the method fails with the NV write error code.
                int tries = MAX_EMMC_USER_PARTITION_ENTRY;
                bool bWriteSuccess = false;
                while (!bWriteSuccess && tries > 0)
                {
                    tries--;
                    // Only the write is repeated; the earlier load from the QCN file is not done
                    // again. Each failed attempt waits 500 ms and logs the exception message
                    // before the next try.
                    try
                    {
                        phone.NV_WriteNVsToMobile(ref resultVal);
                        bWriteSuccess = true;
                    }
                    catch (Exception err)
                    {
                        Thread.Sleep(500);
                        UpdateDebugWindow(err.Message);
                        UpdateDebugWindow("Trying to LoadNvItemsFromMobile...");
                    }
                }

                // This point is reached only when every attempt has thrown. The code set here is
                // then reported through the catch.
                if (!bWriteSuccess)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_WRITE_TO_MOBILE;
                    throw new Exception("Failed NV_WriteNVsToMobile");
                }

                UpdateDebugWindow("Done uploading the QCN file: " + qcnFile);
                bRetVal = true;
            }
            catch (Exception e)
            {
                // resultCode is -1 when the failure came before the library calls, for example a
                // missing file; otherwise it is whatever resultVal those calls left.
                resultCode = resultVal;
                codeStringVal = e.Message;
                Verify_Error_Type(bRetVal);
                UpdateDebugWindow(e.Message);
                RecordCallBacks(out callBackLog);
                // The method always returns false from the catch, whatever bRetVal held before.
                bRetVal = false;
            }
            finally
            {
                // This runs on success, on failure and on the early return after
                // VerifyPhoneConnect. That holds even when callbacks were never enabled.
                phone.DisableQcnNvItemCallBacks();
            }

            return bRetVal;
        }

        /// <summary>
        /// Forwards SyncTimeout to the library without checking it. On an exception the message is
        /// logged and false is returned, but no error code is set and Verify_Error_Type is not
        /// called, so SwDownloadErrCode stays 0.
        /// </summary>
        [QTMTest(Description = "Sync efs to make sure the NV files has been written to eMMC flash.")]
        public bool QPHONEMS_EfsSyncWithWait(int SyncTimeout)
        {
            SwDownloadErrCode = 0;
            UpdateDebugWindow("------------------------QPHONEMS_EfsSyncWithWait------------------------\r\n");
            try
            {
                UpdateDebugWindow("------------------------Starting Synch------------------------\r\n");
                phone.EFS_SyncWithWait(SyncTimeout);
                UpdateDebugWindow("------------------------Sync Completed------------------------\r\n");
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends a six-byte SPC to the phone. An empty string becomes six 0x00 bytes, a string of
        /// exactly six characters becomes its ASCII bytes, and any other length is rejected.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SendDefaultSPC(string SPC)
        {
            SwDownloadErrCode = 0;
            Byte[] bytesSPC = new Byte[] { 0, 0, 0, 0, 0, 0 };
            UpdateDebugWindow("------------------QPHONEMS_SendDefaultSPC----------------\r\n");
            
            try
            {
                // "000000" is sent as six 0x30 bytes, not the same as the six zero bytes sent for
                // an empty string. A five-character string throws and ends up in the catch.
                if (SPC.Length == 0)
                    bytesSPC[0] = bytesSPC[1] = bytesSPC[2] = bytesSPC[3] = bytesSPC[4] = bytesSPC[5] = 0x00;
                else if (SPC.Length != 6)
                    throw new Exception("Invalid SPC Code");
                else
                    bytesSPC = Encoding.ASCII.GetBytes(SPC);

                phone.SendSPC(bytesSPC);
                UpdateDebugWindow("Sent SPC code to the phone successfully");

                return true;
            }
            catch (Exception e)
            {
                // Every failure, the length check included, is reported with the same SPC error
                // code.
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_SEND_DEFAULT_SPC;
                Verify_Error_Type(false);
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Backs up NV items from the phone into a QCN file whose name may carry port, panel and SN
        /// tags. SwDownloadErrCode is not reset here.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_BackupNVFromMobileToQCN(string targetFileLocation, bool enableDebugMessages, SelectOption addPortNumToFile, SelectOption addSnToFile, SelectOption addDefaultSnIfSnNotAvailable, SelectOption addPanelNumber, out int resultCode, out string codeStringVal, out string callBackLog)
        {
            int resultVal = -1;
            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";

            try
            {
                ClearCallBackLog();
                UpdateDebugWindow("Downloading QCN file : " + targetFileLocation);

                // Unlike the upload step, the phone connection is checked before the file name is
                // tagged. This return still runs the finally block, which disables the callbacks.
                if (!VerifyPhoneConnect(20, 1000))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BACKUPNVFROMMOBILETOQCN;
                    Verify_Error_Type(true);
                    return false;
                }

                // Port, panel and SN tags are applied in the order the upload step uses, so port
                // 5, panel 2 and SN ABC turn "backup.qcn" into "backup52ABC.qcn".
                if (addPortNumToFile == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    fileName = fileName.Insert(fileName.IndexOf('.'), iPortNumber.ToString());
                    targetFileLocation = Path.Combine(dirName, fileName);
                }

                if (addPanelNumber == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    string dutIndex = "";
                    GlobalVariable.GetGlobalVariable("DUT_INDEX", out dutIndex);

                    if (dutIndex.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), dutIndex);
                        targetFileLocation = Path.Combine(dirName, fileName);
                        UpdateDebugWindow("Added the Panel (DUT_INDEX): " + targetFileLocation);
                    }
                    else
                        UpdateDebugWindow("Failed to find the the Panel (DUT_INDEX)");
                }

                // The target path is not checked for existence here, since the library call writes
                // the file.
                if (addSnToFile == SelectOption.Yes)
                {
                    string dirName = Path.GetDirectoryName(targetFileLocation);
                    string fileName = Path.GetFileName(targetFileLocation);
                    string sn = "";
                    GlobalVariable.GetGlobalVariable("SN", out sn);

                    if (sn.Length > 0)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), sn);
                        targetFileLocation = Path.Combine(dirName, fileName);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        fileName = fileName.Insert(fileName.IndexOf('.'), "N00000000");
                        targetFileLocation = Path.Combine(dirName, fileName);
                    }
                }

                if (enableDebugMessages)
                    phone.EnableQcnNvItemCallBacks();

                // resultVal starts at -1. If this call throws, its latest value becomes
                // resultCode. The catch below does not set SwDownloadErrCode or call
                // Verify_Error_Type.
                phone.BackupNVFromMobileToQCN(targetFileLocation, ref resultVal);
                UpdateDebugWindow("Done downloading the qcn file: " + targetFileLocation);
                return true;
            }
            catch (Exception e)
            {
                resultCode = resultVal;
                codeStringVal = e.Message;
                UpdateDebugWindow(e.Message);
                RecordCallBacks(out callBackLog);
                return false;
            }
            finally
            {
                phone.DisableQcnNvItemCallBacks();
            }
        }

        /// <summary>
        /// Reports whether CheckPhoneStatus completes within the given time, returning the result
        /// both as a bool and as the text in iMode.
        /// </summary>
        [QTMTest(Description = "Checks the state of the device.")]
        public bool CheckDeviceStatus(int timeOutMilliSecs, out string iMode)
        {
            SwDownloadErrCode = 0;
            iMode = "";
            UpdateDebugWindow("----------------CheckDeviceStatus------------------");

            try
            {
                // Any exception from CheckPhoneStatus is absorbed here as "not in mode" with
                // SwDownloadErrCode left at 0. The outer catch only sees exceptions thrown from
                // inside this inner catch block.
                try
                {
                    phone.CheckPhoneStatus(timeOutMilliSecs);
                    iMode = "In e Download Mode";
                    UpdateDebugWindow(iMode);
                    return true;
                }
                catch
                {
                    iMode = "Not in e Download Mode";
                    UpdateDebugWindow(iMode);
                    return false;
                }
            }
            catch (Exception e)
            {
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_CHECKDEVICESTATUS;
                Verify_Error_Type(false);
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Reads the software version and compile date from the phone into fields, and publishes
        /// them to SWVersion and CompileDate only when both are non-empty. There is no try block,
        /// so an exception from GetPhoneVersionInfo reaches the caller.
        /// </summary>
        [QTMTest(Description = "Displays and records the version.")]
        public bool DisplayVersion()
        {
            // Both fields are emptied first, so values from an earlier call cannot pass the length
            // checks if the library leaves them unchanged.
            swVersion = compileDate = "";
            SwDownloadErrCode = 0;
            bool bValue = false;

            phone.GetPhoneVersionInfo(ref swVersion, ref compileDate);

            // The version is checked first. When both values are empty, only the phone version
            // error code is reported.
            if (swVersion.Length > 0)
            {
                UpdateDebugWindow("Phone Version: " + swVersion);
            }
            else
            {
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_VERSION;
                Verify_Error_Type(bValue);
                return false;
            }

            if (compileDate.Length > 0)
            {
                UpdateDebugWindow("Compile Date: " + compileDate);
            }
            else
            {
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_COMPILE_DATE;
                Verify_Error_Type(bValue);
                return false;
            }

            // When either check fails, SWVersion and CompileDate keep whatever they held before.
            SWVersion = swVersion;
            CompileDate = compileDate;

            return true;
        }
        
        /// <summary>
        /// Checks that the directory exists and that the file is inside it, then passes the full
        /// path to the library. Failures are only logged: SwDownloadErrCode is neither reset nor
        /// set.
        /// </summary>
        public bool QPHONEMS_SaharaArmPrgDownload(string sDirectoryName, string sFilename)
        {
            UpdateDebugWindow("----------------QPHONEMS_SaharaArmPrgDownload-----------------\r\n");
            
            try
            {
                if (!Directory.Exists(sDirectoryName))
                    throw new Exception("Directory :" + sDirectoryName + "does not exists");

                // The short name is kept for the error message before sFilename is replaced by the
                // combined path.
                string truncFilename = sFilename;
                sFilename = Path.Combine(sDirectoryName, sFilename);

                if (!System.IO.File.Exists(sFilename))
                    throw new Exception("File :" + truncFilename + "does not exists in the Directory " + sDirectoryName);

                UpdateDebugWindow("Starting QPHONEMS_SaharaArmPrgDownload\r\n");
                phone.QPHONEMS_SaharaArmPrgDownload(sFilename);
                UpdateDebugWindow("SaharaArmPrgDownload succeeded\r\n");
            
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Prefixes every non-empty path argument with the BINARY_IMAGE_FOLDER_PATH global
        /// variable: the ARM programmer, the partition table and the ten partition files.
        /// Everything is then passed to the library along with the unchanged partition names and
        /// NumberOfPartitionFiles. This method does not compare NumberOfPartitionFiles with how
        /// many pairs are filled.
        /// </summary>
        public bool QPHONEMS_DownloadUserPartitions(string pArmPrgPath, string sPartitionTableFileName, 
            string PartitionName1, string PartitionFile1, string PartitionName2, string PartitionFile2, 
            string PartitionName3, string PartitionFile3, string PartitionName4, string PartitionFile4, 
            string PartitionName5, string PartitionFile5, string PartitionName6, string PartitionFile6, 
            string PartitionName7, string PartitionFile7, string PartitionName8, string PartitionFile8, 
            string PartitionName9, string PartitionFile9, string PartitionName10, string PartitionFile10, 
            int NumberOfPartitionFiles)
        {
            UpdateDebugWindow("---------------QPHONEMS_DownloadUserPartitions-------------\r\n");
            bool bRetVal = false;

            try
            {
                string sDirectoryName = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sDirectoryName);

                // An empty folder variable makes Directory.Exists false and takes the error
                // branch.
                if (Directory.Exists(sDirectoryName))
                {
                    // Empty arguments stay empty. A rooted argument comes through unchanged,
                    // because Path.Combine returns a rooted second path as is. With folder
                    // "C:\img", "modem.bin" becomes "C:\img\modem.bin".
                    if (pArmPrgPath != "")
                        pArmPrgPath = Path.Combine(sDirectoryName, pArmPrgPath);
                    if (sPartitionTableFileName != "")
                        sPartitionTableFileName = Path.Combine(sDirectoryName, sPartitionTableFileName);
                    if (PartitionFile1 != "")
                        PartitionFile1 = Path.Combine(sDirectoryName, PartitionFile1);
                    if (PartitionFile2 != "")
                        PartitionFile2 = Path.Combine(sDirectoryName, PartitionFile2);
                    if (PartitionFile3 != "")
                        PartitionFile3 = Path.Combine(sDirectoryName, PartitionFile3);
                    if (PartitionFile4 != "")
                        PartitionFile4 = Path.Combine(sDirectoryName, PartitionFile4);
                    if (PartitionFile5 != "")
                        PartitionFile5 = Path.Combine(sDirectoryName, PartitionFile5);
                    if (PartitionFile6 != "")
                        PartitionFile6 = Path.Combine(sDirectoryName, PartitionFile6);
                    if (PartitionFile7 != "")
                        PartitionFile7 = Path.Combine(sDirectoryName, PartitionFile7);
                    if (PartitionFile8 != "")
                        PartitionFile8 = Path.Combine(sDirectoryName, PartitionFile8);
                    if (PartitionFile9 != "")
                        PartitionFile9 = Path.Combine(sDirectoryName, PartitionFile9);
                    if (PartitionFile10 != "")
                        PartitionFile10 = Path.Combine(sDirectoryName, PartitionFile10);
                }
                else
                {
                    // Verify_Error_Type runs before the throw. The catch then only logs the
                    // message and returns false.
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS;
                    Verify_Error_Type(bRetVal);
                    throw new Exception("Directory: " + sDirectoryName + " does not exists!");
                }

                phone.QPHONEMS_DownloadUserPartitions(pArmPrgPath, sPartitionTableFileName,
                    PartitionName1, PartitionFile1, PartitionName2, PartitionFile2, PartitionName3, PartitionFile3, PartitionName4, PartitionFile4, 
                    PartitionName5, PartitionFile5, PartitionName6, PartitionFile6, PartitionName7, PartitionFile7, PartitionName8, PartitionFile8,
                    PartitionName9, PartitionFile9, PartitionName10, PartitionFile10, NumberOfPartitionFiles);
                UpdateDebugWindow("QPHONEMS_DownloadUserPartitions succeeded\r\n");

                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Uploads the hex image named by the sHexFileName field from swDirectoryName, using the
        /// SPC, flag and backup-name fields set elsewhere in the class. The download message
        /// callback is on during the call, and the finally block turns it off on every path.
        /// </summary>
        [QTMTest(Description = "Test requires a QPST connection")]
        public bool UploadHexFile()
        {
            UpdateDebugWindow("------------UploadHexFile--------------");
            SwDownloadErrCode = 0;
            try
            {
                UpdateDebugWindow("Uploading :" + sHexFileName);
                phone.EnableSwDownloadMessagesCallback(true);
                // The upload starts 500 ms after the callback is turned on.
                Thread.Sleep(500);
                phone.UploadHexFile(swDirectoryName, sHexFileName, sSPC, (byte)bClearErrorLog, (byte)bOverrideModelCheck, (byte)bSkipReset,
                    (byte)bUseCustomArmProg, (byte)bUploadArmProg, (byte)bDoAutoRestoreBackup, sAutoRestoreBackupName);
                phone.EnableSwDownloadMessagesCallback(false);
                return true;
            }
            catch (Exception e)
            {
                phone.EnableSwDownloadMessagesCallback(false);
                Verify_Error_Type(true);
                UpdateDebugWindow("Exception :" + e.Message);
            }
            finally
            {
                phone.EnableSwDownloadMessagesCallback(false);
            }

            return false;
            
        }

        /// <summary>
        /// Downloads the CEFS file named by the sLocalFile field, with the download message
        /// callback on for the call and turned off in finally. A 300 ms pause follows enabling the
        /// callback.
        /// </summary>
        [QTMTest(Description = "Test requires a QPST connection")]
        public bool DownloadCEFSFile()
        {
            SwDownloadErrCode = 0;
            try
            {
                UpdateDebugWindow("Downloading CEFS File: " + sLocalFile);
                phone.EnableSwDownloadMessagesCallback(true);
                Thread.Sleep(300);
                phone.DownloadCEFSFile(sLocalFile);
                UpdateDebugWindow("Successfully downloaded the CEFS file: " + sLocalFile);
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
                return false;
            }
            finally
            {
                phone.EnableSwDownloadMessagesCallback(false);
            }
        }

        /// <summary>
        /// Passes the wait time to ResetPhone. On an exception it calls Verify_Error_Type and logs
        /// the message, but leaves SwDownloadErrCode at 0.
        /// </summary>
        public bool Reset(int milliSecWaitAfterReset)
        {
            SwDownloadErrCode = 0;
            try
            {
                phone.ResetPhone(milliSecWaitAfterReset);
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Uses a fixed 5000 passed to the library, not a caller value. Failures are handled as in
        /// Reset.
        /// </summary>
        public bool QPHONEMS_StrmDownload_Reset()
        {
            SwDownloadErrCode = 0;
            try
            {
                phone.QPHONEMS_StrmDownload_Reset(5000);
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Same pattern as the streaming reset, with the same fixed 5000 passed to the library.
        /// </summary>
        public bool QPHONEMS_Dload_Reset()
        {
            SwDownloadErrCode = 0;
            UpdateDebugWindow("------------------------QPHONEMS_DLoad_Reset------------------------\r\n");
            try
            {
                phone.QPHONEMS_DLoad_Reset(5000);
                UpdateDebugWindow("The device has reset successfully ");
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Clears the callback log before the request and records it into the sCallBackInfo field
        /// on both success and failure. That field therefore holds only this request's messages.
        /// </summary>
        public bool QPHONEMS_DloadVersionReq()
        {
            UpdateDebugWindow("------------------------QPHONEMS_DLoadVersionReq------------------------\r\n");
            ClearCallBackLog();
            try
            {
                // SwDownloadErrCode is not reset here.
                phone.QPHONEMS_DLoadVersionReq(2000);
                RecordCallBacks(out sCallBackInfo);
                UpdateDebugWindow("The device has retrieved the version successfully ");
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            return false;
        }

        /// <summary>
        /// Forwards the timeout, start sector and sector count to the library without range checks.
        /// A failure is only logged, leaving SwDownloadErrCode at 0 and not calling
        /// Verify_Error_Type.
        /// </summary>
        public bool QPHONEMS_EraseEMMC(int timeoutMilliSecs, int Sector, int NoOfSectors)
        {
            SwDownloadErrCode = 0;
            UpdateDebugWindow("----------------QPHONEMS_EraseEMMC------------------------------------\r\n");
            try
            {
                phone.EraseEMMCSectors(timeoutMilliSecs, Sector, NoOfSectors);
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Forwards the four retry settings unchanged. They are logged only after the library
        /// accepts them, so the log shows only settings that were applied.
        /// </summary>
        [QTMTest(Description = "Setup parameters which are used to configure streaming download retries.")]
        public bool QPHONEMS_SetupStrmDlRetries(int SleepTimeToRetryHello, int MaxTreisToHello, int SleepTimeToRetryNop, int MaxTriesToNop)
        {
            SwDownloadErrCode = 0;
            UpdateDebugWindow("------------------------QPHONEMS_SetupStrmDlRetries------------------------\r\n");
            try
            {
                phone.QPHONEMS_SetupStrmDlRetries(SleepTimeToRetryHello, MaxTreisToHello, SleepTimeToRetryNop, MaxTriesToNop);
                UpdateDebugWindow(String.Format("Setup the parameters to be\r\nSleepTimeToRetryHello: {0}\r\nMaxTreisToHello: {1}\r\nSleepTimeToRetryNop: {2}\r\nMaxTriesToNop: {3}\r\n",
                                    SleepTimeToRetryHello, MaxTreisToHello, SleepTimeToRetryNop, MaxTriesToNop));
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Logs the token, then passes it to the library. A failure calls Verify_Error_Type and
        /// logs the exception message with SwDownloadErrCode left at 0.
        /// </summary>
        public bool QPHONEMS_SetFactoryToken(string token)
        {
            SwDownloadErrCode = 0;
            UpdateDebugWindow("------------------------Util_LogicalDriveToPhysicalDrive------------------------\r\n");
            try
            {
                UpdateDebugWindow("Setting the token to be " + token);
                phone.QPHONEMS_SetFactoryToken(token);
                return true;
            }
            catch (Exception e)
            {
                Verify_Error_Type(true);
                UpdateDebugWindow(String.Format("Failed to set the token {0}",e.Message));
            }
            return false;
        }

        /// <summary>
        /// Looks for "COM" plus portNumber in the names from SerialPort.GetPortNames. It returns
        /// true on the first exact, case-sensitive match. Port 5 gives "COM5", which does not match
        /// "COM50" because whole strings are compared.
        /// </summary>
        public bool CheckIfPortExists(int portNumber)
        {
            bool bRetVal = false;
            SwDownloadErrCode = 0;

            try
            {
                UpdateDebugWindow("------------------------Util_LogicalDriveToPhysicalDrive------------------------\r\n");
                UpdateDebugWindow("*****Port number is " + portNumber);
                if (portNumber > 0)
                {
                    string portName = "COM" + portNumber.ToString();
                    string[] allPorts = SerialPort.GetPortNames();
                    UpdateDebugWindow("Looking for port " + portName);
                    
                    foreach (string p in allPorts)
                    {
                        UpdateDebugWindow(String.Format("Port Detected {0}",p));
                        if (p.CompareTo(portName) == 0)
                        {
                            UpdateDebugWindow("Target Port Match found!");
                            bRetVal = true;
                            return bRetVal;
                        }
                    }
                    // Reached only after every detected port has been logged without a match. This
                    // path does not throw; it falls through to return false.
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_PORT;
                    Verify_Error_Type(bRetVal);
                    UpdateDebugWindow("Failed to find the target port " + portName);
                }
                else
                {
                    // Zero or negative port numbers set this code and throw. The catch then calls
                    // Verify_Error_Type a second time and logs the message.
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_GREATER_THAN_ZERO;
                    throw new Exception("PortNumber needs to be > 0");
                }
            }
            catch (Exception e)
            {
                Verify_Error_Type(bRetVal);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }

        /// <summary>
        /// Flashes each recognised image with an external fastboot command run through
        /// ExecuteCommand_Asynch, using a separate timeout for process exit and for the command
        /// response. It returns total size, total time and overall throughput. This variant sets no
        /// SwDownloadErrCode and does not call Verify_Error_Type; a failure is only logged, and the
        /// out values stay 0.
        /// </summary>
        public bool UploadAPImageUsingFastBoot_Asynch(string token,
            string fastbootToolDirectory,
            string apImageDirectory,
            string commaDelimitedFileNames,
            int timeout_CmdProcessExit_InSecs,
            int timeout_WaitCommandResponse_InSecs,
            out double TotalTimeInSecs,
            out double TotalFileSizeMB,
            out double ThroughputForAllFiles)
        {
            TotalTimeInSecs = 0;
            TotalFileSizeMB = 0;
            ThroughputForAllFiles = 0;

            // Both timeouts are given in seconds and used in milliseconds, so 60 becomes 60000.
            int timeoutForProcessCompletion = (timeout_CmdProcessExit_InSecs * 1000);
            int timeoutForCommandResponse = (timeout_WaitCommandResponse_InSecs * 1000);
            double cummulativeDownloadTime = 0;
            double cummulativeFileSize = 0;
            fastbootOutput = "";

            try
            {
                UpdateDebugWindow("------------UploadAPImageUsingFastBoot_Asynch--------------");

                string fastbootCommand = "fastboot";

                // The token is put into the command line without quotes, so an empty token or one
                // with any of these characters fails before anything runs.
                if (token.Length == 0 || token.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^', '%' }) >= 0)
                    throw new Exception("Incorrect Token provided!");

                if (fastbootToolDirectory.Length > 0 && !Directory.Exists(fastbootToolDirectory))
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);

                if (!Directory.Exists(apImageDirectory))
                    throw new Exception("APImageDirectory Tool Directory does not exists! " + apImageDirectory);

                if (commaDelimitedFileNames.Length == 0)
                    throw new Exception("Comma delimited file name field is empty " + commaDelimitedFileNames);

                // Insert the directory if provided
                if (fastbootToolDirectory.Length > 0)
                {
                    // With tool directory "C:\tools" and token "ABC", the base command becomes
                    // "C:\tools\fastboot" in quotes followed by " -s ABC". Without a directory it
                    // is plain "fastboot -s ABC".
                    fastbootCommand = Path.Combine(fastbootToolDirectory, fastbootCommand);

                    // Insert double quotes in the front
                    fastbootCommand = fastbootCommand.Insert(0, "\"");

                    // Insert double quotes at the end
                    fastbootCommand = fastbootCommand + "\"";
                }

                // Add the -s switch
                fastbootCommand += " -s ";
                fastbootCommand += token;

                // Names are not trimmed, so in "boot.img, system.img" the second entry "
                // system.img" has prefix " system", matches nothing and is skipped.
                string[] filesToDownload = commaDelimitedFileNames.Split(',');

                if (filesToDownload.Length == 0)
                    throw new Exception("Failed to get the file names !");
                
                string entireCommand;
                string flashCommand = "";
                string flashCommandType = "";
                string flashCommandFile = "";

                for (int i = 0; i < filesToDownload.Length; i++)
                {
                    // The partition comes from the text before the first dot, lowercased, so
                    // "System.img" flashes system and "boot.signed.img" flashes boot. A name with
                    // no dot makes Substring throw, which stops the remaining files.
                    flashCommandType = filesToDownload[i].Substring(0, filesToDownload[i].IndexOf('.'));
                    flashCommandType = flashCommandType.ToLower();

                    if (flashCommandType.CompareTo("boot") == 0)
                        flashCommand = "flash boot";
                    else if (flashCommandType.CompareTo("system") == 0)
                        flashCommand = "flash system";
                    else if (flashCommandType.CompareTo("userdata") == 0)
                        flashCommand = "flash userdata";
                    else if (flashCommandType.CompareTo("persist") == 0)
                        flashCommand = "flash persist";
                    else if (flashCommandType.CompareTo("recovery") == 0)
                        flashCommand = "flash recovery";
                    else if (flashCommandType.CompareTo("splash") == 0)
                        flashCommand = "flash splash";
                    else
                    {
                        // Unrecognised prefixes are skipped without failing the run, and they add
                        // nothing to the totals.
                        UpdateDebugWindow("Ignoring the Un-recognized file type " + filesToDownload[i]);
                        continue;
                    }

                    flashCommandFile = Path.Combine(apImageDirectory, filesToDownload[i]);
                    string fastbootCommandFile = "\"" + flashCommandFile + "\"";

                    // A missing file stops the loop. Files already flashed stay flashed, but none
                    // of the totals are returned.
                    if(!File.Exists(flashCommandFile))
                        throw new Exception("Failed to locate the file " + flashCommandFile);

                    entireCommand = fastbootCommand + " " + flashCommand + " " + fastbootCommandFile;
                    UpdateDebugWindow("Executing the command " + entireCommand);
                    
                    string fastbootResponse;
                    fastbootOutput = "";
                    fastbootResponse = ExecuteCommand_Asynch(entireCommand, timeoutForProcessCompletion, timeoutForCommandResponse);

                    // The response must match the fastbootFlashRegular pattern; otherwise the run
                    // stops with that command in the message.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(fastbootResponse, fastbootFlashRegular))
                        throw new Exception("Failed to program the command " + entireCommand);
                    {
                        double downloadTime = 0;
                        double fileSizeMB = 0;
                        // FastBootThroughput supplies this file's size in MB and time in seconds
                        // from the response and file path. Both are added to the running totals.
                        FastBootThroughput(fastbootResponse, flashCommandFile, out fileSizeMB, out downloadTime);
                        UpdateDebugWindow(String.Format("File: {0}\r\nSize: {1} MB\r\nDownload Time: {2} Secs\r\n", flashCommandFile, fileSizeMB, downloadTime));
                        cummulativeDownloadTime += downloadTime;
                        cummulativeFileSize += fileSizeMB;
                    }
                    flashCommand = flashCommandFile = "";
                }

                // Throughput is total size over total time, not an average of per-file rates: 100
                // MB in 10 s plus 50 MB in 5 s gives 150 / 15 = 10 MB/s. If every name was
                // skipped, 0.0 / 0.0 gives NaN and the method still returns true.
                double Throughput = cummulativeFileSize / cummulativeDownloadTime;
                UpdateDebugWindow(String.Format("Total File Size: {0:0.##} MB\r\nTotal Time: {1:0.##} Secs\r\nTotal Throughput: {2:0.##} MB/Secs\r\n", cummulativeFileSize, cummulativeDownloadTime, Throughput));
                TotalTimeInSecs = cummulativeDownloadTime;
                TotalFileSizeMB = cummulativeFileSize;
                ThroughputForAllFiles = Throughput;
                return true;
            }
            catch (Exception e)
            {
                UpdateDebugWindow(e.Message);
            }

            return false;
       }

        /// <summary>
        /// Same flow as the asynchronous variant, but each command runs through ExecuteCommand with
        /// a single timeout. Validation and response failures set their own SwDownloadErrCode, and
        /// the catch calls Verify_Error_Type. A missing file or a name with no dot fails with the
        /// code still at 0.
        /// </summary>
        public bool UploadAPImageUsingFastBoot(string token,
            string fastbootToolDirectory,
            string apImageDirectory,
            string commaDelimitedFileNames,
            int timeoutInSecs,
            out double TotalTimeInSecs,
            out double TotalFileSizeMB,
            out double ThroughputForAllFiles)
        {
            TotalTimeInSecs = 0;
            TotalFileSizeMB = 0;
            ThroughputForAllFiles = 0;

            int timeoutForProcessCompletion = (timeoutInSecs * 1000);
            double cummulativeDownloadTime = 0;
            double cummulativeFileSize = 0;
            SwDownloadErrCode = 0;
            bool bRetVal = false;
            // Here fastbootOutput is cleared once before the loop, while the asynchronous variant
            // also clears it before each command.
            fastbootOutput = "";

            try
            {
                UpdateDebugWindow("------------UploadAPImageUsingFastBoot--------------");

                string fastbootCommand = "fastboot";

                if (token.Length == 0 || token.IndexOfAny(new char[] { '"', '&', '|', '<', '>', '^', '%' }) >= 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_UploadAPImageUsingFastboot;
                    throw new Exception("Incorrect Token provided!");
                }

                if (fastbootToolDirectory.Length > 0 && !Directory.Exists(fastbootToolDirectory))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_UploadAPImageUsingFastboot;
                    throw new Exception("FastBoot Tool Directory does not exists! " + fastbootToolDirectory);
                }
                
                if(!Directory.Exists(apImageDirectory))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_APIMAGE_TOOL_DIRECTORY_UploadAPImageUsingFastboot;
                    throw new Exception("APImageDirectory Tool Directory does not exists! " + apImageDirectory);
                }

                if (commaDelimitedFileNames.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_EMPTY_COMMA_DELIMITED_FILE_UploadAPImageUsingFastboot;
                    throw new Exception("Comma delimited file name field is empty " + commaDelimitedFileNames);
                }

                // Insert the directory if provided
                if (fastbootToolDirectory.Length > 0)
                {
                    fastbootCommand = Path.Combine(fastbootToolDirectory, fastbootCommand);

                    // Insert double quotes in the front
                    fastbootCommand = fastbootCommand.Insert(0, "\"");

                    // Insert double quotes at the end
                    fastbootCommand = fastbootCommand + "\"";
                }

                // Add the -s switch
                fastbootCommand += " -s ";
                fastbootCommand += token;

                string[] filesToDownload = commaDelimitedFileNames.Split(',');

                // As in the asynchronous variant, untrimmed names and names without a dot are
                // handled the same way below.
                if (filesToDownload.Length == 0)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_FILE_NAMES;
                    throw new Exception("Failed to get the file names !");
                }
                string entireCommand;
                string flashCommand = "";
                string flashCommandType = "";
                string flashCommandFile = "";

                for (int i = 0; i < filesToDownload.Length; i++)
                {
                    flashCommandType = filesToDownload[i].Substring(0, filesToDownload[i].IndexOf('.'));
                    flashCommandType = flashCommandType.ToLower();

                    if (flashCommandType.CompareTo("boot") == 0)
                        flashCommand = "flash boot";
                    else if (flashCommandType.CompareTo("system") == 0)
                        flashCommand = "flash system";
                    else if (flashCommandType.CompareTo("userdata") == 0)
                        flashCommand = "flash userdata";
                    else if (flashCommandType.CompareTo("persist") == 0)
                        flashCommand = "flash persist";
                    else if (flashCommandType.CompareTo("recovery") == 0)
                        flashCommand = "flash recovery";
                    else if (flashCommandType.CompareTo("splash") == 0)
                        flashCommand = "flash splash";
                    else
                    {
                        UpdateDebugWindow("Ignoring the Un-recognized file type " + filesToDownload[i]);
                        continue;
                    }
                    
                    flashCommandFile = Path.Combine(apImageDirectory, filesToDownload[i]);
                    string fastbootCommandFile = "\"" + flashCommandFile + "\"";

                    if(!File.Exists(flashCommandFile))
                        throw new Exception("Failed to locate the file " + flashCommandFile);

                    entireCommand = fastbootCommand + " " + flashCommand + " " + fastbootCommandFile;
                    UpdateDebugWindow("Executing the command " + entireCommand);
                    
                    string fastbootResponse;
                    // Only the process-completion timeout in milliseconds is passed; there is no
                    // separate response timeout here.
                    fastbootResponse = ExecuteCommand(entireCommand, timeoutForProcessCompletion);

                    if (!System.Text.RegularExpressions.Regex.IsMatch(fastbootResponse, fastbootFlashRegular))
                    {
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot;
                        throw new Exception("Failed to program the command " + entireCommand);
                    }
                    {
                        double downloadTime = 0;
                        double fileSizeMB = 0;
                        FastBootThroughput(fastbootResponse, flashCommandFile, out fileSizeMB, out downloadTime);
                        UpdateDebugWindow(String.Format("File: {0}\r\nSize: {1} MB\r\nDownload Time: {2} Secs\r\n", flashCommandFile, fileSizeMB, downloadTime));
                        cummulativeDownloadTime += downloadTime;
                        cummulativeFileSize += fileSizeMB;
                    }
                    flashCommand = flashCommandFile = "";
                }

                // The same total-over-total rule applies, including NaN when no file was
                // recognised.
                double Throughput = cummulativeFileSize / cummulativeDownloadTime;
                UpdateDebugWindow(String.Format("Total File Size: {0:0.##} MB\r\nTotal Time: {1:0.##} Secs\r\nTotal Throughput: {2:0.##} MB/Secs\r\n", cummulativeFileSize, cummulativeDownloadTime, Throughput));
                TotalTimeInSecs = cummulativeDownloadTime;
                TotalFileSizeMB = cummulativeFileSize;
                ThroughputForAllFiles = Throughput;
                return true;
            }
            catch(Exception e)
            {
                // bRetVal is never set to true in this method, so Verify_Error_Type always
                // receives false here.
                Verify_Error_Type(bRetVal);
                UpdateDebugWindow(e.Message);
            }
            return false;
        }
    }
}
