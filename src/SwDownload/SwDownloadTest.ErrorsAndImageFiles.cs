/*
 * Connects a test object to the shared QMSL phone, routes the phone's status callbacks to the UI,
 * turns download error codes into readable log lines, and declares the QTM parameters that
 * download tests take in or report back. The constructor picks up the phone, fills the
 * code-to-message dictionary, and then binds both phone events to handlers that forward each
 * message string to UpdateWindowForCallBacks. After a failed step, Verify_Error_Type first asks
 * QMSL for its own last error text. Only when that text is empty does it fall back to
 * SwDownloadErrCode, naming the code through DisplayInfoOnErrorCodes and adding any detail text
 * from error_code_message_map. The properties are written by the QTM kernel according to their
 * In/Out attribute, and the upload steps read the private backing fields they set.
 */
using System;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using System.Management;

////////////////////////////////////   IMPORTANT NOTES TO RUN ON MULTIPLE SIM CARDS  //////////////////////////////////////////////
//OPTION 1) ADD 0x2.0x12.0x24  (USE THIS OPTION IN QTMTESTCASELISTINPUTS EXCEL)
//OPTION 2) ADD SECOND PHONE OBJECT AND MAKE SURE ONLY ONE PHONE IS ENUMERATED IN COM MANAGER

//FOR OPTION 1. PROPER FORMAT TO RUN THE TEST CASE
// ATIF 1 - RUN THE FIRST TEST CASE TO SET ACTIVE SIM CARD
//EX. 0x2  CHANGE SIM TO SLOT 2
//	  0x1  CHANGE SIM TO SLOT 1
// ATIF 2 - RUN THE SECOND SEQUENCE TO RUN THE SW DOWNLOAD TEST CASE FOR SIM SLOT THAT WAS SET BY FIRST ATIF TESTCASE

namespace SwDownload
{
    /// <summary>
    /// This Class contains the Sw Download parameters
    /// </summary>
    public partial class SwDownloadTest
    {
        private Utility util = new Utility();
        /// <summary>
        /// The one phone object that every event subscription and every error query in this class
        /// goes through; it is assigned once in the constructor.
        /// </summary>
        private QC.QMSLPhone.Phone phone;
        /// <summary>
        /// First-in, first-out store of strings, so items come back out in the order they were
        /// queued.
        /// </summary>
        private Queue<string> callBackCache = new Queue<string>();
        /// <summary>
        /// Created unsignaled, so a WaitOne blocks until some Set call. Each Set releases a single
        /// waiter and then resets the event by itself.
        /// </summary>
        private AutoResetEvent m_ADBEvent = new AutoResetEvent(false);
        /// <summary>
        /// Starts as an empty string rather than null, so it can be appended to or measured before
        /// any output has been captured.
        /// </summary>
        private string fastbootOutput = "";
        /// <summary>
        /// Filled by Initialize_SwDownload_ErrorCode_Dictionary in the constructor.
        /// Verify_Error_Type reads it only after a ContainsKey check, so a code with no entry just
        /// produces no detail line.
        /// </summary>
        Dictionary<SwDownloadErrorCodes, string> error_code_message_map = new Dictionary<SwDownloadErrorCodes, string>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SwDownloadTest" /> class.
        /// </summary>
        public SwDownloadTest()
        {
            // Read from the static PhoneInstance property rather than constructed here. If that
            // property returns the same object each time, every SwDownloadTest works with the same
            // phone and the same events.
            phone = QC.QMSLPhone.Phone.PhoneInstance;
            //Populates the Error Code Hash
            Initialize_SwDownload_ErrorCode_Dictionary();
            // Unsubscribing before subscribing means handlers from this object are not attached
            // twice. The empty catch swallows anything the remove accessors throw, so the
            // subscriptions below still run.
            try
            {
                // Removal matches delegates by method and target object. A handler bound to a
                // different SwDownloadTest instance is not matched by this line.
                phone.OnSwDownloadEvent -= new QC.QMSLPhone.Phone.SwDownloadEventHandler(phone_OnSwDownloadEvent);
                phone.OnNvEvent -= new QC.QMSLPhone.Phone.NvEventHandler(phone_OnNvEvent);
            }
            catch
            {
            }
            // From here on, every download progress string the phone raises reaches
            // phone_OnSwDownloadEvent.
            phone.OnSwDownloadEvent += new QC.QMSLPhone.Phone.SwDownloadEventHandler(phone_OnSwDownloadEvent);
            // NV operation messages are subscribed the same way and end up on the same UI path as
            // download messages.
            phone.OnNvEvent += new QC.QMSLPhone.Phone.NvEventHandler(phone_OnNvEvent);
        }


        /// <summary>
        /// Passes the raw NV message text through unchanged; the sender is ignored.
        /// </summary>
        void phone_OnNvEvent(object sender, string information)
        {
            //Updates UI about the Current Message Processed by Phone Object
            UpdateWindowForCallBacks(information);
        }

        /// <summary>
        /// Same forwarding as phone_OnNvEvent, so the UI sees download and NV callbacks interleaved
        /// in the order the phone raises them.
        /// </summary>
        void phone_OnSwDownloadEvent(object sender, string information)
        {
            //Updates UI about the Current Message Processed by Phone Object
            UpdateWindowForCallBacks(information);
        }


        /// <summary>
        /// Routine used to Display Information Regarding the Ec Code Received
        /// </summary>
        private string DisplayInfoOnErrorCodes(SwDownloadErrorCodes errorCode)
        {
            // Stays empty for any code that has no case below, so callers receive "" instead of an
            // exception for an unrecognised code.
            string displayError = "";
            // Each case maps an enum member to the text of that member's own name. For example,
            // SwDownloadErrorCodes.SWDOWNLOAD_FAIL_RESET yields "SWDOWNLOAD_FAIL_RESET". A member
            // added to the enum without a matching case here will show up as an empty name in the
            // logs.
            switch (errorCode)
            {
                // Connection and port failures come first, followed by QPHONEMS phone-object
                // failures, file and directory checks, NV and QCN operations, reset and token
                // steps, fastboot commands, process timeouts, and the remaining test-flow codes.
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_CONNECT_PHONE_ConnectToPhone_Simple: displayError = "SWDOWNLOAD_FAIL_TO_CONNECT_PHONE_ConnectToPhone_Simple"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_IsPhoneConnected: displayError = "SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_IsPhoneConnected"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer: displayError = "SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_ConnectToServer: displayError = "SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_ConnectToServer"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_CONNECT_TO_SERVER: displayError = "SWDOWNLOAD_FAIL_CONNECT_TO_SERVER"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_INFO_IS_NULL: displayError = "SWDOWNLOAD_FAIL_PORT_INFO_IS_NULL"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_PORT_INFORMATION: displayError = "SWDOWNLOAD_FAIL_NO_PORT_INFORMATION"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVER: displayError = "SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVER"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVERS: displayError = "SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVERS"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_SB2MultiImageUpload: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_SB2MultiImageUpload"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_CORRECTLY: displayError = "SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_CORRECTLY"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1BootLoader: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1BootLoader"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1MultiImage: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1MultiImage"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB2MultiImage: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB2MultiImage"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode_NopValidationOptional: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode_NopValidationOptional"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop_WithRetries: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop_WithRetries"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadEmmcUserParitionImage: displayError = "SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadEmmcUserParitionImage"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BUILD_DIRECTORY_DOES_NOT_EXIST: displayError = "SWDOWNLOAD_FAIL_BUILD_DIRECTORY_DOES_NOT_EXIST"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PARTITION_IMAGE_FILE_DOES_NOT_EXIST: displayError = "SWDOWNLOAD_FAIL_PARTITION_IMAGE_FILE_DOES_NOT_EXIST"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_ARMPRG_FILE_DOES_NOT_EXIST: displayError = "SWDOWNLOAD_FAIL_ARMPRG_FILE_DOES_NOT_EXIST"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_SET_TARGET_MULTISIM: displayError = "SWDOWNLOAD_FAIL_UNABLE_TO_SET_TARGET_MULTISIM"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_SET_CURRENT_SUBSCRIPTION_INDEX: displayError = "SWDOWNLOAD_FAIL_UNABLE_TO_SET_CURRENT_SUBSCRIPTION_INDEX"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_FIND_NV_DEFINITION_FILE: displayError = "SWDOWNLOAD_FAIL_UNABLE_TO_FIND_NV_DEFINITION_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_LOAD_FROM_MOBILE: displayError = "SWDOWNLOAD_FAIL_NV_LOAD_FROM_MOBILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_QCN_FILE_NOT_FOUND: displayError = "SWDOWNLOAD_FAIL_QCN_FILE_NOT_FOUND"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_WRITE_TO_MOBILE: displayError = "SWDOWNLOAD_FAIL_NV_WRITE_TO_MOBILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_VERSION: displayError = "SWDOWNLOAD_FAIL_PHONE_VERSION"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_COMPILE_DATE: displayError = "SWDOWNLOAD_FAIL_COMPILE_DATE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UPLOAD_HEX_FILE: displayError = "SWDOWNLOAD_FAIL_UPLOAD_HEX_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DOWNLOAD_CEFS_FILE: displayError = "SWDOWNLOAD_FAIL_DOWNLOAD_CEFS_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_RESET: displayError = "SWDOWNLOAD_FAIL_RESET"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_STRMDOWNLOAD_RESET: displayError = "SWDOWNLOAD_FAIL_STRMDOWNLOAD_RESET"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DLOAD_RESET: displayError = "SWDOWNLOAD_FAIL_DLOAD_RESET"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_SET_TOKEN: displayError = "SWDOWNLOAD_FAIL_TO_SET_TOKEN"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_PORT: displayError = "SWDOWNLOAD_FAIL_TO_FIND_PORT"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_GREATER_THAN_ZERO: displayError = "SWDOWNLOAD_FAIL_PORT_NOT_GREATER_THAN_ZERO"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_UploadAPImageUsingFastboot: displayError = "SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_UploadAPImageUsingFastboot"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_UploadAPImageUsingFastboot: displayError = "SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_UploadAPImageUsingFastboot"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_APIMAGE_TOOL_DIRECTORY_UploadAPImageUsingFastboot: displayError = "SWDOWNLOAD_FAIL_NO_APIMAGE_TOOL_DIRECTORY_UploadAPImageUsingFastboot"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_EMPTY_COMMA_DELIMITED_FILE_UploadAPImageUsingFastboot: displayError = "SWDOWNLOAD_FAIL_EMPTY_COMMA_DELIMITED_FILE_UploadAPImageUsingFastboot"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_FILE_NAMES: displayError = "SWDOWNLOAD_FAIL_TO_GET_FILE_NAMES"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot: displayError = "SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootFlashCommand: displayError = "SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootFlashCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootFlashCommand: displayError = "SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootFlashCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootRebootCommand: displayError = "SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootRebootCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootRebootCommand: displayError = "SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootRebootCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT: displayError = "SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootRawCommand: displayError = "SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootRawCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootRawCommand: displayError = "SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootRawCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootEraseCommand: displayError = "SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootEraseCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_PARTITION_NAME_PROVIDED: displayError = "SWDOWNLOAD_FAIL_INCORRECT_PARTITION_NAME_PROVIDED"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootEraseCommand: displayError = "SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootEraseCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_FastbootEraseCommand: displayError = "SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_FastbootEraseCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand_StandardOut: displayError = "SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand_StandardOut"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand_StandardOut: displayError = "SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand_StandardOut"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand: displayError = "SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand: displayError = "SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_FILE: displayError = "SWDOWNLOAD_FAIL_TO_FIND_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS: displayError = "SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_MODEM_FILE: displayError = "SWDOWNLOAD_FAIL_TO_FIND_CEFS_MODEM_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_PARTITION_FILE: displayError = "SWDOWNLOAD_FAIL_TO_FIND_CEFS_PARTITION_FILE"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PORT: displayError = "SWDOWNLOAD_FAIL_DELAY_BASED_ON_PORT"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PANEL: displayError = "SWDOWNLOAD_FAIL_DELAY_BASED_ON_PANEL"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_FACTORY_IMAGE_DOWNLOAD: displayError = "SWDOWNLOAD_FAIL_FACTORY_IMAGE_DOWNLOAD"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UPDATE_TEST_RUN_PROCESS: displayError = "SWDOWNLOAD_FAIL_UPDATE_TEST_RUN_PROCESS"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_QMSL_LOGGIN: displayError = "SWDOWNLOAD_FAIL_QMSL_LOGGIN"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_SEND_DEFAULT_SPC: displayError = "SWDOWNLOAD_FAIL_SEND_DEFAULT_SPC"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BACKUPNVFROMMOBILETOQCN: displayError = "SWDOWNLOAD_FAIL_BACKUPNVFROMMOBILETOQCN"; break;
                case SwDownloadErrorCodes.SWDOWNLOAD_FAIL_CHECKDEVICESTATUS: displayError = "SWDOWNLOAD_FAIL_CHECKDEVICESTATUS"; break;
            }
            // Returns either the matched name or the empty default; there is no separate failure
            // signal.
            return displayError;
        }


        /// <summary>
        /// Verifies the type of the error.
        /// </summary>
        /// <param name="swdl_info_flag">Whether to store the QMSL error information.</param>
        private void Verify_Error_Type(bool swdl_info_flag)
        {
            // Starts empty and is passed by ref so that GetLastSoftwareDownloadErrorInfo can fill
            // it. A length of zero afterwards is taken to mean QMSL has nothing to report.
            string ret_string = "";
            // Asks the phone for the text of the last software download error it recorded. This
            // must happen before SwDownloadErrCode is consulted, because a non-empty result takes
            // priority.
            phone.GetLastSoftwareDownloadErrorInfo(ref ret_string);
            // When QMSL reports text, the numeric SwDownloadErrCode path below is skipped
            // entirely, even if that code is non-zero.
            if (ret_string.Length > 0)
            {
                // Logged regardless of swdl_info_flag; the flag controls only whether the text is
                // also published as an output parameter.
                UpdateDebugWindow("QMSL LastSoftwareDownloadErrorInfo: " + ret_string);
                if (swdl_info_flag)
                {
                    // Copies the QMSL text into the SwDownloadErrorInfo Out parameter. With the
                    // flag off, that parameter keeps whatever value it had before.
                    this.SwDownloadErrorInfo = ret_string;
                }
            }
            else
            {
                // A code of zero is treated as no error, so nothing is logged in that case.
                if (SwDownloadErrCode != 0)
                {
                    // The int is cast straight to the enum. No numeric string is built with a
                    // space, so the line reads "Error" immediately followed by the digits and then
                    // a space. A value with no case in DisplayInfoOnErrorCodes ends with just that
                    // trailing space.
                    UpdateDebugWindow("Error" + SwDownloadErrCode + " " + DisplayInfoOnErrorCodes((SwDownloadErrorCodes)SwDownloadErrCode));

                    // Stays empty when the dictionary has no entry for the code; in that case
                    // nothing further is written.
                    String error_details = "";
                    // Checking first avoids the KeyNotFoundException that the dictionary indexer
                    // throws for a missing key.
                    if (error_code_message_map.ContainsKey((SwDownloadErrorCodes)SwDownloadErrCode))
                    {
                        error_details = error_code_message_map[(SwDownloadErrorCodes)SwDownloadErrCode];
                        // The leading newline puts the detail message on its own line below the
                        // "Error" line.
                        UpdateDebugWindow("\n" + error_details);
                    }
                }
            }
        }


        #region API

        /// <summary>
        /// Gets or sets the error information.
        /// </summary>
        /// <value>The error information.</value>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "ConnectToServer", Description = "", DefaultValue = "", NumberOfElements = 1)]
        public string ErrorInfo { get { return errorInfo; } set { errorInfo = value; } }

        /// <summary>
        /// Set-only In parameter: QTM writes the build directory, and the upload tests named in
        /// TestList read it through swDirectoryName. The default points at C:\Test\.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload,UploadHexFile, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"C:\Test\", Description = "Directory that contains the image files", NumberOfElements = 1)]
        public string SwDirectoryName { set { swDirectoryName = value; } }

        /// <summary>
        /// Backing field for ErrorInfo, the Out parameter reported by the ConnectToServer test. It
        /// is null until something assigns it.
        /// </summary>
        private string errorInfo;

        /// <summary>
        /// Holds the directory given through SwDirectoryName. It remains null until QTM or a caller
        /// sets the property.
        /// </summary>
        private string swDirectoryName;

        /// <summary>
        /// Sets the calculate throughput flag.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadSB1MultiImage", DefaultValue = "No", Description = "Should calculate throughput or not", NumberOfElements = 1)]
        public SelectOption CalculateThroughput { set { calculateThroughput = value; } }

        /// <summary>
        /// Set through CalculateThroughput. Until that happens it holds SelectOption's zero value,
        /// whichever member that is.
        /// </summary>
        SelectOption calculateThroughput;

        /// <summary>
        /// Reported through SwDownloadThroughput, described as KB/Secs across all .mbn files. As a
        /// double field it starts at 0.
        /// </summary>
        private double swDownloadThroughput;
        /// <summary>
        /// Gets or sets the throughput.
        /// </summary>
        /// <value>The throughput.</value>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadSB1MultiImage", DefaultValue = "", Description = "Throughput of all .mbn files KB/Secs", NumberOfElements = 1)]
        public double SwDownloadThroughput { get { return swDownloadThroughput; } set { swDownloadThroughput = value; } }

        /// <summary>
        /// Total download time in seconds, reported through SwDownloadTestTime. It starts at 0
        /// until a download step writes it.
        /// </summary>
        private double swDownloadTestTime;
        /// <summary>
        /// Gets or sets the time range.
        /// </summary>
        /// <value>The time range.</value>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadSB1MultiImage", DefaultValue = "", Description = "Total downloadtime in seconds", NumberOfElements = 1)]
        public double SwDownloadTestTime { get { return swDownloadTestTime; } set { swDownloadTestTime = value; } }

        #endregion
        #region SBL1-SB2 API for all images

        /// <summary>
        /// In this code it is written only by Verify_Error_Type, and only when QMSL returned
        /// non-empty text and the flag was true. It is null until then.
        /// </summary>
        private string sSwDownloadErrorInfo;
        /// <summary>
        /// Reerieves the Last Error which occured in SW Download 
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "QPHONEMS_UploadSB2MultiImage, QPHONEMS_UploadSB1MultiImage", Description = "Error reterived if download fails", DefaultValue = "", NumberOfElements = 1)]
        public string SwDownloadErrorInfo { get { return sSwDownloadErrorInfo; } set { sSwDownloadErrorInfo = value; } }

        /// <summary>
        /// Out parameter for the QPHONEMS upload tests and DLoadVersionReq; it starts as null.
        /// </summary>
        private string sCallBackInfo;
        /// <summary>
        /// Retrieves the Call Backs processed by the Phone Object.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "QPHONEMS_UploadSB2MultiImage, QPHONEMS_UploadSB1MultiImage, DLoadVersionReq", Description = "Error reterived if download fails", DefaultValue = "", NumberOfElements = 1)]
        public string CallBackInfo { get { return sCallBackInfo; } set { sCallBackInfo = value; } }

        /// <summary>
        /// Out parameter for the QMSL error code of a failed download; as an int field it starts at
        /// 0.
        /// </summary>
        private int iQMSLErrorCode;
        /// <summary>
        /// Reerieves the QMSL Error Code Regarding Download Error.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.Out, TestList = "QPHONEMS_UploadSB2MultiImage, QPHONEMS_UploadSB1MultiImage", Description = "Error Code for Failed sw download", DefaultValue = "", NumberOfElements = 1)]
        public int QMSLErrorCode { get { return iQMSLErrorCode; } set { iQMSLErrorCode = value; } }


        /// <summary>
        /// Partition image name, defaulting to partition.mbn. It is used by the SB2 upload tests
        /// and by UploadCEFSFile.
        /// </summary>
        private string sPartitionFileName;
        /// <summary>
        /// Partition File Name.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage, UploadCEFSFile", DefaultValue = @"partition.mbn", NumberOfElements = 1)]
        public string PartitionFileName { set { sPartitionFileName = value; } }


        /// <summary>
        /// CEFS modem image name, defaulting to cefs_modem.mbn. It is read by UploadCEFSFile and by
        /// both QPHONEMS multi-image uploads.
        /// </summary>
        private string sCefsModemFileName;
        /// <summary>
        /// CEFS Modem File Name.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "UploadCEFSFile,QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadSB1MultiImage", DefaultValue = @"cefs_modem.mbn", NumberOfElements = 1)]
        public string CefsModemFileName { set { sCefsModemFileName = value; } }

        /// <summary>
        /// A SelectOption, not a bool, despite the b prefix. It is set only by the
        /// UseDirectoryPathFromQMSCT In parameter of UploadCEFSFile, with a default of "No".
        /// </summary>
        private SelectOption bUseDirectoryPathFromQMSCT;
        /// <summary>
        /// Selects wheather to use file path from QMSCT.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "UploadCEFSFile", DefaultValue = "No", NumberOfElements = 1)]
        public SelectOption UseDirectoryPathFromQMSCT { set { bUseDirectoryPathFromQMSCT = value; } }


        /// <summary>
        /// Device boot loader image name, defaulting to dbl.mbn, for the SB2 multi-image upload
        /// tests.
        /// </summary>
        private string sDeviceBootLoader_FileName;
        /// <summary>
        /// sets FileName of Device Boot LoaderFileName.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"dbl.mbn", NumberOfElements = 1)]
        public string DeviceBootLoader_FileName { set { sDeviceBootLoader_FileName = value; } }

        /// <summary>
        /// Written through the property spelled QFailSafeBOotLoader_FileName; that property name is
        /// the one QTM sees. The default is fsbl.mbn.
        /// </summary>
        private string sQFailSafeBootLoader_FileName;
        /// <summary>
        /// sets FileName of Failsafe Boot Loader.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"fsbl.mbn", NumberOfElements = 1)]
        public string QFailSafeBOotLoader_FileName { set { sQFailSafeBootLoader_FileName = value; } }

        /// <summary>
        /// OS boot loader image name, defaulting to osbl.mbn, for the SB2 multi-image uploads.
        /// </summary>
        private string sOSBootLoader_FileName;
        /// <summary>
        /// sets FileName of OS Boot Loader.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"osbl.mbn", NumberOfElements = 1)]
        public string OSBootLoader_FileName { set { sOSBootLoader_FileName = value; } }

        /// <summary>
        /// Modem image name, defaulting to amss.mbn, for the SB2 multi-image uploads.
        /// </summary>
        private string sModem_FileName;
        /// <summary>
        /// sets FileName of Modem.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"amss.mbn", NumberOfElements = 1)]
        public string Modem_FileName { set { sModem_FileName = value; } }

        /// <summary>
        /// Apps image name; its QTM default is an empty string rather than a file name.
        /// </summary>
        private string sApps_FileName;
        /// <summary>
        /// sets FileName of Apps.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"", NumberOfElements = 1)]
        public string Apps_FileName { set { sApps_FileName = value; } }

        /// <summary>
        /// Apps boot loader image name. It is listed for both the SB2 and SB1 QPHONEMS uploads, and
        /// its default is empty.
        /// </summary>
        private string sAppsBootLoader_FileName;
        /// <summary>
        /// sets FileName of APPS Boot Loader.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage, QPHONEMS_UploadSB1MultiImage", DefaultValue = @"", NumberOfElements = 1)]
        public string AppsBootLoader_FileName { set { sAppsBootLoader_FileName = value; } }

        /// <summary>
        /// Win Mobile image name for the SB2 uploads, with an empty default.
        /// </summary>
        private string sWinMobile_FileName;
        /// <summary>
        /// sets FileName of Win Mobile.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"", NumberOfElements = 1)]
        public string WinMobile_FileName { set { sWinMobile_FileName = value; } }

        /// <summary>
        /// DSP1 image name. Unlike most of these fields, it is listed only for SB2MultiImageUpload,
        /// not for the QPHONEMS variant; its default is empty.
        /// </summary>
        private string sDSP1FileName;
        /// <summary>
        /// sets FileName of DSP1.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload", DefaultValue = @"", NumberOfElements = 1)]
        public string DSP1FileName { set { sDSP1FileName = value; } }

        /// <summary>
        /// DSP2 image name, listed only for SB2MultiImageUpload, with an empty default.
        /// </summary>
        private string sDSP2FileName;
        /// <summary>
        /// sets FileName of DSP2.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload", DefaultValue = @"", NumberOfElements = 1)]
        public string DSP2FileName { set { sDSP2FileName = value; } }

        /// <summary>
        /// MBR image name for the SB2 uploads, with an empty default.
        /// </summary>
        private string sMBR_FileName;
        /// <summary>
        /// sets FileName of MBR.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"", NumberOfElements = 1)]
        public string MBR_FileName { set { sMBR_FileName = value; } }

        /// <summary>
        /// ADSP image name for the SB2 uploads, with an empty default.
        /// </summary>
        private string sADSP_FileName;
        /// <summary>
        /// sets FileName of ADSP.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage", DefaultValue = @"", NumberOfElements = 1)]
        public string ADSP_FileName { set { sADSP_FileName = value; } }

        /// <summary>
        /// SelectOption switch for SB2MultiImageUpload, defaulting to "No". It is set-only, so it
        /// is read through this field.
        /// </summary>
        private SelectOption bUseEmergDL;
        /// <summary>
        /// To call EmergeDL version of Industrial if is set to true.
        /// </summary>
        [QC.QTMDotNetKernelInterface.QTMParameter(QC.QTMDotNetKernelInterface.ParameterIOType.In, TestList = "SB2MultiImageUpload", DefaultValue = "No", NumberOfElements = 1)]
        public SelectOption UseEmergDL { set { bUseEmergDL = value; } }

        #endregion
    }
}
