/*
 * Exposes test parameters as properties that copy values into backing fields, and provides the
 * tests that connect to, probe and disconnect from a phone and start an SB2 multi-image upload
 * through the shared phone object. Most parameter properties are write-only. The fields they fill
 * are read later, for example by SB2MultiImageUpload, which passes them into one upload call. The
 * connection tests choose the QPST or QPHONEMS library mode from bUseQpst and then connect.
 * Failures are reported through iSwDownloadErrCode, Verify_Error_Type, UpdateDebugWindow and
 * sometimes ErrorInfo. A connect test must succeed before SB2MultiImageUpload, which refuses to
 * run when phone.IsPhoneConnected() is false.
 */
#region Using
using System;
using System.Collections;                      // for array list
using System.Collections.Generic;
using System.Threading;
using System.IO.Ports;
using System.Management;
using QC.QTMDotNetKernelInterface;
#endregion

namespace SwDownload
{
  /// <summary>
  /// UNOFFICIAL UNIT TEST TOOL FOR SOFTWARE DOWNLOAD
  /// </summary>
  public partial class SwDownloadTest
  {
    /// <summary>
    /// Write-only setter: the value lands in bOverridePrtnTable, which SB2MultiImageUpload casts to
    /// byte and passes to UploadSB2MultiImage. The same store-only pattern holds for the setters
    /// that follow.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage",
                  DefaultValue = "Yes",
                  NumberOfElements = 1)]
    public SelectOption OverridePrtnTable { set { bOverridePrtnTable = value; } }

    /// <summary>
    /// Stored in bUseTrustedMode and passed as a byte flag in the SB2 upload call.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadEmmcUserParitionImage",
                  DefaultValue = "Yes",
                  NumberOfElements = 1)]
    public SelectOption UseTrustedMode { set { bUseTrustedMode = value; } }

    /// <summary>
    /// Kept as a string and passed unchanged to UploadSB2MultiImage; no format or length check is
    /// done here.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload,UploadHexFile",
                  DefaultValue = "000000",
                  NumberOfElements = 1)]
    public String SPC { set { sSPC = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,UploadHexFile",
                  DefaultValue = "Yes",
                  NumberOfElements = 1)]
    public SelectOption ClearErrorLog { set { bClearErrorLog = value; } }

    /// <summary>
    /// The default is empty. sStorageFile is forwarded as-is to the upload call.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String StorageFile { set { sStorageFile = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,UploadHexFile",
                  DefaultValue = "Yes",
                  NumberOfElements = 1)]
    public SelectOption OverrideModelCheck { set { bOverrideModelCheck = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,UploadHexFile",
                  DefaultValue = "No",
                  NumberOfElements = 1)]
    public SelectOption SkipReset { set { bSkipReset = value; } }

    /// <summary>
    /// ArmPrgID enum value; SB2MultiImageUpload passes it as its int value in the last upload
    /// argument.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload,FactoryImageDownload",
                  DefaultValue = "apQsc6695NAND",
                  NumberOfElements = 1)]
    public ArmPrgID ArmprgID { set { armprgID = value; } }

    [QTMParameter(TestList = "UploadHexFile",
                  DefaultValue = "No",
                  NumberOfElements = 1)]
    public SelectOption DoAutoRestoreBackup { set { bDoAutoRestoreBackup = value; } }

    [QTMParameter(TestList = "UploadHexFile",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String AutoRestoreBackupName { set { sAutoRestoreBackupName = value; } }

    [QTMParameter(TestList = "UploadHexFile",
                  DefaultValue = "No",
                  NumberOfElements = 1)]
    public SelectOption UploadArmProg { set { bUploadArmProg = value; } }

    [QTMParameter(TestList = "UploadHexFile",
                  DefaultValue = "all.mbn",
                  NumberOfElements = 1)]
    public String HexFileName { set { sHexFileName = value; } }

    /// <summary>
    /// Forwarded to the SB2 upload as a byte flag next to armprgID.
    /// </summary>
    [QTMParameter(TestList = "SB2MultiImageUpload,UploadHexFile,FactoryImageDownload",
                  DefaultValue = "No",
                  NumberOfElements = 1)]
    public SelectOption UseCustomArmProg { set { bUseCustomArmProg = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadEmmcUserParitionImage",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String ARMPRGFileName { set { sARMPRGFileName = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,QPHONEMS_UploadSB2MultiImage",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String TrustZone { set { sTrustZone = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload, QPHONEMS_UploadSB2MultiImage",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String Rofs1 { set { sRofs1 = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,QPHONEMS_UploadSB2MultiImage",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String Rofs2 { set { sRofs2 = value; } }

    [QTMParameter(TestList = "SB2MultiImageUpload,QPHONEMS_UploadSB2MultiImage",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String Rofs3 { set { sRofs3 = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadEmmcUserParitionImage",
          DefaultValue = "No",
          NumberOfElements = 1)]
    public SelectOption SkipGoToDownload { set { bSkipGoToDownload = value; } }

    [QTMParameter(TestList = "DownloadCEFSFile,FactoryImageDownload",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String LocalFile { set { sLocalFile = value; } }

    /// <summary>
    /// ConnectToServer, ConnectToPhone_Simple and IdentifyDevicePort read this before each connect:
    /// Yes selects QPST mode and No selects QPHONEMS.
    /// </summary>
    [QTMParameter(TestList = "ConnectToServer, ConnectToPhone_Simple, IdentifyDevicePort",
                  DefaultValue = "No",
                  NumberOfElements = 1)]
    public SelectOption UseQpst { set { bUseQpst = value; } }

    /// <summary>
    /// ConnectToServer builds "COM" plus this number and looks for it among serial port names.
    /// IdentifyDevicePort overwrites the field with each port it probes, so afterwards it holds the
    /// last port tried.
    /// </summary>
    [QTMParameter(TestList = "ConnectToServer, ConnectToPhone_Simple",
                  DefaultValue = "1",
                  NumberOfElements = 1)]
    public int PortNumber { set { iPortNumber = value; } }

    /// <summary>
    /// Passed as a uint timeout to connectToServerAutoDetect. IdentifyDevicePort also multiplies it
    /// by 1000 for VerifyPhoneConnect, so the default 1 becomes 1000.
    /// </summary>
    [QTMParameter(TestList = "ConnectToServer,ConnectToPhone_Simple,IdentifyDevicePort",
                  DefaultValue = "1",
                  NumberOfElements = 1)]
    public int ComportTimeOut { set { iComportTimeOut = value; } }

    /// <summary>
    /// Stored in iSwDownloadErrCode's sibling field iSleepTimeToDOWNLOADmode; no method shown here
    /// reads it.
    /// </summary>
    [QTMParameter(TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_SwitchToDownloadMode,QPHONEMS_SwitchToDownloadMode_NopValidationOptional,QPHONEMS_UploadEmmcUserParitionImage, QPHONEMS_UploadNORImage",
                  DefaultValue = "5",
                  NumberOfElements = 1)]
    public int SleepTimeToDOWNLOADmode { set { iSleepTimeToDOWNLOADmode = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB2MultiImage,QPHONEMS_UploadEmmcUserParitionImage, QPHONEMS_UploadNORImage",
                  DefaultValue = "3",
                  NumberOfElements = 1)]
    public int SleepTimeToGOcommand { set { iSleepTimeToGOcommand = value; } }

    /// <summary>
    /// The SB1 bootloader and header file name parameters below all default to the string "0" and
    /// only fill their fields.
    /// </summary>
    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String PriBootLoader_FileName { set { sPriBootLoader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String QCSecBootLoader_FileName { set { sQCSecBootLoader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String QCSecBootLoaderHeader_FileName { set { sQCSecBootLoaderHeader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String OEMSecBootLoader_FileName { set { sOEMSecBootLoader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String OEMSecBootLoaderHeader_FileName { set { sOEMSecBootLoaderHeader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String ModemFileHeader_FileName { set { sModemFileHeader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String AppsFileHeader_FileName { set { sAppsFileHeader_FileName = value; } }

    [QTMParameter(TestList = "QPHONEMS_UploadSB1MultiImage",
                  DefaultValue = "0",
                  NumberOfElements = 1)]
    public String AppsBootLoaderFileHeader_FileName { set { sAppsBootLoaderFileHeader_FileName = value; } }

    /// <summary>
    /// Output parameter with both getter and setter, so the DisplayVersion test can publish
    /// swVersion back to the sequence.
    /// </summary>
    [QTMParameter(ParameterIOType.Output,
                  TestList = "DisplayVersion",
                  Description = "AMSS Version",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String SWVersion { get { return swVersion; } set { swVersion = value; } }

    [QTMParameter(ParameterIOType.Output,
                  TestList = "DisplayVersion",
                  Description = "Compile Date",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String CompileDate { get { return compileDate; } set { compileDate = value; } }

    [QTMParameter(TestList = "QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles",
                  Description = "Fill the comma delimited file names that needs to be skipped",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public String SkipFiles { set { skipFiles = value; } }

    /// <summary>
    /// Output error code shared by many tests. Each test shown here first resets it to 0 and sets a
    /// specific SwDownloadErrorCodes value only on known failure paths.
    /// </summary>
    [QTMParameter(ParameterIOType.Output,
                  TestList = "ConnectToPhone_Simple, IsPhoneConnected, ConnectToServer, IdentifyDevicePort, DisconnectFromServer, DisconnectFromServers, SB2MultiImageUpload, QPHONEMS_UploadSB1BootLoader, QPHONEMS_UploadSB1MultiImage, QPHONEMS_UploadSB2MultiImage, QPHONEMS_SwitchToDownloadMode, QPHONEMS_SwitchToDownloadMode_NopValidationOptional, QPHONEMS_DLoad_SendNop, QPHONEMS_DLoad_SendNop_WithRetries, QPHONEMS_UploadEmmcUserParitionImage, QPHONEMS_NV_SetTargetSupportMultiSIM, QPHONEMS_NV_SetCurrentSubscriptionIndex, QPHONEMS_DownloadQcnFileFromPhone, QPHONEMS_UploadQcnFileToPhone, DisplayVersion, UploadHexFile, DownloadCEFSFile, Reset, QPHONEMS_StrmDownload_Reset, QPHONEMS_DLoad_Reset, QPHONEMS_SetFactoryToken, CheckIfPortExists, UploadAPImageUsingFastboot, ExecuteFastbootFlashCommand, ExecuteFastbootRebootCommand, IsDeviceInFastboot, FastbootRawCommand, FastbootEraseCommand, ExecuteCommand_StandardOut, ExecuteCommand, FastBootThroughput, UploadCEFSFile, DelayBasedOnPort, DelayBasedOnPanel, FactoryImageDownload, UpdateTestRunProcess, EnableQMSLLogging, CheckDeviceStatus, QPHONEMS_SendDefaultSPC, QPHONEMS_BackupNVFromMobileToQCN, QPHONEMS_SetupStrmDlRetries",
                  Description = "Software Download Error Code",
                  DefaultValue = "",
                  NumberOfElements = 1)]
    public int SwDownloadErrCode { get { return iSwDownloadErrCode; } set { iSwDownloadErrCode = value; } }

    /// <summary>
    /// Inside the C# literal, \\n becomes the regex escape \n, so the pattern expects two lines
    /// containing OKAY followed by a line starting with "finished".
    /// </summary>
    [QTMParameter(TestList = "UploadAPImageUsingFastBoot, UploadAPImageUsingFastBoot_Asynch, ExecuteFastBootFlashCommand",
                  Description = "Regular expression of fastboot flash response ",
                  DefaultValue = ".{1,}\\nOKAY.{1,}\\n.{1,}\\nOKAY.{1,}\\nfinished.",
                  NumberOfElements = 1)]
    public String FastbootFlashRegular { set { fastbootFlashRegular = value; } }

    [QTMParameter(TestList = "ExecuteFastBootEraseCommand",
                  Description = "Regular expression of fastboot erase response ",
                  DefaultValue = ".{1,}\\nOKAY.{1,}\\nfinished.",
                  NumberOfElements = 1)]
    public String FastbootEraseRegular { set { fastbootEraseRegular = value; } }

    [QTMParameter(TestList = "ExecuteFastBootRebootCommand",
                  Description = "Regular expression of fastboot reboot response ",
                  DefaultValue = ".{1,}\\n\\r\\nfinished.",
                  NumberOfElements = 1)]
    public String FastbootRebootRegular { set { fastbootRebootRegular = value; } }

    /// <summary>
    /// Does not detect any port change: it copies portAfterStart into portChanged and always
    /// reports success.
    /// </summary>
    public bool SendPortChangeNotify(int portAfterStart, out int portChanged)
    {
      portChanged = portAfterStart;
      return true;
    }

    /// <summary>
    /// Blocks the calling thread for waitInSecs seconds, e.g. 5 gives Thread.Sleep(5000). It does
    /// not poll the device and always returns true; a negative product makes Thread.Sleep throw
    /// ArgumentOutOfRangeException, which is not caught.
    /// </summary>
    public bool WaitForDevice(int waitInSecs)
    {
      UpdateDebugWindow("Waiting for device");
      Thread.Sleep(waitInSecs * 1000);
      return true;
    }

    /// <summary>
    /// Test will connect to QPST or non QPST. It expects a port number, -1 is not supported.
    /// </summary>
    /// <returns></returns>
    [QTMTest(Description = "Test will connect to QPST or non QPST. It expects a port number, -1 is not supported.")]
    public bool ConnectToServer()
    {
      // Cleared first so a code left by an earlier test is not reported for this run.
      iSwDownloadErrCode = 0;
      // Known failures pass false to Verify_Error_Type, and the catch block passes true, so that
      // call can tell the two kinds of failure apart.
      bool bWasErrAutoType = false;
      try
      {
        if (bUseQpst == SelectOption.No)
        {
          phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        }
        if (bUseQpst == SelectOption.Yes)
        {
          phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPST);
        }
        string[] ports;
        // With a one-second sleep between scans, 20 attempts give roughly 20 seconds for the port
        // to appear, e.g. after the device re-enumerates.
        int portSearchRetryCnt = 20;

        ports = SerialPort.GetPortNames();

        //confirm if the port is in the list
        bool foundPort = false;
        // Each pass scans the latest port list; the loop ends on the first exact match or when the
        // retry counter reaches zero.
        while (!foundPort && portSearchRetryCnt > 0)
        {
          portSearchRetryCnt--;
          foreach (string sPort in ports)
          {
            // Exact, case-sensitive match: iPortNumber 3 matches only "COM3". -1 produces "COM-1",
            // which is never listed, so auto-detect cannot pass this check.
            if (sPort.Equals("COM" + iPortNumber.ToString()) == true)
            {
              foundPort = true;
              break;
            }
          }
          // The port list is refreshed after each one-second wait, including after the last failed
          // pass, before the loop condition ends the search.
          if (!foundPort)
          {
            UpdateDebugWindow("Did not find the intended port: " + iPortNumber.ToString() + " retrying .. ");
            Thread.Sleep(1000);
            ports = SerialPort.GetPortNames();
          }
        }
        if (!foundPort )
        {
          // A missing port is reported before any connect attempt, so no server connection needs
          // to be closed on this path.
          iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_NOT_FOUND_ConnectToServer;
          Verify_Error_Type(bWasErrAutoType);
          UpdateDebugWindow("Target port: " + iPortNumber.ToString() + " was not found!");
          ErrorInfo = "PortNotFound";
          return false;
        }
        // Connects only after the port was seen in the system list; the timeout is passed as a
        // uint.
        phone.connectToServerAutoDetect((uint)iPortNumber, (uint)iComportTimeOut);
        //check if the phone is connected correctly
        if (!VerifyPhoneConnect(20, 1000))
        {
          // When verification fails, the server is disconnected before returning, so later tests
          // do not inherit a half-open connection.
          UpdateDebugWindow("Phone is not connected: " + iPortNumber.ToString());
          iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_ConnectToServer;
          Verify_Error_Type(bWasErrAutoType);
          phone.DisconnectServer();
          ErrorInfo = "PhoneNotConnected";
          return false;
        }
        // Success path: the phone stays connected for later tests such as SB2MultiImageUpload.
        UpdateDebugWindow("Phone is connected to : " + iPortNumber.ToString());
      }
      catch (System.Exception ex)
      {
        // Any exception, from the library mode switch to the connect call, ends here. This path
        // sets no error code itself and does not disconnect.
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
        return false;
      }
      return true;
    }
    /// <summary>
    /// Test will connect to QPST or non QPST. It expects a port number, -1 (auto detect) is supported.
    /// </summary>
    /// <returns></returns>
    [QTMTest(Description = "Test will connect to QPST or non QPST. It expects a port number, -1 (auto detect) is supported.")]
    public bool ConnectToPhone_Simple()
    {
      // Unlike ConnectToServer, this does not check the port list or verify the link; it returns
      // true as soon as the connect call returns without throwing.
      iSwDownloadErrCode = 0;
      try
      {
        if (bUseQpst == SelectOption.No)
        {
          phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        }
        if (bUseQpst == SelectOption.Yes)
        {
          phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPST);
        }
        UpdateDebugWindow("Connecting to phone " + iPortNumber.ToString());
        // A port of -1 cast to uint becomes 4294967295 in this unchecked cast; that value reaches
        // the library unchanged, and the test description refers to it as auto-detect.
        phone.connectToServerAutoDetect((uint)iPortNumber, (uint)iComportTimeOut);

        return true;
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
        return false;
      }
    }
    /// <summary>
    /// Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported.
    /// </summary>
    /// <returns></returns>
    [QTMParameter(ArgumentName = "mode", DefaultValue = "Download", Description = "Select from drop down", DisplayHint = DisplayHints.DropDown)]
    [QTMTest(Description = "Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported.")]
    public bool QPHONEMS_SaharaOpenPort(out UInt64 Version, int Port, SaharaDownloadMode mode,
                                        UInt64 timeout)
    {
      // The out value is set up front so it is defined even when the connect call throws and false
      // is returned.
      Version = 0;
      UpdateDebugWindow("------------QPHONEMS_SaharaOpenPort--------------");
      try
      {
        // Always QPHONEMS here; bUseQpst is ignored by the Sahara tests.
        phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        UpdateDebugWindow("Connecting to phone " + Port.ToString());
        // The mode enum is passed as an int. Version is filled in through ref by the library.
        phone.ConnectToServer_Sahara((uint)Port, ref Version, (int)mode, timeout);
        UpdateDebugWindow("Sahara protocol version supported by the device = " + Version);
        return true;
      }
      catch (System.Exception ex)
      {
        UpdateDebugWindow(ex.Message);
        return false;
      }
    }
    /// <summary>
    /// Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported.
    /// </summary>
    /// <returns></returns>
    [QTMParameter(ArgumentName = "mode", DefaultValue = "Download", Description = "Select from drop down", DisplayHint = DisplayHints.DropDown)]
    [QTMTest(Description = "Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported.")]
    public bool QPHONEMS_SaharaOpenPortWithChipValidation(int Port, SelectOption EnableValidation, UInt64 MsmIdReferenceVal, out UInt64 Ser_No, out UInt64 MSM_ID, out String PK_Hash,
                                                          out UInt64 Version, SaharaDownloadMode mode, UInt64 timeout)
    {
      // All out values get a zero or empty value first so a failed connect returns defined
      // results.
      Version = 0;
      MSM_ID = 0;
      Ser_No = 0;
      PK_Hash = "";
      UpdateDebugWindow("------------QPHONEMS_SaharaOpenPortWithChipValidation--------------");
      try
      {
        phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        UpdateDebugWindow("Connecting to phone " + Port.ToString());
        // Serial number, chip ID and hash string are all filled by this one call through ref
        // parameters.
        phone.ConnectToServer_Sahara((uint)Port, ref Version, ref Ser_No, ref MSM_ID, ref PK_Hash, (int)mode, timeout);
        UpdateDebugWindow("Sahara protocol version supported by the device = " + Version);
        UpdateDebugWindow("MSM ID = " + MSM_ID);
        // The check runs only when EnableValidation is Yes; e.g. a reference of 100 against a read
        // MSM_ID of 200 returns false. The Sahara connection is not closed here, so the caller
        // must use DisconnectFromServer_Sahara.
        if ((EnableValidation == SelectOption.Yes) && (MsmIdReferenceVal != MSM_ID))
        {
          UpdateDebugWindow("Reference ID " + MsmIdReferenceVal + " is not matched with MSM_ID " + MSM_ID);
          return false;
        }
        return true;
      }
      catch (System.Exception ex)
      {
        UpdateDebugWindow(ex.Message);
        return false;
      }

    }
    /// <summary>
    /// Test to set EMMC lib mode
    /// </summary>
    /// <returns></returns>
    public bool QPHONEMS_SetEmmcLibMode(bool bIsQMSLLib)
    {
      // Only logs which library source is chosen (true for QMSL, false for EMMCDWL) and hands the
      // flag to the phone object. There is no try/catch, so exceptions reach the caller, and it
      // returns true in every other case.
      UpdateDebugWindow("------------QPHONEMS_SetEmmcLibMode--------------");
      if (bIsQMSLLib == true)
      {
        UpdateDebugWindow("Lib Mode QMSL");
      }
      else
      {
        UpdateDebugWindow("Lib Mode EMMCDWL");
      }
      phone.QPHONEMS_SetFireHoseLibSrc(bIsQMSLLib);
      return true;
    }
    /// <summary>
    /// Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported only in QMSL Lib mode.
    /// </summary>
    /// <returns></returns>
    [QTMTest(Description = "Test will NOT connect to QPST and uses only QPHONEMS. It expects a port number, -1 (auto detect) is supported only in QMSL Lib mode.")]
    public bool QPHONEMS_FireHoseOpenPort(int Port)
    {
      // Unlike the QPST-capable tests, the Firehose and Sahara tests do not touch
      // iSwDownloadErrCode or call Verify_Error_Type; failure shows only as false plus the logged
      // message.
      UpdateDebugWindow("------------QPHONEMS_FireHoseOpenPort--------------");
      try
      {
        phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        UpdateDebugWindow("Connecting to phone " + Port.ToString());
        // The port is cast to uint, so -1 reaches the library as uint.MaxValue; the test
        // description says auto-detect is honoured only in QMSL library mode.
        phone.ConnectToServer_FireHose((uint)Port);
        return true;
      }
      catch (System.Exception ex)
      {
        UpdateDebugWindow(ex.Message);
        return false;
      }
    }
    /// <summary>
    /// Same as QPHONEMS_FireHoseOpenPort, but with no port argument; port selection is left to
    /// ConnectToServerSimple_FireHose.
    /// </summary>
    public bool QPHONEMS_ConnectToServerSimple_FireHose()
    {
      UpdateDebugWindow("------------QPHONEMS_ConnectToServerSimple_FireHose--------------");
      try
      {
        phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
        phone.ConnectToServerSimple_FireHose();

        return true;
      }
      catch (System.Exception ex)
      {
        UpdateDebugWindow(ex.Message);
        return false;
      }
    }
    /// <summary>
    /// Test verifies Phone is connect.
    /// </summary>
    /// <returns></returns>
    public bool IsPhoneConnected()
    {
      // Returns the phone object's own connection state directly; only an exception turns into
      // false, after Verify_Error_Type(true).
      iSwDownloadErrCode = 0;
      try
      {
        //return if the phone is connected
        return phone.IsPhoneConnected();
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
        return false;
      }
    }
    /// <summary>
    /// Test will work with QPST or PHONEMS
    /// </summary>
    /// <returns></returns>
    [QTMTest(Description = "Test will work with QPST or PHONEMS")]
    public bool IdentifyDevicePort(String expectedPortInformation, out String portInfo)
    {                                         
      // Stays empty on every false return, so callers can rely on it only when the method returns
      // true.
      portInfo = ""; 
      iSwDownloadErrCode = 0;
      IList<int> ports;
      try
      {
        // The null check must come before Length; null and empty input each get their own error
        // code before being thrown into the catch below.
        if (expectedPortInformation == null)
        {
          iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PORT_INFO_IS_NULL;
          throw new System.Exception("Expected port information can not be null");
        }
        if (expectedPortInformation.Length == 0)
        {
          iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NO_PORT_INFORMATION;
          throw new System.Exception("No port information provided");
        }
        // Splits a comma list such as "3,,5," into pieces; empty pieces are skipped, giving ports
        // 3 and 5. A non-numeric piece makes Convert.ToInt32 throw, which ends the whole probe in
        // the catch block.
        string[] portsInArray = expectedPortInformation.Split(new char[] { ',' });
        ports = new List<int>();
        foreach (String portValue in portsInArray)
        {
          if (portValue.Length > 0)
          {
            ports.Add(Convert.ToInt32(portValue));
          }
        }
        // Ports are tried in the listed order and the first one that verifies wins; later ports
        // are never touched.
        foreach (int i in ports) // Work on the ports
        {
          // The shared field is overwritten, so PortNumber set earlier in the sequence is lost
          // after this test.
          iPortNumber = i;

          if (bUseQpst == SelectOption.No)
          {
            phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPHONEMS);
          }
          if (bUseQpst == SelectOption.Yes)
          {
            phone.SetLibraryMode(QC.QMSLPhone.LibraryModeEnum.QPST);
          }
          phone.connectToServerAutoDetect((uint)iPortNumber, (uint)iComportTimeOut);

          //check if the phone is connected correctly
          if (!VerifyPhoneConnect(5, iComportTimeOut * 1000))
          {
            // Each failed port is disconnected before the next one is tried, so only one
            // connection is open at a time.
            phone.DisconnectServer();
            continue; //Try next port! - next for
          }
          else
          {
            UpdateDebugWindow("Phone is connected with port: " + i.ToString());
            //from here on phone has to be disconnected!
            phone.DisconnectServer();
            portInfo = i.ToString();
            // The port is published both as the out parameter and under the global key
            // CONNECTED_PORT_INFO for other tests.
            GlobalVariable.SetGlobalVariable("CONNECTED_PORT_INFO", portInfo);
            // Short 300 ms pause after disconnecting before control returns to the sequence.
            Thread.Sleep(300);
            return true; //Device connected! Port info stored into a parameter
          }
        };
        // Reached when the list had no usable port or none verified; iSwDownloadErrCode stays 0 in
        // this case.
        return false; //found no serial device to connect to!
      }
      catch (System.Exception err)
      {
        // Passes false, unlike the other catch blocks; the null or empty input codes set above
        // stay in iSwDownloadErrCode.
        Verify_Error_Type(false);
        UpdateDebugWindow(err.Message);
        return false;
      }
    }
    /// <summary>
    /// Test will disconnect from the server
    /// </summary>
    /// <returns></returns>
    public bool DisconnectFromServer_Sahara()
    {
      // Closes only the Sahara connection opened by the QPHONEMS_SaharaOpenPort tests; an
      // exception is logged and falls through to return false.
      UpdateDebugWindow("------------DisConnect To Sahara Server--------------");
      iSwDownloadErrCode = 0;
      try
      {
        phone.DisconnectServer_Sahara();
        return true;
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
      }
      return false;
    }
    /// <summary>
    /// Test will disconnect from the server
    /// </summary>
    /// <returns></returns>
    public bool DisconnectFromServer_FireHose()
    {
      // Counterpart of QPHONEMS_FireHoseOpenPort and QPHONEMS_ConnectToServerSimple_FireHose; an
      // exception path returns false after the catch.
      UpdateDebugWindow("------------DisConnect To FireHose Server--------------");
      iSwDownloadErrCode = 0;
      try
      {
        phone.DisconnectServer_FireHose();
        return true;
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
      }
      return false;
    }
    /// <summary>
    /// Test will disconnect from the server
    /// </summary>
    /// <returns></returns>
    public bool DisconnectFromServer()
    {
      // Closes the connection made by ConnectToServer, ConnectToPhone_Simple or
      // IdentifyDevicePort, and logs both the attempt and its outcome.
      UpdateDebugWindow("------------DisConnect To Server--------------");
      iSwDownloadErrCode = 0;
      try
      {
        UpdateDebugWindow("Attempting to disconnect from server");
        phone.DisconnectServer();
        UpdateDebugWindow("Successfully disconnected from server");
        return true;
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
      }
      // Reached only after the catch block has run, so the failure message always follows the
      // exception text in the log.
      UpdateDebugWindow("Failed to disonnect from server");
      return false;
    }
    /// <summary>
    /// Test will disconnect from all servers.
    /// </summary>
    /// <returns></returns>
    public bool DisconnectFromAllServers()
    {
      // Broader than the single-server disconnects above; SB2MultiImageUpload also calls
      // DisconnectAllServers when it finds no connection.
      UpdateDebugWindow("------------DisConnect From All Servers--------------");
      iSwDownloadErrCode = 0;
      try
      {
        phone.DisconnectAllServers();
        return true;
      }
      catch (System.Exception ex)
      {
        Verify_Error_Type(true);
        UpdateDebugWindow(ex.Message);
      }
      return false;
    }
    /// <summary>
    /// Test expects a QPST connection.
    /// </summary>
    /// <returns></returns>
    [QTMTest(Description = "Test expects a QPST connection.")]
    public bool SB2MultiImageUpload()
    {
      iSwDownloadErrCode = 0;
      bool bWasErrAutoType = false;
      // The null check sits outside the try, so a missing phone object is reported with its own
      // code instead of as an exception.
      if (phone == null)
      {
        UpdateDebugWindow("Failed to get the phone object");
        iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_SB2MultiImageUpload;
        Verify_Error_Type(bWasErrAutoType);
        return false;
      }      
      UpdateDebugWindow("------------------------SB2MultiImageUpload------------------------\r\n");
      try
      {
        //check if the phone is connected correctly
        if (phone.IsPhoneConnected() == false)
        {
          UpdateDebugWindow("Phone is not connected correctly");
          iSwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PHONE_NOT_CONNECTED_CORRECTLY;
          Verify_Error_Type(bWasErrAutoType);
          phone.DisconnectAllServers();
          return false;
        }
        // Download messages are enabled only around the upload. The finally block also disables
        // them, so they are off even when the upload throws; on success they are disabled twice.
        phone.EnableSwDownloadMessagesCallback(true);

        // Half-second pause between enabling the callback and starting the upload.
        Thread.Sleep(500);

        // One call carries the whole configuration: file names from fields set elsewhere,
        // SelectOption flags cast to byte, and armprgID as int. The upload runs entirely inside
        // this call, and success means it returned without throwing.
        phone.UploadSB2MultiImage(swDirectoryName, sPartitionFileName, sDeviceBootLoader_FileName, sQFailSafeBootLoader_FileName, sOSBootLoader_FileName,
          sModem_FileName, sApps_FileName, sAppsBootLoader_FileName, sWinMobile_FileName, sDSP1FileName, sDSP2FileName, sMBR_FileName, sADSP_FileName, (byte)bUseEmergDL,
          (byte)bOverridePrtnTable, (byte)bUseTrustedMode, sSPC, (byte)bClearErrorLog,
          sStorageFile, (byte)bOverrideModelCheck, (byte)bSkipReset, (byte)bUseCustomArmProg, (int)armprgID);

        phone.EnableSwDownloadMessagesCallback(false);
        UpdateDebugWindow("-------------------------------------------------------------------");
        return true;
      }
      catch (System.Exception ex)
      {
        // Upload exceptions are marked with the true flag, unlike the null and not-connected
        // checks above, which pass false.
        bWasErrAutoType = true;
        Verify_Error_Type(bWasErrAutoType);
        UpdateDebugWindow(ex.Message);
        return false;
      }
      finally
      {
        // Runs on every exit from the try, including the not-connected return, so the callback is
        // never left enabled by this test.
        phone.EnableSwDownloadMessagesCallback(false);
      }
    }
  }
}
