/*
 * Holds the enums shared by the SwDownloadTest partial class. One private enum lists numbered
 * failure codes, and four public enums list selectable modes and options. The codes start at 1100
 * and rise by one per member. Several of the public enums give explicit values, so their numbers
 * are not simply their position in the list.
 */
using QC.QMSLPhone;
using QC.QTMDotNetKernelInterface;
using System.Management;
using System.Xml.Serialization;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        #region Definitions
        #region Enums

        /// <summary>
        /// Failure codes with an explicit start value and implicit increments. Each code's number
        /// depends on every member above it, so inserting, removing or reordering a member
        /// renumbers all later codes. Appending at the end keeps existing numbers stable.
        /// </summary>
        private enum SwDownloadErrorCodes
        {
            /// <summary>
            /// Fixes the base at 1100. Every member below takes the previous value plus one.
            /// </summary>
            SWDOWNLOAD_FAIL_TO_CONNECT_PHONE_ConnectToPhone_Simple = 1100,
            /// <summary>
            /// Numbered 1101, one above the base. By the same rule,
            /// SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer is 1102.
            /// </summary>
            SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_IsPhoneConnected,
            SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer,
            SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_ConnectToServer,
            SWDOWNLOAD_FAIL_CONNECT_TO_SERVER,
            SWDOWNLOAD_FAIL_PORT_INFO_IS_NULL,
            SWDOWNLOAD_FAIL_NO_PORT_INFORMATION,
            SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVER,
            SWDOWNLOAD_FAIL_UNABLE_TO_DISCONNECT_SERVERS,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_SB2MultiImageUpload,
            SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_CORRECTLY,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1BootLoader,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB1MultiImage,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadSB2MultiImage,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_SwitchToDownloadMode_NopValidationOptional,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop_WithRetries,
            SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadEmmcUserParitionImage,
            SWDOWNLOAD_FAIL_BUILD_DIRECTORY_DOES_NOT_EXIST,
            SWDOWNLOAD_FAIL_PARTITION_IMAGE_FILE_DOES_NOT_EXIST,
            SWDOWNLOAD_FAIL_ARMPRG_FILE_DOES_NOT_EXIST,
            SWDOWNLOAD_FAIL_UNABLE_TO_SET_TARGET_MULTISIM,
            SWDOWNLOAD_FAIL_UNABLE_TO_SET_CURRENT_SUBSCRIPTION_INDEX,
            SWDOWNLOAD_FAIL_UNABLE_TO_FIND_NV_DEFINITION_FILE,
            SWDOWNLOAD_FAIL_NV_LOAD_FROM_MOBILE,
            SWDOWNLOAD_FAIL_QCN_FILE_NOT_FOUND,
            SWDOWNLOAD_FAIL_NV_WRITE_TO_MOBILE,
            SWDOWNLOAD_FAIL_PHONE_VERSION,
            SWDOWNLOAD_FAIL_COMPILE_DATE,
            SWDOWNLOAD_FAIL_UPLOAD_HEX_FILE,
            SWDOWNLOAD_FAIL_DOWNLOAD_CEFS_FILE,
            SWDOWNLOAD_FAIL_RESET,
            SWDOWNLOAD_FAIL_STRMDOWNLOAD_RESET,
            SWDOWNLOAD_FAIL_DLOAD_RESET,
            SWDOWNLOAD_FAIL_TO_SET_TOKEN,
            SWDOWNLOAD_FAIL_TO_FIND_PORT,
            SWDOWNLOAD_FAIL_PORT_NOT_GREATER_THAN_ZERO,
            SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_UploadAPImageUsingFastboot,
            SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_UploadAPImageUsingFastboot,
            SWDOWNLOAD_FAIL_NO_APIMAGE_TOOL_DIRECTORY_UploadAPImageUsingFastboot,
            SWDOWNLOAD_FAIL_EMPTY_COMMA_DELIMITED_FILE_UploadAPImageUsingFastboot,
            SWDOWNLOAD_FAIL_TO_GET_FILE_NAMES,
            SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_UploadAPImageUsingFastboot,
            SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootFlashCommand,
            SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootFlashCommand,
            SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_ExecuteFastbootRebootCommand,
            SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_ExecuteFastbootRebootCommand,
            SWDOWNLOAD_FAIL_DEVICE_NOT_IN_FASTBOOT,
            SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootRawCommand,
            SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootRawCommand,
            SWDOWNLOAD_FAIL_INCORRECT_TOKEN_PROVIDED_FastbootEraseCommand,
            SWDOWNLOAD_FAIL_INCORRECT_PARTITION_NAME_PROVIDED,
            SWDOWNLOAD_FAIL_NO_FASTBOOT_TOOL_DIRECTORY_FastbootEraseCommand,
            SWDOWNLOAD_FAIL_TO_PROGRAM_COMMAND_FastbootEraseCommand,
            SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand_StandardOut,
            SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand_StandardOut,
            SWDOWNLOAD_FAIL_TIMEDOUT_CLOSING_THE_PROCESS_ExecuteCommand,
            SWDOWNLOAD_FAIL_TIMEDOUT_KILL_THE_PROCESS_ExecuteCommand,
            SWDOWNLOAD_FAIL_TO_FIND_FILE,
            SWDOWNLOAD_FAIL_DIRECTORY_DOES_NOT_EXISTS,
            SWDOWNLOAD_FAIL_TO_FIND_CEFS_MODEM_FILE,
            SWDOWNLOAD_FAIL_TO_FIND_CEFS_PARTITION_FILE,
            SWDOWNLOAD_FAIL_DELAY_BASED_ON_PORT,
            SWDOWNLOAD_FAIL_DELAY_BASED_ON_PANEL,
            SWDOWNLOAD_FAIL_FACTORY_IMAGE_DOWNLOAD,
            SWDOWNLOAD_FAIL_UPDATE_TEST_RUN_PROCESS,
            SWDOWNLOAD_FAIL_QMSL_LOGGIN,
            SWDOWNLOAD_FAIL_SEND_DEFAULT_SPC,
            SWDOWNLOAD_FAIL_BACKUPNVFROMMOBILETOQCN,
            SWDOWNLOAD_FAIL_CHECKDEVICESTATUS,
            /// <summary>
            /// As the seventy-second member, this code is numbered 1100 + 71 = 1171, the highest in
            /// the enum.
            /// </summary>
            SWDOWNLOAD_FAIL_TO_SETUP_STRMDL_RETRIES
        };

        #endregion
        #region Public Enums

        /// <summary>
        /// No is 0 and Yes is 1, so swapping the two lines would reverse the meaning of any stored
        /// or cast integer value.
        /// </summary>
        public enum SelectOption
        {
            No,
            Yes,
        }

        /// <summary>
        /// SN is 0 and Panel is 1, following declaration order.
        /// </summary>
        public enum SelectBackupRestoreOption
        {
            SN,
            Panel,
        }

        /// <summary>
        /// The first six members take 0 through 5 in declaration order, so
        /// FOLLOW_RAWPROGRAM_INTERNAL_READ_BACK is 5. Values 6 to 254 have no name, and a cast from
        /// one of them still yields a valid enum value that matches no member.
        /// </summary>
        public enum ReadbackMode
        {
            NO_READ_BACK,
            ALWAYS_EXTERNAL_READ_BACK,
            ALWAYS_INTERNAL_READ_BACK,
            ALWAYS_EXTERNAL_SHA256_READ_BACK,
            ALWAYS_EXTERNAL_READ_BACK_WITH_SHA256_CHECK,
            FOLLOW_RAWPROGRAM_INTERNAL_READ_BACK,
            /// <summary>
            /// Explicitly set to 255, so it keeps that value even if members are added or moved
            /// above it.
            /// </summary>
            ONLY_READ_BACK = 255,
        }

        /// <summary>
        /// Download is implicitly 0 and Upgrade is explicitly 2, leaving 1 without a name.
        /// </summary>
        public enum SaharaDownloadMode
        {
            Download,
            /// <summary>
            /// The explicit 2 keeps this value independent of the member above. Another member
            /// inserted after it without a value would become 3.
            /// </summary>
            Upgrade = 2,
        }

        #endregion
        #endregion
    }
}
