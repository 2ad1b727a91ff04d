/*
 * Holds the configuration and progress fields of SwDownloadTest, three size limits, and two C
 * runtime imports that fill and compare byte arrays. It also holds the routine that gives each
 * SwDownloadErrorCodes value readable text in error_code_message_map. The class carries the
 * QTMTestClass attribute from QC.QTMDotNetKernelInterface and is partial, so its other members
 * live in other source parts of the same class. Initialize_SwDownload_ErrorCode_Dictionary adds 72
 * code-to-message pairs, so it has to run before those codes are looked up if their text is to
 * come from here. All fields are per-instance except startTime.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using QC.QMSLPhone;
using QC.QTMDotNetKernelInterface;
using System.Management;

namespace SwDownload
{
    [QTMTestClass]
    public partial class SwDownloadTest
    {
        #region Membervariables
        /// <summary>
        /// Static, so there is one value shared by every SwDownloadTest instance and every thread
        /// that uses the class, not one value per test object.
        /// </summary>
        static DateTime startTime;
        private SelectOption bOverridePrtnTable;
        private SelectOption bUseTrustedMode;
        private string sSPC;
        private SelectOption bClearErrorLog;
        private string sStorageFile;
        private SelectOption bOverrideModelCheck;
        private SelectOption bSkipReset;
        private ArmPrgID armprgID;
        private SelectOption bDoAutoRestoreBackup;
        private string sAutoRestoreBackupName;
        private SelectOption bUploadArmProg;
        private string sHexFileName;
        private SelectOption bUseCustomArmProg;
        private string sARMPRGFileName;
        private string sTrustZone;
        private string sRofs1;
        private string sRofs2;
        private string sRofs3;
        private SelectOption bSkipGoToDownload;
        private string sLocalFile;
        private SelectOption bUseQpst;
        private int iPortNumber;
        private int iComportTimeOut;
        private int iSleepTimeToDOWNLOADmode;
        private int iSleepTimeToGOcommand;
        private String sPriBootLoader_FileName;
        private String sQCSecBootLoader_FileName;
        private String sQCSecBootLoaderHeader_FileName;
        private String sOEMSecBootLoader_FileName;
        private String sOEMSecBootLoaderHeader_FileName;
        private String sModemFileHeader_FileName;
        private String sAppsFileHeader_FileName;
        private String sAppsBootLoaderFileHeader_FileName;
        private string swVersion;
        private string compileDate;
        private string skipFiles;
        private int iSwDownloadErrCode;
        private string fastbootFlashRegular;
        private string fastbootEraseRegular;
        private string fastbootRebootRegular;
        private int totalNumOfFiles;
        /// <summary>
        /// This is a long rather than an int because an int tops out at 2,147,483,647, about 2 GiB
        /// of bytes. Summing three 1 GiB images (3,221,225,472 bytes) would overflow an int but
        /// fits here.
        /// </summary>
        private long totalFilesSizeBytes;
        /// <summary>
        /// Also a long, so a millisecond total is not capped at int's 2,147,483,647 ms, which is
        /// roughly 24.8 days.
        /// </summary>
        private long totalTimeSpentInMilliSecs;
        /// <summary>
        /// These nv fields, efsSyncTimeout and rawprogramfile have no access modifier, so C# makes
        /// them private, the same as the fields above that say so.
        /// </summary>
        int nvID;
        string nvInputValue;
        string nvType;
        string nvOutputValue;
        int nvNumBytes;
        bool nvEfsSync;
        int efsSyncTimeout;
        string rawprogramfile;

        /// <summary>
        /// Constants are fixed at compile time and copied into each use, so a change here takes
        /// effect only after rebuilding. Having no modifier, they are private to SwDownloadTest.
        /// </summary>
        const int MAX_IMAGE_DIGEST_ENTRY = 128;
        const int MAX_EMMC_USER_PARTITION_ENTRY = 10;
        const int MAX_META_BUILD_SEARCH_FILE_ENTRY = 200;

        /// <summary>
        /// Imports memset from the Microsoft C runtime. Cdecl must match the runtime's calling
        /// convention, or on 32-bit x86 the stack is not cleaned up correctly. The array is passed
        /// as a pointer to its first element, so count is in bytes and must not exceed dest.Length,
        /// or memory past the array is overwritten. Only the low 8 bits of c are stored, so 0x1FF
        /// writes 0xFF. The returned IntPtr is the array's address during the call, not a managed
        /// reference.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memset", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl, SetLastError = false)]
        public static extern IntPtr memset(byte[] dest, int c, int count);
        /// <summary>
        /// Compares count bytes as unsigned values and returns zero when they match. Otherwise the
        /// sign comes from the first differing byte, so {1,2} against {1,5} gives a negative
        /// result. count must not exceed either array's length. UIntPtr matches the width of C's
        /// size_t in both 32- and 64-bit processes. With SetLastError false,
        /// Marshal.GetLastWin32Error tells nothing about either import.
        /// </summary>
        [DllImport("msvcrt.dll", EntryPoint = "memcmp", CallingConvention = CallingConvention.Cdecl, SetLastError = false)]
        static extern int memcmp(byte[] b1, byte[] b2, UIntPtr count);

        /// <summary>
        /// Maps each SwDownloadErrorCodes value to its reported text with one Add per code and no
        /// other logic. Most messages name the test or method where the code arises, and codes that
        /// share a test name differ only in the wording before it. Nothing here checks whether a
        /// code is already present, so what a second call does is decided by
        /// error_code_message_map's Add.
        /// </summary>
        private void Initialize_SwDownload_ErrorCode_Dictionary()
        {
            // Connection and port failures from ConnectToPhone_Simple, IsPhoneConnected,
            // ConnectToServer, IdentifyDevicePort and the two disconnect tests. ConnectToServer
            // alone has three codes: port not found, phone not connected, or a general connect
            // failure.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_CONNECT_PHONE_ConnectToPhone_Simple, "Failed to connect phone in the ConnectToPhone_Simple Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_IsPhoneConnected, "Failed, phone not connected in the IsPhoneConnected Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer, "Failed, port not found in the ConnectToServer Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_ConnectToServer, "Failed, phone not connected in the ConnectToServer Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_CONNECT_TO_SERVER, "Failed, connect to server in the ConnectToServer Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_INFO_IS_NULL, "Failed, port info is null in the IdentifyDevicePort Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_PORT_INFORMATION, "Failed, no port information in the IdentifyDevicePort Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVER, "Failed, to disconnected from server in DisconnectFromServer Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVERS, "Failed, to disconnected from all servers in the DisconnectFromServers Test");
            // Each code with a method suffix means the phone object could not be obtained, with
            // one code per call, so the code alone shows which call failed. The next line is the
            // SB2MultiImageUpload code for a bad connection rather than a missing object.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_SB2MultiImageUpload, "Failed, to get phone object in the SB2MultiImageUpload Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_CORRECTLY, "Failed, to correctly connect the phone in the SB2MultiImageUpload Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1BootLoader, "Failed, to get phone object in the QPHONEMS_UploadSB1BootLoader Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1MultiImage, "Failed, to get phone object in the QPHONEMS_UploadSB1MultiImage Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB2MultiImage, "Failed, to get phone object in the QPHONEMS_UploadSB2MultiImage Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode, "Failed, to get phone object in the QPHONEMS_SwitchToDownloadMode Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode_NopValidationOptional, "Failed, to get phone object in the QPHONEMS_SwitchToDownloadMode_NopValidationOptional Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop, "Failed, to get phone object in the QPHONEMS_DLoad_SendNop Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop_WithRetries, "Failed, to get phone object in the QPHONEMS_DLoad_SendNop_WithRetries Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadEmmcUserParitionImage, "Failed, to get phone object in the QPHONEMS_UploadEmmcUserParitionImage Test");
            // All three of these name QPHONEMS_UploadEmmcUserParitionImage. Only the code tells
            // whether the build directory, the partition image or the armprg file was missing.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BUILD_DIRECTORY_DOES_NOT_EXIST, "Failed, to find the build directory in the QPHONEMS_UploadEmmcUserParitionImage Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PARTITION_IMAGE_FILE_DOES_NOT_EXIST, "Failed, to find the Partition image file in the QPHONEMS_UploadEmmcUserParitionImage Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_ARMPRG_FILE_DOES_NOT_EXIST, "Failed, to find the armprg file in the QPHONEMS_UploadEmmcUserParitionImage Test");
            // NV and QCN codes begin with multi-SIM and subscription-index setup. Then come two
            // codes for QPHONEMS_DownloadQcnFileFromPhone and two for
            // QPHONEMS_UploadQcnFileToPhone, each pair split into a missing file and a failed NV
            // transfer.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_SET_TARGET_MULTISIM, "Failed, to set the target multisim in the QPHONEMS_NV_SetTargetSupportMultiSIM Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_SET_CURRENT_SUBSCRIPTION_INDEX, "Failed, to set current subscription index in the QPHONEMS_NV_SetCurrentSubscriptionIndex Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_FIND_NV_DEFINITION_FILE, "Failed, to find the NV def file in the QPHONEMS_DownloadQcnFileFromPhone Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_LOAD_FROM_MOBILE, "Failed, to NV load from mobile in the QPHONEMS_DownloadQcnFileFromPhone Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_QCN_FILE_NOT_FOUND, "Failed, to find the QCN file in the QPHONEMS_UploadQcnFileToPhone Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_WRITE_TO_MOBILE, "Failed, to write NV to mobile in the QPHONEMS_UploadQcnFileToPhone Test");
            // DisplayVersion has two codes, one for reading the phone version and one for the
            // compile date.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_VERSION, "Failed, to get phone version in the DisplayVersion Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_COMPILE_DATE, "Failed, to get the compile date in the DisplayVersion Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UPLOAD_HEX_FILE, "Failed, to upload the Hex File in the UploadHexFile Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DOWNLOAD_CEFS_FILE, "Failed, to download the CEFS file in the DownloadCEFSFile Test");
            // Three separate reset codes keep the generic Reset test apart from
            // QPHONEMS_StrmDownload_Reset and QPHONEMS_Dload_Reset.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_RESET, "Failed, Reset Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_STRMDOWNLOAD_RESET, "Failed, QPHONEMS_StrmDownload_Reset Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DLOAD_RESET, "Failed, QPHONEMS_Dload_Reset");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_SET_TOKEN, "Failed, QPHONEMS_SetFactoryToken Test");
            // CheckIfPortExists tells a port that cannot be found apart from a port number that is
            // zero or negative.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_PORT, "Failed, to find port in the CheckIfPortExists Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_GREATER_THAN_ZERO, "Falied, port number not greater than zero in the CheckIfPortExists Test");
            // Fastboot codes are grouped per method. Most fastboot methods have an incorrect-token
            // code and a missing Fastboot tool directory code, and some add a failed program
            // command. FastbootEraseCommand also has a code for a wrong partition name.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_UploadAPImageUsingFastboot, "Failed, the check for correct token in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_UploadAPImageUsingFastboot, "Failed, the check for the Fastboot tool directory in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_APIMAGE_TOOL_DIRECTORY_UploadAPImageUsingFastboot, "Failed, the check for the AP Image tool directory in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_EMPTY_COMMA_DELIMITED_FILE_UploadAPImageUsingFastboot, "Failed, to get the comma delimited file in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_FILE_NAMES, "Failed, to get the file names in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot, "Failed, to program command in the UploadAPImageUsingFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootFlashCommand, "Failed, the check for the correct token in the ExecuteFastbootFlashCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootFlashCommand, "Failed, the check for the Fastboot tool directory in the ExecuteFastbootFlashCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootRebootCommand, "Failed, the check for the correct token in the ExecuteFastbootRebootCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootRebootCommand, "Failed, the check for the Fastboot tool directory in the ExecuteFastbootRebootCommand Test");
            // IsDeviceInFastboot has only this code, for a device that is not in fastboot.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT, "Failed, device not in fastboot in the IsDeviceInFastboot Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootRawCommand, "Failed, the check for correct token in the FastbootRawCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootRawCommand, "Failed, the check for the Fastboot tool directory in the FastbootRawCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootEraseCommand, "Failed, the check for correct token in the FastbootEraseCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_INCORRECT_PARTITION_NAME_PROVIDED, "Failed, incorrect parition name provided in the FastbootEraseCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootEraseCommand, "Failed, the check for the Fastboot tool directory in the FastbootEraseCommand Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_FastbootEraseCommand, "Failed, to program command in the FastbootEraseCommand Test");
            // There are four timeout codes. ExecuteCommand_StandardOut and ExecuteCommand each get
            // one for closing the process and one for killing it, so the text shows which of the
            // two steps was taken after the timeout.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand_StandardOut, "Timedout , closing the process in ExecuteCommand_StandardOut");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand_StandardOut, "Timedout , killing the process in ExecuteCommand_StandardOut");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand, "Timedout, closing the process in ExecuteCommand");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand, "Timedout, killing the process in ExecuteCommand");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_FILE, "Fialed, to find file in the FastBootThroughput");
            // UploadCEFSFile has three codes: a missing directory, a missing CEFS modem file and a
            // missing CEFS partition file. The code just above belongs to FastBootThroughput
            // instead.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS, "Failed,Directory does not exists in UploadCEFSFile");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_MODEM_FILE, "Failed, to find the CEFS Modem file in the UploadCEFSFile");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_FIND_CEFS_PARTITION_FILE, "Failed, to find the CEFS Partition file in the UploadCEFSFile");
            // These messages only name the failed test, in the form "Failed, <test> Test", with no
            // further detail.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PORT, "Failed, DelayBasedOnPort Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_DELAY_BASED_ON_PANEL, "Failed, DelayBasedOnPanel Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_FACTORY_IMAGE_DOWNLOAD, "Failed, FactoryImageDownload Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UPDATE_TEST_RUN_PROCESS, "Failed, UpdateTestRunProcess Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_QMSL_LOGGIN, "Failed, EnableQMSLLogging Test");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_SEND_DEFAULT_SPC, "Failed, to send the SPC code in the QPHONEMS_SendDefaultSPC Test");
            // The text names the VerifyPhoneConnect check inside QPHONEMS_BackupNVFromMobileToQCN,
            // so this code reports that check rather than the backup as a whole.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BACKUPNVFROMMOBILETOQCN, "Failed, the VerifyPhoneConnect test within the QPHONEMS_BackupNVFromMobileToQCN");
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_CHECKDEVICESTATUS, "Failed, the CheckDeviceStatus");
            // This is the last entry. A new SwDownloadErrorCodes value needs its own Add line in
            // this method to get its text from here.
            error_code_message_map.Add(SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_SETUP_STRMDL_RETRIES, "Failed, QPHONEMS_SetupStrmDlRetries Test");
        }
        #endregion
    }
}
