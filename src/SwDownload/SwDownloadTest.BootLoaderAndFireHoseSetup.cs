/*
 * Test steps that use the phone object to put a device into download mode, program multi-image
 * builds through the SB1 and SB2 upload calls, and run Firehose steps: NOP, configure, skip files,
 * build-validation digests and eMMC upload. Each step returns true or false, catches exceptions
 * from its phone calls, and writes progress and error text to the debug window. The three upload
 * steps set SwDownloadErrCode, QMSLErrorCode, SwDownloadErrorInfo, sCallBackInfo,
 * SwDownloadTestTime and the throughput totals, which are zeroed before each upload and read after
 * it. The two mode-switch steps set the same fields except the test time and the totals. The
 * parameterless steps read image names, delays and flags from fields, with delays in seconds that
 * are converted to milliseconds here. The XML written by
 * QPHONEMS_FireHoseCreateDigestXmlForFlatBuild uses the getsha256digest elements with filename and
 * digest attributes that QPHONEMS_FireHoseSetDigestFromXml reads back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Management;
using QC.QMSLPhone;
using QC.QTMDotNetKernelInterface;
using System.IO;
using System.Xml;

namespace SwDownload
{
    /// <summary>
    /// Keep all the test cases specific to Software download test in the following test class.[Note: Only methods can be test cases not the properties]
    /// TEST Plan
    /// 1) Given the folder path and file names, form the complete path for each image to download
    /// 2) Call the appropriate Phone class methods to program the modem
    /// </summary>
    public partial class SwDownloadTest
    {
        // SoftwareDownload tests

        /// <summary>
        /// This test case is to switch to download mode and program the given modem build.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadSB1BootLoader(string ARMPRGFileName,
                                          string PartitionFileName,
                                          string QCSecBootLoader_FileName,
                                          string QCSecBootLoaderHeader_FileName,
                                          string OEMSecBootLoader_FileName,
                                          string OEMSecBootLoaderHeader_FileName,

                                          bool OverridePrtnTable,
                                          bool UseTrustedMode,
                                          bool SkipGoToDownload,

                                          int SleepTimeToDOWNLOADmode,
                                          int SleepTimeToGOcommand)
        {
            // Cleared on entry so that a code left by an earlier test is not reported for this
            // run. isException tells Verify_Error_Type whether the failure came from an exception
            // or from a plain check.
            SwDownloadErrCode = 0;
            bool isException = false;

            // The check comes before StartTime and the try block, so a missing phone returns
            // before the finally block and SwDownloadTestTime keeps its earlier value.
            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1BootLoader;
                // Called with isException still false, because this failure is a missing object
                // and not a thrown exception.
                Verify_Error_Type(isException);
                return false;
            }

            UpdateDebugWindow(@"------------------------QPHONEMS_UploadSB1BootLoader------------------------" + "\r\n");
            // Taken outside the try block so the finally block can measure elapsed time on every
            // path, including the catch path.
            DateTime StartTime = DateTime.Now;

            try
            {
                // The totals are zeroed before the upload so that the values read after a
                // successful call describe this upload only and not one from an earlier test.
                totalNumOfFiles = 0;
                totalFilesSizeBytes = 0;
                totalTimeSpentInMilliSecs = 0;
                swDownloadThroughput = 0;
                // The callback log is emptied before the upload. RecordCallBacks copies it into
                // sCallBackInfo on both failure paths.
                ClearCallBackLog();
                // Stays empty on success and is stored as SwDownloadErrorInfo then, so a passing
                // run leaves that field as an empty string.
                string strErrorInfo             = "";
                UInt32 iError                   = 0;
                // change to milliseconds
                SleepTimeToDOWNLOADmode         = SleepTimeToDOWNLOADmode * 1000;
                // The GO-command delay is scaled the same way, so an input of 2 becomes 2000. Only
                // the parameter copies change; the caller's values do not.
                SleepTimeToGOcommand            = SleepTimeToGOcommand * 1000;                

                // The upload call takes these switches as bytes, so each bool becomes 1 when true
                // and stays 0 when false.
                byte bOverridePrtnTable_   = 0;
                byte bUseTrustedMode_ = 0;
                byte bSkipGoToDownload_ = 0;

                if (OverridePrtnTable == true)
                    bOverridePrtnTable_ = 1;

                if (UseTrustedMode == true)
                    bUseTrustedMode_ = 1;

                if (SkipGoToDownload == true)
                    bSkipGoToDownload_ = 1;

                // null stands for each image that is not part of an SB1 boot loader upload.
                phone.QPHONEMS_UploadSB1MultiImage(                                            
                                            swDirectoryName,
                                            ARMPRGFileName,
                                            PartitionFileName,
                                            null,
                                            QCSecBootLoader_FileName,
                                            QCSecBootLoaderHeader_FileName,
                                            OEMSecBootLoader_FileName,
                                            OEMSecBootLoaderHeader_FileName,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            null,
                                            
                                            bOverridePrtnTable_,
                                            bUseTrustedMode_,
                                            bSkipGoToDownload_,
                                            SleepTimeToDOWNLOADmode,
                                            SleepTimeToGOcommand,

                                            ref iError);

                // iError is filled by the upload call through ref. Zero counts as success, and any
                // other value is a failure code that is shown below.
                if (iError == 0)
                {
                    UpdateDebugWindow("----------------------Software Download Completed-----------------------------");
                    // strErrorInfo is still empty here because the error text is only fetched on
                    // failure.
                    SwDownloadErrorInfo           = strErrorInfo;
                    QMSLErrorCode                 = (int)iError;
                    
                    // Throughput is computed only when it is requested and both totals are
                    // positive. If either total is zero, the division below is skipped and no
                    // throughput lines are logged.
                    if (this.calculateThroughput == SelectOption.Yes && totalFilesSizeBytes > 0 && totalTimeSpentInMilliSecs > 0)
                    {
                        const double SIZEINBYTES_TO_KBYTES = 1024;
                        const double TIMEINSECS_TO_MSECS = 1000.00;
                        
                        // Worked example: 2,097,152 bytes / 1024 = 2048 KB, and 4000 ms / 1000 = 4
                        // s, so the throughput is 2048 / 4 = 512 KB per second.
                        double totalFilesSizeKB = totalFilesSizeBytes / SIZEINBYTES_TO_KBYTES;
                        double totalTimespentInSecs = totalTimeSpentInMilliSecs / TIMEINSECS_TO_MSECS;
                        this.SwDownloadThroughput = totalFilesSizeKB / totalTimespentInSecs;
                        // These four lines are logged only when throughput was calculated, not on
                        // every successful upload.
                        UpdateDebugWindow("TotalNumOfFiles: " + totalNumOfFiles.ToString());
                        UpdateDebugWindow("TotalFilesSizeBytesKB: " + totalFilesSizeKB.ToString());
                        UpdateDebugWindow("TotalTimeSpentInSecs: " + totalTimespentInSecs.ToString());
                        UpdateDebugWindow("Throughput KB/Secs: " + swDownloadThroughput.ToString() + "KB/Sec");
                    }
                    return true;
                }
                else
                {
                    // The failure code is stored before the error text is fetched, so
                    // QMSLErrorCode is set even if a later step on this path throws.
                    QMSLErrorCode = (int)iError;

                    // The phone object fills strErrorInfo with its text for the last download
                    // failure. That text is logged beside the decoded error code and kept in
                    // SwDownloadErrorInfo.
                    phone.GetLastSoftwareDownloadErrorInfo(ref strErrorInfo);
                    UpdateDebugWindow("Failed to program the device: " + strErrorInfo + " ErrorCode: " + DisplayInfoOnSwDownloadErrorCode(QMSLErrorCode));
                    SwDownloadErrorInfo = strErrorInfo; 
                    // The callback log is captured into sCallBackInfo only on the failure paths,
                    // never after a successful upload.
                    RecordCallBacks(out sCallBackInfo);
                    return false;
                }
            }
            catch (Exception ee)
            {
                // On an exception, QMSLErrorCode is not touched and keeps whatever value it held
                // before this test.
                isException = true;
                Verify_Error_Type(isException);
                UpdateDebugWindow(ee.Message);
                RecordCallBacks(out sCallBackInfo);
                return false;
            }
            finally
            {
                // The finally block runs after every return inside the try block, so the elapsed
                // seconds are recorded for success, failure and exception alike.
                DateTime EndTime    = DateTime.Now;
                TimeSpan ts         = EndTime.Subtract(StartTime);
                this.SwDownloadTestTime =  ts.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + ts.TotalSeconds.ToString());
            }
        }        

        /// <summary>
        /// Unlike the boot-loader variant, this test takes no parameters. Every image name, flag
        /// and delay comes from class fields.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadSB1MultiImage()
        {
            // Cleared on entry, and set only on the missing-phone path of this method.
            SwDownloadErrCode = 0;
            bool isException = false;

            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1MultiImage;
                Verify_Error_Type(isException);
                return false;
            }

            UpdateDebugWindow(@"------------------------QPHONEMS SB1MultiImageUpload------------------------" + "\r\n");            
            DateTime StartTime = DateTime.Now;

            try
            {
                // The totals are zeroed before the upload so that the throughput reflects this run
                // only.
                totalNumOfFiles = 0;
                totalFilesSizeBytes = 0;
                totalTimeSpentInMilliSecs = 0;
                swDownloadThroughput = 0;
                ClearCallBackLog();
                string strErrorInfo             = "";
                UInt32 iError                   = 0;
                // change to milliseconds; the fields keep what the host set
                int sleepTimeToDOWNLOADmode     = iSleepTimeToDOWNLOADmode * 1000;
                int sleepTimeToGOcommand        = iSleepTimeToGOcommand * 1000;                

                // An empty image name becomes null, the same value the boot-loader test passes for
                // a slot it skips. The null is written back into the field, so later tests that
                // read the field also see null. All eighteen names passed below go through this
                // same check.
                if (sARMPRGFileName != null && sARMPRGFileName.Length == 0)
                {
                    sARMPRGFileName = null;
                }

                if (sPartitionFileName != null && sPartitionFileName.Length == 0)
                {
                    sPartitionFileName = null;
                }

                if (sPriBootLoader_FileName != null && sPriBootLoader_FileName.Length == 0)
                {
                    sPriBootLoader_FileName = null;
                }

                if (sQCSecBootLoader_FileName != null && sQCSecBootLoader_FileName.Length == 0)
                {
                    sQCSecBootLoader_FileName = null;
                }

                if (sQCSecBootLoaderHeader_FileName != null && sQCSecBootLoaderHeader_FileName.Length == 0)
                {
                    sQCSecBootLoaderHeader_FileName = null;
                }

                if (sOEMSecBootLoader_FileName != null && sOEMSecBootLoader_FileName.Length == 0)
                {
                    sOEMSecBootLoader_FileName = null;
                }

                if (sOEMSecBootLoaderHeader_FileName != null && sOEMSecBootLoaderHeader_FileName.Length == 0)
                {
                    sOEMSecBootLoaderHeader_FileName = null;
                }

                if (sModem_FileName != null && sModem_FileName.Length == 0)
                {
                    sModem_FileName = null;
                }

                if (sModemFileHeader_FileName != null && sModemFileHeader_FileName.Length == 0)
                {
                    sModemFileHeader_FileName = null;
                }

                if (sApps_FileName != null && sApps_FileName.Length == 0)
                {
                    sApps_FileName = null;
                }

                if (sAppsFileHeader_FileName != null && sAppsFileHeader_FileName.Length == 0)
                {
                    sAppsFileHeader_FileName = null;
                }

                if (sAppsBootLoader_FileName != null && sAppsBootLoader_FileName.Length == 0)
                {
                    sAppsBootLoader_FileName = null;
                }

                if (sAppsBootLoaderFileHeader_FileName != null && sAppsBootLoaderFileHeader_FileName.Length == 0)
                {
                    sAppsBootLoaderFileHeader_FileName = null;
                }

                if (sWinMobile_FileName != null && sWinMobile_FileName.Length == 0)
                {
                    sWinMobile_FileName = null;
                }

                if (sDSP1FileName != null && sDSP1FileName.Length == 0)
                {
                    sDSP1FileName = null;
                }

                if (sMBR_FileName != null && sMBR_FileName.Length == 0)
                {
                    sMBR_FileName = null;
                }

                if (sADSP_FileName != null && sADSP_FileName.Length == 0)
                {
                    sADSP_FileName = null;
                }

                if (sCefsModemFileName != null && sCefsModemFileName.Length == 0)
                {
                    sCefsModemFileName = null;
                }

                // This is the same upload call as the boot-loader test, but every one of the
                // eighteen image slots comes from a field. The three switches are fields cast to
                // byte instead of bools converted here.
                phone.QPHONEMS_UploadSB1MultiImage(
                                            swDirectoryName,
                                            this.sARMPRGFileName,
                                            this.sPartitionFileName,
                                            this.sPriBootLoader_FileName,
                                            this.sQCSecBootLoader_FileName,
                                            this.sQCSecBootLoaderHeader_FileName,
                                            this.sOEMSecBootLoader_FileName,
                                            this.sOEMSecBootLoaderHeader_FileName,
                                            this.sModem_FileName,
                                            this.sModemFileHeader_FileName,
                                            this.sApps_FileName,
                                            this.sAppsFileHeader_FileName,
                                            this.sAppsBootLoader_FileName,
                                            this.sAppsBootLoaderFileHeader_FileName,
                                            this.sWinMobile_FileName,
                                            this.sDSP1FileName,
                                            this.sMBR_FileName,
                                            this.sADSP_FileName,
                                            this.sCefsModemFileName,

                                            (byte)bOverridePrtnTable,
                                            (byte)bUseTrustedMode,
                                            (byte)bSkipGoToDownload,
                                            sleepTimeToDOWNLOADmode,
                                            sleepTimeToGOcommand,

                                            ref iError);

                // A zero iError means success, as in the boot-loader test. The success and failure
                // handling below matches that test.
                if (iError == 0)
                {
                    UpdateDebugWindow("----------------------Software Download Completed-----------------------------");
                    SwDownloadErrorInfo           = strErrorInfo;
                    QMSLErrorCode                 = (int)iError;
                    
                    // Skipped when throughput is not requested or when either total is still zero
                    // after the upload.
                    if (this.calculateThroughput == SelectOption.Yes && totalFilesSizeBytes > 0 && totalTimeSpentInMilliSecs > 0)
                    {
                        const double SIZEINBYTES_TO_KBYTES = 1024;
                        const double TIMEINSECS_TO_MSECS = 1000.00;

                        // Example: 10,485,760 bytes is 10240 KB, and 8000 ms is 8 s, which gives
                        // 1280 KB per second.
                        double totalFilesSizeKB = totalFilesSizeBytes / SIZEINBYTES_TO_KBYTES;
                        double totalTimespentInSecs = totalTimeSpentInMilliSecs / TIMEINSECS_TO_MSECS;
                        this.SwDownloadThroughput = totalFilesSizeKB / totalTimespentInSecs;
                        UpdateDebugWindow("TotalNumOfFiles: " + totalNumOfFiles.ToString());
                        UpdateDebugWindow("TotalFilesSizeBytesKB: " + totalFilesSizeKB.ToString());
                        UpdateDebugWindow("TotalTimeSpentInSecs: " + totalTimespentInSecs.ToString());
                        UpdateDebugWindow("Throughput KB/Secs: " + swDownloadThroughput.ToString() + "KB/Sec");
                    }
                    return true;
                }
                else
                {
                    // The failure code is kept for the caller, and the text from
                    // GetLastSoftwareDownloadErrorInfo is stored in SwDownloadErrorInfo.
                    QMSLErrorCode = (int)iError;

                    phone.GetLastSoftwareDownloadErrorInfo(ref strErrorInfo);
                    UpdateDebugWindow("Failed to program the device: " + strErrorInfo + " ErrorCode: " + DisplayInfoOnSwDownloadErrorCode(QMSLErrorCode));
                    SwDownloadErrorInfo = strErrorInfo;
                    RecordCallBacks(out this.sCallBackInfo);
                    return false;
                }
            }
            catch (Exception ee)
            {
                // The exception message is logged and the callback log is captured. QMSLErrorCode
                // is left as it was.
                isException = true;
                Verify_Error_Type(isException);
                UpdateDebugWindow(ee.Message);
                RecordCallBacks(out this.sCallBackInfo);
                return false;
            }
            finally
            {
                // The elapsed seconds are recorded on every path out of the try block.
                DateTime EndTime    = DateTime.Now;
                TimeSpan ts         = EndTime.Subtract(StartTime);
                this.SwDownloadTestTime = ts.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + ts.TotalSeconds.ToString());
            }
        }

        /// <summary>
        /// SB2 upload with its own set of eighteen image slots, including the DSP2, TrustZone and
        /// three Rofs names. None of these names goes through the empty-to-null conversion, so an
        /// empty field is passed as an empty string.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadSB2MultiImage()
        {
            // Cleared on entry, and set only on the missing-phone path.
            SwDownloadErrCode = 0;
            bool isException = false;

            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB2MultiImage;
                Verify_Error_Type(isException);
                return false;
            }

            UpdateDebugWindow(@"------------------------QPHONEMS_UploadSB2MultiImage------------------------" + "\r\n");
            // The start time is taken before the connection check inside the try block, so the
            // recorded test time includes the retries in VerifyPhoneConnect. A failed check still
            // passes through the finally block.
            DateTime StartTime = DateTime.Now;

            try
            {
                // Up to 20 tries, 1000 ms apart; if the phone is not found the test fails before any
                // counters are reset.
                if (VerifyPhoneConnect(20, 1000) == false) return false;
                
                // The totals are reset only after the phone has been found.
                totalNumOfFiles = 0;
                totalFilesSizeBytes = 0;
                totalTimeSpentInMilliSecs = 0;
                swDownloadThroughput = 0;
                ClearCallBackLog();
                string strErrorInfo             = "";
                UInt32 iError                   = 0;
                // change to milliseconds; the fields keep what the host set
                int sleepTimeToDOWNLOADmode     = iSleepTimeToDOWNLOADmode * 1000;
                int sleepTimeToGOcommand        = iSleepTimeToGOcommand * 1000;

                // Every field is passed exactly as it stands; the three flag fields are cast to
                // byte.
                phone.QPHONEMS_UploadSB2MultiImage(
                                            swDirectoryName,
                                            this.sARMPRGFileName,
                                            this.sPartitionFileName,
                                            this.sDeviceBootLoader_FileName,
                                            this.sQFailSafeBootLoader_FileName,
                                            this.sOSBootLoader_FileName,
                                            this.sModem_FileName,
                                            this.sApps_FileName,
                                            this.sAppsBootLoader_FileName,
                                            this.sWinMobile_FileName,
                                            this.sDSP1FileName,
                                            this.sDSP2FileName,
                                            this.sMBR_FileName,
                                            this.sADSP_FileName,
                                            this.sTrustZone,
                                            this.sRofs1,
                                            this.sRofs2,
                                            this.sRofs3,
                                            this.sCefsModemFileName,
                                            
                                            (byte)bOverridePrtnTable,
                                            (byte)bUseTrustedMode,
                                            (byte)bSkipGoToDownload,
                                            sleepTimeToDOWNLOADmode,
                                            sleepTimeToGOcommand,

                                            ref iError);

                // Zero means the whole SB2 upload succeeded.
                if (iError == 0)
                {
                    UpdateDebugWindow("----------------------Software Download Completed-----------------------------");
                    SwDownloadErrorInfo           = strErrorInfo;
                    QMSLErrorCode                 = (int)iError;
                    
                    // The extra checks prevent a division by zero when the library reported no
                    // bytes or no time.
                    if (this.calculateThroughput == SelectOption.Yes && totalFilesSizeBytes > 0 && totalTimeSpentInMilliSecs > 0)
                    {
                        const double SIZEINBYTES_TO_KBYTES = 1024;
                        const double TIMEINSECS_TO_MSECS = 1000.00;

                        // Example: 1,048,576 bytes / 1024 = 1024 KB, and 2000 ms / 1000 = 2 s,
                        // giving 512 KB per second.
                        double totalFilesSizeKB = totalFilesSizeBytes / SIZEINBYTES_TO_KBYTES;
                        double totalTimespentInSecs = totalTimeSpentInMilliSecs / TIMEINSECS_TO_MSECS;
                        this.swDownloadThroughput = totalFilesSizeKB / totalTimespentInSecs;
                        UpdateDebugWindow("TotalNumOfFiles: " + totalNumOfFiles.ToString());
                        UpdateDebugWindow("TotalFilesSizeBytesKB: " + totalFilesSizeKB.ToString());
                        UpdateDebugWindow("TotalTimeSpentInSecs: " + totalTimespentInSecs.ToString());
                        UpdateDebugWindow("Throughput KB/Secs: " + swDownloadThroughput.ToString() + "KB/Sec");
                    }
                    return true;
                }
                else
                {
                    // The failure code, the error text and the callback log are all kept for the
                    // caller. Here the text and the decoded code are logged on separate lines.
                    QMSLErrorCode = (int)iError;

                    phone.GetLastSoftwareDownloadErrorInfo(ref strErrorInfo);
                    UpdateDebugWindow("Failed to program the device: " + strErrorInfo);
                    UpdateDebugWindow("ErrorCode: " + DisplayInfoOnSwDownloadErrorCode(QMSLErrorCode));
                    SwDownloadErrorInfo = strErrorInfo; 
                    RecordCallBacks(out sCallBackInfo);
                    return false;
                }
            }
            catch (Exception ee)
            {
                // Exceptions from the phone call land here. The messages are prefixed with
                // "Exception:" in the debug window.
                isException = true;
                Verify_Error_Type(isException);
                UpdateDebugWindow("Exception: " + ee.Message);
                RecordCallBacks(out sCallBackInfo);
                return false;
            }
            finally
            {
                // The elapsed seconds are recorded on every path out of the try block, including a
                // failed connection check.
                DateTime EndTime   = DateTime.Now;
                TimeSpan ts        = EndTime.Subtract(StartTime);
                this.SwDownloadTestTime = ts.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + ts.TotalSeconds.ToString());
            }
        }
       
        /// <summary>
        /// Only switches the device into download mode, with no images. No timer or throughput is
        /// involved, so SwDownloadTestTime is not updated.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SwitchToDownloadMode()
        {
            // Cleared on entry, and set only when the phone object is missing.
            SwDownloadErrCode = 0;
            bool isException = false;

            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode;
                Verify_Error_Type(isException);
                return false;
            }

            UpdateDebugWindow(@"------------------------QPHONEMS_SwitchToDownloadMode------------------------" + "\r\n"); 
            string strErrorInfo = "";
            uint iError = 0;

            // Converted outside the try block; for example, 10 seconds becomes 10000 ms passed to
            // the switch call.
            int sleepTimeToDOWNLOADmode = iSleepTimeToDOWNLOADmode * 1000;

            try
            {
                // The result arrives through iError, and zero means the device switched.
                phone.QPHONEMS_SwitchToDownloadMode(sleepTimeToDOWNLOADmode, ref iError);

                if (iError == 0)
                {
                    UpdateDebugWindow("----------------------Switched to download mode successfully-----------------------------");
                    // Zero is stored on success, so QMSLErrorCode no longer holds an earlier
                    // failure after this step passes.
                    QMSLErrorCode = (int)iError;
                    return true;
                }
                else
                {
                    // On failure, the code, the fetched error text and the callback log are kept
                    // just as in the upload tests.
                    QMSLErrorCode = (int)iError;

                    phone.GetLastSoftwareDownloadErrorInfo(ref strErrorInfo);
                    UpdateDebugWindow("Failed to program the device: " + strErrorInfo);
                    UpdateDebugWindow("ErrorCode: " + DisplayInfoOnSwDownloadErrorCode(QMSLErrorCode));
                    SwDownloadErrorInfo = strErrorInfo;
                    RecordCallBacks(out sCallBackInfo);
                    return false;
                }
            }
            catch (Exception ee)
            {
                // Exceptions are treated the same way as in the uploads, and QMSLErrorCode is left
                // unchanged.
                isException = true;
                Verify_Error_Type(isException);
                UpdateDebugWindow("Exception: " + ee.Message);
                RecordCallBacks(out sCallBackInfo);
                return false;
            }
        }

        /// <summary>
        /// Same as QPHONEMS_SwitchToDownloadMode except that withNopValidation is passed on to the
        /// phone call.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_SwitchToDownloadMode_NopValidationOptional(bool withNopValidation)
        {
            // Cleared on entry, and set only when the phone object is missing.
            SwDownloadErrCode = 0;
            bool isException = false;

            if (phone == null)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode_NopValidationOptional;
                Verify_Error_Type(isException);
                return false;
            }

            UpdateDebugWindow(@"------------------------QPHONEMS_SwitchToDownloadMode_NopValidationOptional------------------------" + "\r\n");
            string strErrorInfo = "";
            uint iError = 0;

            // Seconds become milliseconds, so 3 becomes 3000.
            int sleepTimeToDOWNLOADmode = iSleepTimeToDOWNLOADmode * 1000;

            try
            {
                // The caller's flag reaches the phone call unchanged; this method does not
                // interpret it.
                phone.QPHONEMS_SwitchToDownloadMode_OptionalValidation(sleepTimeToDOWNLOADmode, withNopValidation, ref iError);

                // Zero iError means success; any other value takes the failure path below.
                if (iError == 0)
                {
                    UpdateDebugWindow("----------------------Switched to download mode successfully-----------------------------");
                    QMSLErrorCode = (int)iError;
                    return true;
                }
                else
                {
                    // The failure code, the error text and the callback log are kept as in the
                    // other mode switch.
                    QMSLErrorCode = (int)iError;

                    phone.GetLastSoftwareDownloadErrorInfo(ref strErrorInfo);
                    UpdateDebugWindow("Failed to program the device: " + strErrorInfo);
                    UpdateDebugWindow("ErrorCode: " + DisplayInfoOnSwDownloadErrorCode(QMSLErrorCode));
                    SwDownloadErrorInfo = strErrorInfo;
                    RecordCallBacks(out sCallBackInfo);
                    return false;
                }
            }
            catch (Exception ee)
            {
                // Exception path: Verify_Error_Type gets true, the message is logged and the
                // callbacks are recorded.
                isException = true;
                Verify_Error_Type(isException);
                UpdateDebugWindow("Exception: " + ee.Message);
                RecordCallBacks(out sCallBackInfo);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_Sahara_SetImageTransferMode(out ulong Version, int SaharaHelloRead_Timeout)
        {
            // Version is set to zero first, so the out parameter has a defined value even when the
            // phone call throws.
            Version = 0;

            UpdateDebugWindow(@"------------------------QPHONEMS_Sahara_SetImageTransferMode------------------------" + "\r\n"); 
            try
            {
                // The timeout is taken in seconds and passed in milliseconds, so 5 becomes 5000.
                SaharaHelloRead_Timeout = SaharaHelloRead_Timeout * 1000;

                // Version is filled through ref by the phone call. This step has no phone null
                // check; a null phone throws, which the catch block turns into false.
                phone.QPHONEMS_Sahara_SetImageTransferMode(ref Version, SaharaHelloRead_Timeout);
                return true;
            }
            catch (Exception ee)
            {
                // Only the message is logged. This step sets no error-code fields and records no
                // callbacks.
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHoseNOP()
        {
            UpdateDebugWindow(@"------------------------QPHONEMS_FireHoseNOP------------------------" + "\r\n");  
            try
            {
                // Success means the call returned without throwing; this step checks no error
                // code.
                phone.QPHONEMS_FireHoseNOP();
                UpdateDebugWindow("\r\nFireHose NOP Sent successfully!");
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_EnableSkipStorageInit_FireHose(bool enabled)
        {
            UpdateDebugWindow(@"------------------------QPHONEMS_EnableSkipStorageInit_FireHose------------------------" + "\r\n");  

            
            try
            {
                // The flag is logged before the call, so the requested value appears in the debug
                // window even when the call fails.
                UpdateDebugWindow("\r\nEnabled = " + enabled.ToString());
                // The flag is passed through unchanged, and failure is detected only by an
                // exception.
                phone.QPHONEMS_EnableSkipStorageInit_FireHose(enabled);
                UpdateDebugWindow("\r\nFirehose enalbe\\disable skip storage init successfully !");
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHoseConfigure(string MaxPayloadSizeInBytes, 
                                               string memory_name, 
                                               string target_name,
                                               string AckPacketNumber,
                                               bool bUseAckRawDataAttr,
                                               bool bUseSkipWriteAttr,
                                               bool bUseAlwaysValidateAttr,
                                               bool bUseVerboseAttr,
                                               bool bUseAckRawDataEveryNumPackets)
        {
            UpdateDebugWindow(@"------------------------QPHONEMS_FireHoseConfigure------------------------" + "\r\n");  
            
            try
            {
                // Every configuration value is logged before sending. The payload size and the ack
                // packet number stay strings and are not parsed or range-checked here.
                UpdateDebugWindow("\r\nMaxPayloadSizeinBytes = " + MaxPayloadSizeInBytes +
                                   "\r\n memory_name = " + memory_name + "\r\ntarget_name = " + target_name +
                                   "\r\nAackPacketNumber = " + AckPacketNumber + "\r\nbUseAckRawDataAttr = " + bUseAckRawDataAttr +
                                   "\r\nbUseSkipWriteAttr = " + bUseSkipWriteAttr + 
                                   "\r\nbUseAlwaysValidateAttr = " + bUseAlwaysValidateAttr +
                                   "\r\nbUseVerboseAttr = "        + bUseVerboseAttr +
                                   "\r\nbUseAckRawDataEveryNumPackets = " + bUseAckRawDataEveryNumPackets);
                // All nine values reach the phone call exactly as received. Success is judged only
                // by the absence of an exception.
                phone.QPHONEMS_FireHoseConfigure(MaxPayloadSizeInBytes,
                                                 memory_name,
                                                 target_name,
                                                 AckPacketNumber,
                                                 bUseAckRawDataAttr,
                                                 bUseSkipWriteAttr,
                                                 bUseAlwaysValidateAttr,
                                                 bUseVerboseAttr,
                                                 bUseAckRawDataEveryNumPackets);
                UpdateDebugWindow("\r\nFirehose configure packet sent successfully !");
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        /// <summary>
        /// Test which uses skip file option available in firehose
        /// It will allow selective partition(s) to be skipped during the download operation
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles()
        {
            // The skipFiles field is logged first and then passed unchanged as one comma-delimited
            // string.
            UpdateDebugWindow(@"------------------------QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles------------------------" + "\r\n");
            UpdateDebugWindow(string.Format("SkipFiles: {0} \r\n\r\n ", this.skipFiles));
            try
            {
                // Any exception returns false, and otherwise the method falls through to return
                // true after the try block.
                phone.QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles(skipFiles);
            }
            catch (Exception e)
            {
                UpdateDebugWindow("Exception: " + e.Message);
                return false;
            }
            return true;
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHoseCreateDigestXmlForFlatBuild(string strRawProgramFilePath, string strDigestXmlDirectory = "")
        {
            // Builds a SHA-256 digest XML for every image listed in a rawprogram file and saves it
            // as a .digest file.
            UpdateDebugWindow(@"------------------------QPHONEMS_FireHoseCreateDigestXmlForFlatBuild------------------------" + "\r\n");             
            try
            {
                string strBuildDirectory;                
                // The build folder comes from the BINARY_IMAGE_FOLDER_PATH global variable, and a
                // folder that does not exist stops the step with false.
                QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out strBuildDirectory);
                if (Directory.Exists(strBuildDirectory) != true)
                {
                    UpdateDebugWindow("Build directory does not exists !" + strBuildDirectory);
                    return false;
                }

                // A bare file name has an empty directory part and is joined to the build folder;
                // for example, "rawprogram0.xml" becomes the build folder plus "rawprogram0.xml".
                // A name that includes a folder is used as given.
                string strDirectory = Path.GetDirectoryName(strRawProgramFilePath);
                if (strDirectory.Length == 0)
                {
                    strRawProgramFilePath = Path.Combine(strBuildDirectory, strRawProgramFilePath);
                }

                // The existence check runs on the resolved path, whichever of the two forms it
                // took.
                if (File.Exists(strRawProgramFilePath) != true)
                {
                    UpdateDebugWindow(String.Format("RawProgram File {0} does not exist!", strRawProgramFilePath));
                    return false;
                }

                // The parser reads the rawprogram file set just below; the partition type decides
                // which file-name list is used.
                RawProgramParser.RawProgram rp                      = new RawProgramParser.RawProgram();
                rp.RawProgramFile                                   = strRawProgramFilePath;
                List<string> sImageFilesToDownload                  = null;
                RawProgramParser.RawProgram.PARTITION_TYPE partitionType = rp.GetPartitionType();
                // A NULL partition type is thrown as an exception, so the catch block logs
                // "Invalid Partition Type" and returns false.
                if (partitionType == RawProgramParser.RawProgram.PARTITION_TYPE.PARTITION_TYPE_NULL)
                {
                    throw new Exception("Invalid Partition Type");
                }

                // eMMC files use GetFileNames; every other non-NULL type uses GetNANDFileNames
                // with that type.
                if (partitionType == RawProgramParser.RawProgram.PARTITION_TYPE.PARTITION_TYPE_EMMC)
                {
                    rp.GetFileNames(out sImageFilesToDownload);
                }
                else
                {
                    rp.GetNANDFileNames(out sImageFilesToDownload, partitionType);
                }

                // The images are hashed relative to this folder, and by default the digest is
                // saved here too.
                string sRawProgramFileDirectory = Path.GetDirectoryName(strRawProgramFilePath);
                // The output document has a single root element named data, with one child per
                // image.
                XmlDocument xmlDoc               = new XmlDocument();
                XmlElement xmlRoot               = xmlDoc.CreateElement("data");
                xmlDoc.AppendChild(xmlRoot);

                foreach (string strImageFileName in sImageFilesToDownload)
                {
                    // Filled through ref by the hash call below, and written unchanged as the
                    // digest attribute.
                    string strSHA256HashTotalBytes = "";
                    // Each image path is relative to the rawprogram file's own folder, not the
                    // build folder.
                    phone.QPHONEMS_HashFileSHA256(Path.Combine(sRawProgramFileDirectory, strImageFileName), 512, 0, 0, ref strSHA256HashTotalBytes);                    

                    // Each image gets one getsha256digest element. Its filename is the name as
                    // listed in the rawprogram file, not the combined path.
                    XmlElement msgSHA256ComputeElementNode       = xmlDoc.CreateElement("getsha256digest");                    

                    XmlAttribute msgSHA256FileName               = xmlDoc.CreateAttribute("filename");
                    msgSHA256FileName.Value                      = strImageFileName;                    
                    msgSHA256ComputeElementNode.Attributes.Append(msgSHA256FileName);

                    XmlAttribute msgSHA256Digest                 = xmlDoc.CreateAttribute("digest");
                    msgSHA256Digest.Value                        = strSHA256HashTotalBytes;                    
                    msgSHA256ComputeElementNode.Attributes.Append(msgSHA256Digest);

                    xmlRoot.AppendChild(msgSHA256ComputeElementNode);
                }
                // An empty strDigestXmlDirectory saves next to the rawprogram file. For example,
                // rawprogram0.xml gives rawprogram0.digest in the same folder.
                if (strDigestXmlDirectory == "")
                {
                    xmlDoc.Save(Path.Combine(sRawProgramFileDirectory, Path.GetFileNameWithoutExtension(strRawProgramFilePath)) + ".digest");
                }
                else
                {
                    // Otherwise the same base name plus ".digest" is written into the given
                    // directory.
                    xmlDoc.Save(Path.Combine(strDigestXmlDirectory, Path.GetFileNameWithoutExtension(strRawProgramFilePath)) + ".digest");
                }
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_FireHoseSetDigestFromXml(string digestfile)
        {
            // Reads a digest XML and sends its file-name and SHA-256 pairs to the phone object in
            // batches of at most MAX_IMAGE_DIGEST_ENTRY.
            UpdateDebugWindow(@"------------------------QPHONEMS_FireHoseSetDigestFromXml------------------------" + "\r\n");             
            try
            {
                string strBuildDirectory;
                // The build folder must exist, even when the digest path already includes its own
                // folder.
                QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out strBuildDirectory);
                if (Directory.Exists(strBuildDirectory) != true)
                {
                    UpdateDebugWindow("Build directory does not exists !" + strBuildDirectory);
                    return false;
                }

                // A bare file name is resolved against the build folder, as in the digest-creation
                // step.
                string strDirectory = Path.GetDirectoryName(digestfile);
                if (strDirectory.Length == 0)
                {
                    digestfile = Path.Combine(strBuildDirectory, digestfile);
                }

                if (File.Exists(digestfile) != true)
                {
                    UpdateDebugWindow(String.Format("Digest File {0} does not exist!", digestfile));
                    return false;
                }

                // One array of MAX_IMAGE_DIGEST_ENTRY slots is reused for every batch, and
                // iNumOfFileHashEntry counts the filled slots.
                Phone.SWDL_UserPartitionHashList fileHashList = new Phone.SWDL_UserPartitionHashList();                
                fileHashList.iNumOfFileHashEntry              = 0;
                fileHashList.pFileHashList                    = new Phone.SWDL_UserPartitionHash[MAX_IMAGE_DIGEST_ENTRY];
                XmlDocument xmlDoc                           = new XmlDocument();
                // With no resolver, loading the file does not fetch any external resources it
                // refers to.
                xmlDoc.XmlResolver                           = null;
                xmlDoc.Load(digestfile);
                                
                // Collects every getsha256digest element at any depth, in document order.
                XmlNodeList nodelist = xmlDoc.GetElementsByTagName("getsha256digest");

                foreach (XmlNode node in nodelist)
                {
                    // A full batch is sent before the next entry is stored, and the count restarts
                    // at zero. For example, with a limit of 10 and 25 elements, batches of 10 and
                    // 10 are sent here and the last 5 at the end. With exactly 10 elements,
                    // nothing is sent here and all 10 go in the final call.
                    if (fileHashList.iNumOfFileHashEntry >= MAX_IMAGE_DIGEST_ENTRY)
                    {
                        phone.QPHONEMS_FireHoseSetBuildValidationDigest(fileHashList);
                        fileHashList.iNumOfFileHashEntry = 0;
                    }

                    XmlNode attr                    = null;
                    XmlAttributeCollection attrlist = null;                    
                    attrlist                        = node.Attributes;                    
                    // If an attribute is missing or empty, that field of the slot is not written,
                    // but the entry is still counted.
                    if (attrlist != null)
                    {
                        attr = attrlist.GetNamedItem("filename");
                        if (attr != null && attr.Value.Length > 0)
                        {                            
                            fileHashList.pFileHashList[fileHashList.iNumOfFileHashEntry].ImageFileName = attr.Value;
                        }

                        attr = attrlist.GetNamedItem("digest");
                        if (attr != null && attr.Value.Length > 0)
                        {
                            // Only the first 64 characters are kept, which is the length of a hex
                            // SHA-256 digest. A shorter digest throws, so the method returns false
                            // even if earlier batches were already sent.
                            fileHashList.pFileHashList[fileHashList.iNumOfFileHashEntry].SHA256Hash = attr.Value.Substring(0, 64);
                        }
                        fileHashList.iNumOfFileHashEntry++;
                    }
                }
                // The final call always runs, even with zero entries, such as a file with no
                // getsha256digest elements.
                phone.QPHONEMS_FireHoseSetBuildValidationDigest(fileHashList);
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcImage_FireHose(string rawprogramfile, string patchfile, out float imageSizeInMB, out float throughput)
        {    
            // Both out values start at zero, so the caller gets zeros on every early return and on
            // exceptions.
            imageSizeInMB = 0;   
            throughput = 0;
            UpdateDebugWindow(@"------------------------QPHONEMS_UploadEmmcImage_FireHose------------------------" + "\r\n");
            try
            {
                string strBuildDirectory;
                // The build folder must exist before either input file is resolved.
                QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out strBuildDirectory);
                if (Directory.Exists(strBuildDirectory) != true)
                {
                    UpdateDebugWindow("Build directory does not exists !" + strBuildDirectory);
                    return false;
                }

                // check rawprogramfile            
                string strDirectory = Path.GetDirectoryName(rawprogramfile);
                // Only a bare file name is joined to the build folder and checked for existence
                // here. A path with a folder goes straight to the phone call unchecked.
                if (strDirectory.Length == 0)
                {
                    rawprogramfile = Path.Combine(strBuildDirectory, rawprogramfile);
                    if (File.Exists(rawprogramfile) != true)
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile));
                        return false;
                    }
                }

                // check patchfile
                strDirectory = Path.GetDirectoryName(patchfile);
                // The patch file goes through the same bare-name resolution and existence check as
                // the rawprogram file.
                if (strDirectory.Length == 0)
                {
                    patchfile = Path.Combine(strBuildDirectory, patchfile);
                    if (File.Exists(patchfile) != true)
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile));
                        return false;
                    }
                }

                // The phone call fills the image size in MB and the throughput through ref. Both
                // are logged and returned to the caller.
                phone.QPHONEMS_UploadEmmcImage_FireHose(rawprogramfile, patchfile, ref imageSizeInMB, ref throughput);
                UpdateDebugWindow("\r\n imageSizeInMB = " + imageSizeInMB);
                UpdateDebugWindow("\r\n throughput = " + throughput);
                UpdateDebugWindow("\r\nFiles programmed successfully into the device in Firehose");
                return true;
            }
            catch (Exception ee)
            {
                UpdateDebugWindow(ee.Message);
                return false;
            }
        }
    }
}
