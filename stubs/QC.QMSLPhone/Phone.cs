// Stand-in for the QMSL phone library (assembly QC.QMSLPhone) and the one phone behind it. Neither
// the library nor a phone can be had here, so this keeps one phone simulated in memory: no timing
// and no protocol, only what the calls were given and what earlier calls stored. It holds just the
// members SwDownload calls.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Xml;

namespace QC.QMSLPhone
{
    public enum LibraryModeEnum
    {
        QPST,
        QPHONEMS
    }

    public enum nv_items_enum_type
    {
    }

    public class Phone
    {
        public delegate void SwDownloadEventHandler(object sender, string information);

        public delegate void NvEventHandler(object sender, string information);

        public struct SWDL_UserPartitionHash
        {
            public string ImageFileName;
            public string SHA256Hash;
        }

        public struct SWDL_UserPartitionHashList
        {
            public int iNumOfFileHashEntry;
            public SWDL_UserPartitionHash[] pFileHashList;
        }

        public struct SWDL_eMMC_MetaBuild_SearchFileEntry
        {
            public string sSearchFileName;
        }

        public struct SWDL_eMMC_UserPartitionEntry
        {
            public string sRawProgramFileName;
            public string sPatchFileName;
        }

        public struct SWDL_eMMC_MetaBuild_SearchFileList
        {
            public int iNumOfSearchFileEntry;
            public SWDL_eMMC_MetaBuild_SearchFileEntry[] swdl_searchfileentry;
        }

        public struct SWDL_eMMC_UserPartitionFileList
        {
            public int iNumOfPartitionEntry;
            public SWDL_eMMC_UserPartitionEntry[] swdl_eMMC_userpartitionentry;
        }

        public struct SWDL_eMMC_MetaBuild_ContentFileList
        {
            public SWDL_eMMC_MetaBuild_SearchFileList pSearchFileList;
            public SWDL_eMMC_UserPartitionFileList pUserPartitionFileList;
        }

        // The phone's own identity.
        private const ulong SaharaVersion = 2;
        private const ulong SerialNumber = 0x5A3C91E7;
        private const ulong MsmId = 0x000A50E1;
        private const string PkHash = "9F2C4B71D0E38A565C1B0F7E2D94A3C8B6170E5FD2A94C3B81E6F0D75A2C9B14";
        private const string SoftwareVersion = "MPSS.SIM.2.1-00042";
        private const string BuildDate = "Mar 14 2019 10:21:07";
        private const long StorageSectors = 61071360;
        private const int SectorSize = 512;
        private const string NumDiskSectors = "NUM_DISK_SECTORS-";

        public static readonly Phone PhoneInstance = new Phone();

        public event SwDownloadEventHandler OnSwDownloadEvent;
        public event NvEventHandler OnNvEvent;

        private bool connected;
        private bool downloadMode;
        private uint lastPort;
        private string lastError = "";
        private string logFile;
        private bool qcnCallBacks;
        private byte readBackMode;
        private HashSet<string> skipFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> digests = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, object> settings = new Dictionary<string, object>();
        private readonly SortedDictionary<int, byte[]> nvItems = new SortedDictionary<int, byte[]>();
        private SortedDictionary<int, byte[]> pendingNvItems = new SortedDictionary<int, byte[]>();
        private readonly Dictionary<string, byte[]> phoneFiles = new Dictionary<string, byte[]>();
        private byte[] efsImage;
        /// <summary>
        /// Physical partition -> sector index -> 512 bytes; a sector never written reads as zeros.
        /// </summary>
        private readonly Dictionary<uint, Dictionary<long, byte[]>> storage = new Dictionary<uint, Dictionary<long, byte[]>>();

        private Phone()
        {
        }

        private static uint PhonePort
        {
            get
            {
                string port = Environment.GetEnvironmentVariable("QMSL_PHONE_PORT");
                return String.IsNullOrEmpty(port) ? 1 : uint.Parse(port);
            }
        }

        #region Library

        public void SetLibraryMode(LibraryModeEnum mode)
        {
            Log();
            settings["LibraryMode"] = mode;
        }

        public void QPHONEMS_SetFireHoseLibSrc(bool isQmslLib)
        {
            Log();
            settings["FireHoseLibSrc"] = isQmslLib;
        }

        public void QPHONEMS_SetupStrmDlRetries(int sleepTimeToRetryHello, int maxTriesToHello, int sleepTimeToRetryNop, int maxTriesToNop)
        {
            Log();
            settings["StrmDlRetries"] = new int[] { sleepTimeToRetryHello, maxTriesToHello, sleepTimeToRetryNop, maxTriesToNop };
        }

        public void QPHONEMS_SetFactoryToken(string token)
        {
            Log();
            settings["FactoryToken"] = token;
        }

        public void EnableSwDownloadMessagesCallback(bool enabled)
        {
            Log();
            settings["SwDownloadMessagesCallback"] = enabled;
        }

        public void EnableQcnNvItemCallBacks()
        {
            Log();
            qcnCallBacks = true;
        }

        public void DisableQcnNvItemCallBacks()
        {
            Log();
            qcnCallBacks = false;
        }

        public void StartLogging(string logFileName)
        {
            File.WriteAllText(logFileName, "");
            logFile = logFileName;
            Log();
        }

        public void StopLogging()
        {
            Log();
            logFile = null;
        }

        public void SetLogFlags()
        {
            Log();
        }

        public void GetLastSoftwareDownloadErrorInfo(ref string errorInfo)
        {
            Log();
            errorInfo = lastError;
        }

        /// <summary>
        /// The whole file is hashed; the sector arguments are not used.
        /// </summary>
        public void QPHONEMS_HashFileSHA256(string fileName, int sectorSizeInBytes, int startSector, int numSectors, ref string sha256Hash)
        {
            Log();
            sha256Hash = Sha256(File.ReadAllBytes(Existing("", fileName)));
        }

        public void QPHONEMS_FFUToRawProgram(string ffuFileName, string targetFolder)
        {
            Log();
            string bin = Path.Combine(targetFolder, Path.GetFileNameWithoutExtension(ffuFileName) + ".bin");
            File.Copy(Existing("", ffuFileName), bin, true);

            XmlDocument rawProgram = new XmlDocument();
            XmlElement data = rawProgram.CreateElement("data");
            XmlElement program = rawProgram.CreateElement("program");
            program.SetAttribute("SECTOR_SIZE_IN_BYTES", SectorSize.ToString());
            program.SetAttribute("filename", Path.GetFileName(bin));
            program.SetAttribute("label", "FFU");
            program.SetAttribute("num_partition_sectors", ((new FileInfo(bin).Length + SectorSize - 1) / SectorSize).ToString());
            program.SetAttribute("physical_partition_number", "0");
            program.SetAttribute("start_sector", "0");
            data.AppendChild(program);
            rawProgram.AppendChild(data);
            rawProgram.Save(Path.Combine(targetFolder, "rawprogram0.xml"));

            XmlDocument patch = new XmlDocument();
            patch.AppendChild(patch.CreateElement("patches"));
            patch.Save(Path.Combine(targetFolder, "patch0.xml"));
        }

        #endregion

        #region Connection

        public void connectToServerAutoDetect(uint port, uint timeout)
        {
            Log();
            lastPort = port;
            connected = port == PhonePort || port == uint.MaxValue;
        }

        public void ConnectToServer_Sahara(uint port, ref ulong version, int mode, ulong timeout)
        {
            Log();
            Connect(port);
            version = SaharaVersion;
        }

        public void ConnectToServer_Sahara(uint port, ref ulong version, ref ulong serialNumber, ref ulong msmId, ref string pkHash, int mode, ulong timeout)
        {
            Log();
            Connect(port);
            version = SaharaVersion;
            serialNumber = SerialNumber;
            msmId = MsmId;
            pkHash = PkHash;
        }

        public void ConnectToServer_FireHose(uint port)
        {
            Log();
            Connect(port);
        }

        public void ConnectToServerSimple_FireHose()
        {
            Log();
            Connect(lastPort);
        }

        public bool IsPhoneConnected()
        {
            Log();
            return connected;
        }

        public void DisconnectServer()
        {
            Log();
            connected = false;
        }

        public void DisconnectServer_Sahara()
        {
            Log();
            connected = false;
        }

        public void DisconnectServer_FireHose()
        {
            Log();
            connected = false;
        }

        public void DisconnectAllServers()
        {
            Log();
            connected = false;
        }

        #endregion

        #region Modes

        public void QPHONEMS_SwitchToDownloadMode(int sleepTimeToDownloadMode, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, 0);
            error = Attempt(() => downloadMode = true);
        }

        public void QPHONEMS_SwitchToDownloadMode_OptionalValidation(int sleepTimeToDownloadMode, bool withNopValidation, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, 0);
            error = Attempt(() => downloadMode = true);
        }

        public void QPHONEMS_SwitchToEDL()
        {
            Enter();
            downloadMode = true;
        }

        public void ResetPhone(int milliSecWaitAfterReset)
        {
            Enter();
            downloadMode = false;
        }

        public void QPHONEMS_DLoad_Reset(int timeout)
        {
            Enter();
            downloadMode = false;
        }

        public void QPHONEMS_StrmDownload_Reset(int timeout)
        {
            Enter();
            downloadMode = false;
        }

        public void QPHONEMS_FireHosePower_WithDelay(string action, uint delayInSeconds)
        {
            Enter();
            if (!action.Equals("reset", StringComparison.OrdinalIgnoreCase) && !action.Equals("off", StringComparison.OrdinalIgnoreCase))
            {
                throw Fail("Unknown power action: " + action);
            }
            downloadMode = false;
        }

        public void CheckPhoneStatus(int timeout)
        {
            Enter();
            RequireDownloadMode();
        }

        public void QPHONEMS_DLoad_SendNop(int timeout)
        {
            Enter();
            RequireDownloadMode();
        }

        public void QPHONEMS_DLoadVersionReq(int timeout)
        {
            Enter();
            RequireDownloadMode();
            Report("DLoad version: " + SoftwareVersion);
        }

        public void GetPhoneVersionInfo(ref string version, ref string buildDate)
        {
            Enter();
            version = SoftwareVersion;
            buildDate = BuildDate;
        }

        #endregion

        #region Sending files

        public void UploadSB2MultiImage(string directory, string partitionFile, string deviceBootLoader, string failSafeBootLoader, string osBootLoader,
            string modem, string apps, string appsBootLoader, string winMobile, string dsp1, string dsp2, string mbr, string adsp, byte useEmergencyDownload,
            byte overridePartitionTable, byte useTrustedMode, string spc, byte clearErrorLog,
            string storageFile, byte overrideModelCheck, byte skipReset, byte useCustomArmProg, int armPrgId)
        {
            Enter();
            SendFiles(directory, partitionFile, deviceBootLoader, failSafeBootLoader, osBootLoader, modem, apps, appsBootLoader, winMobile, dsp1, dsp2, mbr, adsp);
        }

        public void QPHONEMS_UploadSB1MultiImage(string directory, string armPrg, string partitionFile, string primaryBootLoader,
            string qcSecBootLoader, string qcSecBootLoaderHeader, string oemSecBootLoader, string oemSecBootLoaderHeader,
            string modem, string modemHeader, string apps, string appsHeader, string appsBootLoader, string appsBootLoaderHeader,
            string winMobile, string dsp1, string mbr, string adsp, string cefsModem,
            byte overridePartitionTable, byte useTrustedMode, byte skipGoToDownload, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, sleepTimeToGoCommand);
            error = Attempt(() => SendFiles(directory, armPrg, partitionFile, primaryBootLoader, qcSecBootLoader, qcSecBootLoaderHeader,
                oemSecBootLoader, oemSecBootLoaderHeader, modem, modemHeader, apps, appsHeader, appsBootLoader, appsBootLoaderHeader,
                winMobile, dsp1, mbr, adsp, cefsModem));
        }

        public void QPHONEMS_UploadSB2MultiImage(string directory, string armPrg, string partitionFile, string deviceBootLoader,
            string failSafeBootLoader, string osBootLoader, string modem, string apps, string appsBootLoader, string winMobile,
            string dsp1, string dsp2, string mbr, string adsp, string trustZone, string rofs1, string rofs2, string rofs3, string cefsModem,
            byte overridePartitionTable, byte useTrustedMode, byte skipGoToDownload, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, sleepTimeToGoCommand);
            error = Attempt(() => SendFiles(directory, armPrg, partitionFile, deviceBootLoader, failSafeBootLoader, osBootLoader,
                modem, apps, appsBootLoader, winMobile, dsp1, dsp2, mbr, adsp, trustZone, rofs1, rofs2, rofs3, cefsModem));
        }

        public void UploadHexFile(string directory, string hexFile, string spc, byte clearErrorLog, byte overrideModelCheck, byte skipReset,
            byte useCustomArmProg, byte uploadArmProg, byte doAutoRestoreBackup, string autoRestoreBackupName)
        {
            Enter();
            SendFiles(directory, hexFile);
        }

        public void QPHONEMS_UploadEmmcUserParitionImage(string armPrg, string partitionImage, byte useTrustedMode, byte skipGoToDownload,
            int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, sleepTimeToGoCommand);
            error = Attempt(() => SendFiles("", armPrg, partitionImage));
        }

        public void QPHONEMS_UploadNORImage(string armPrg, string norImage, byte skipGoToDownload, byte downloadReset,
            int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, sleepTimeToGoCommand);
            error = Attempt(() => SendFiles("", armPrg, norImage));
        }

        public void QPHONEMS_UploadEmmcUserParitionImageWithCDT(string armPrg, string rawProgramFile, string patchFile, string partitionImage,
            byte useTrustedMode, int sleepTimeToDownloadMode, int sleepTimeToGoCommand, ref uint error)
        {
            LogWaits(sleepTimeToDownloadMode, sleepTimeToGoCommand);
            error = Attempt(() => SendFiles("", armPrg, rawProgramFile, patchFile, partitionImage));
        }

        /// <summary>
        /// Only the first numberOfPartitionFiles partition files are sent.
        /// </summary>
        public void QPHONEMS_DownloadUserPartitions(string armPrg, string partitionTable,
            string partitionName1, string partitionFile1, string partitionName2, string partitionFile2,
            string partitionName3, string partitionFile3, string partitionName4, string partitionFile4,
            string partitionName5, string partitionFile5, string partitionName6, string partitionFile6,
            string partitionName7, string partitionFile7, string partitionName8, string partitionFile8,
            string partitionName9, string partitionFile9, string partitionName10, string partitionFile10,
            int numberOfPartitionFiles)
        {
            Enter();
            string[] partitionFiles = { partitionFile1, partitionFile2, partitionFile3, partitionFile4, partitionFile5,
                partitionFile6, partitionFile7, partitionFile8, partitionFile9, partitionFile10 };
            SendFiles("", new[] { armPrg, partitionTable }.Concat(partitionFiles.Take(numberOfPartitionFiles)).ToArray());
        }

        public void StartFactoryImageDownload(string imageFile, byte useCustomArmProg, uint armPrgId)
        {
            Enter();
            SendFiles("", imageFile);
        }

        public void QPHONEMS_SaharaArmPrgDownload(string armPrg)
        {
            Enter();
            SendFiles("", armPrg);
        }

        public void UploadCEFSFile(string modemFile, string partitionFile)
        {
            Enter();
            List<string> paths = CheckFiles("", modemFile, partitionFile);
            efsImage = SendFile(paths[0]);
            SendFile(paths[1]);
        }

        public void DownloadCEFSFile(string hostFile)
        {
            Enter();
            if (efsImage == null)
            {
                throw Fail("No EFS image on the phone");
            }
            File.WriteAllBytes(hostFile, efsImage);
        }

        #endregion

        #region Firehose

        public void QPHONEMS_FireHoseNOP()
        {
            Enter();
        }

        public void QPHONEMS_Sahara_SetImageTransferMode(ref ulong version, int timeout)
        {
            Enter();
            settings["SaharaImageTransferTimeout"] = timeout;
            version = SaharaVersion;
        }

        public void QPHONEMS_EnableSkipStorageInit_FireHose(bool enabled)
        {
            Enter();
            settings["SkipStorageInit"] = enabled;
        }

        public void QPHONEMS_FireHoseConfigure(string maxPayloadSizeInBytes, string memoryName, string targetName, string ackPacketNumber,
            bool useAckRawDataAttr, bool useSkipWriteAttr, bool useAlwaysValidateAttr, bool useVerboseAttr, bool useAckRawDataEveryNumPackets)
        {
            Enter();
            Number(maxPayloadSizeInBytes, "Payload size");
            Number(ackPacketNumber, "ACK count");
            settings["FireHoseConfigure"] = new object[] { maxPayloadSizeInBytes, memoryName, targetName, ackPacketNumber,
                useAckRawDataAttr, useSkipWriteAttr, useAlwaysValidateAttr, useVerboseAttr, useAckRawDataEveryNumPackets };
        }

        public void QPHONEMS_FirehoseSetConfig_CommaDelimitedSkipFiles(string commaDelimitedSkipFiles)
        {
            Enter();
            skipFiles = new HashSet<string>((commaDelimitedSkipFiles ?? "").Split(',').Select(name => name.Trim()).Where(name => name.Length > 0),
                StringComparer.OrdinalIgnoreCase);
        }

        public void QPHONEMS_FireHoseSetBootableStorageDrive(string driveNumber)
        {
            Enter();
            settings["BootableStorageDrive"] = Number(driveNumber, "Drive number");
        }

        public void QPHONEMS_ExecuteCommandXML_FireHose(string commandXmlFile)
        {
            Enter();
            new XmlDocument().Load(commandXmlFile);
        }

        public void QPHONEMS_EnableVIP_FireHose(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            Enter();
            settings["VIP"] = new object[] { maxDigestTableSize, digestTableToSign, chainedDigestTable };
        }

        public void QPHONEMS_EnableDryRun_FireHose(uint maxDigestTableSize, string digestTableToSign, string chainedDigestTable)
        {
            Enter();
            settings["DryRun"] = new object[] { maxDigestTableSize, digestTableToSign, chainedDigestTable };
        }

        public void QPHONEMS_EnableReadDataValidation_FireHose(byte mode)
        {
            Enter();
            readBackMode = mode;
        }

        public void QPHONEMS_EnableDataLogToFile_FireHose(bool enabled)
        {
            Enter();
            settings["DataLogToFile"] = enabled;
        }

        public void QPHONEMS_SetSendDataDelay_FireHose(int delayInMilliSeconds)
        {
            Enter();
            settings["SendDataDelay"] = delayInMilliSeconds;
        }

        public void QPHONEMS_FireHoseSetBuildValidationDigest(SWDL_UserPartitionHashList fileHashList)
        {
            Enter();
            foreach (SWDL_UserPartitionHash hash in fileHashList.pFileHashList.Take(fileHashList.iNumOfFileHashEntry))
            {
                if (!String.IsNullOrEmpty(hash.ImageFileName))
                {
                    digests[hash.ImageFileName] = hash.SHA256Hash;
                }
            }
        }

        public void QPHONEMS_UploadEmmcImage_FireHose(string rawProgramFile, string patchFile, ref float imageSizeInMB, ref float throughput)
        {
            Enter();
            Upload(new[] { rawProgramFile }, new[] { patchFile }, null, true, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcImage_FireHose_NoPatch(string rawProgramFile, ref float imageSizeInMB, ref float throughput, bool readRawProgramTopToBottom)
        {
            Enter();
            Upload(new[] { rawProgramFile }, new string[0], null, readRawProgramTopToBottom, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcImages_FireHose(string rawProgramFile1, string patchFile1, string rawProgramFile2, string patchFile2,
            string rawProgramFile3, string patchFile3, string rawProgramFile4, string patchFile4, string rawProgramFile5, string patchFile5,
            string rawProgramFile6, string patchFile6, string rawProgramFile7, string patchFile7, string rawProgramFile8, string patchFile8,
            string rawProgramFile9, string patchFile9, string rawProgramFile10, string patchFile10,
            ref float imageSizeInMB, ref float throughput, int numberOfFiles)
        {
            Enter();
            string[] rawPrograms = { rawProgramFile1, rawProgramFile2, rawProgramFile3, rawProgramFile4, rawProgramFile5,
                rawProgramFile6, rawProgramFile7, rawProgramFile8, rawProgramFile9, rawProgramFile10 };
            string[] patches = { patchFile1, patchFile2, patchFile3, patchFile4, patchFile5,
                patchFile6, patchFile7, patchFile8, patchFile9, patchFile10 };
            Upload(rawPrograms.Take(numberOfFiles), patches.Take(numberOfFiles), null, true, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcMetaBuildContent_FireHose(SWDL_eMMC_MetaBuild_ContentFileList contentFileList, ref float imageSizeInMB, ref float throughput)
        {
            Enter();
            IEnumerable<SWDL_eMMC_UserPartitionEntry> entries = contentFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry
                .Take(contentFileList.pUserPartitionFileList.iNumOfPartitionEntry);
            List<string> searchFiles = contentFileList.pSearchFileList.swdl_searchfileentry
                .Take(contentFileList.pSearchFileList.iNumOfSearchFileEntry).Select(entry => entry.sSearchFileName).ToList();
            Upload(entries.Select(entry => entry.sRawProgramFileName), entries.Select(entry => entry.sPatchFileName), searchFiles, true,
                ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_UploadEmmcSingleImage_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes,
            string imageFile, ref float imageSizeInMB, ref float throughput)
        {
            Enter();
            Stopwatch watch = Stopwatch.StartNew();
            byte[] data = SendFile(Existing("", imageFile));
            Array.Resize(ref data, (int)Math.Min(data.Length, (long)numPartitionSectors * sectorSizeInBytes));
            Transfer(physicalPartitionNumber, StartSector(startSector, sectorSizeInBytes) * sectorSizeInBytes, data, true);
            Measure(watch, data.Length, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_ReadEmmcDataBlock_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes,
            string hostFile, ref float imageSizeInMB, ref float throughput)
        {
            Enter();
            Stopwatch watch = Stopwatch.StartNew();
            byte[] data = new byte[(long)numPartitionSectors * sectorSizeInBytes];
            Transfer(physicalPartitionNumber, StartSector(startSector, sectorSizeInBytes) * sectorSizeInBytes, data, false);
            File.WriteAllBytes(hostFile, data);
            Measure(watch, data.Length, ref imageSizeInMB, ref throughput);
        }

        public void QPHONEMS_FireHoseGetStorageInfo(string physicalPartitionNumber, ref string storageInfo)
        {
            Enter();
            Number(physicalPartitionNumber, "Physical partition number");
            storageInfo = "num_partition_sectors=" + StorageSectors + "\nSECTOR_SIZE_IN_BYTES=" + SectorSize;
        }

        public void QPHONEMS_FireHoseErase(string physicalPartitionNumber, uint timeout)
        {
            Enter();
            storage.Remove((uint)Number(physicalPartitionNumber, "Physical partition number"));
        }

        public void EraseEMMCSectors(int timeout, int startSector, int numSectors)
        {
            Enter();
            Dictionary<long, byte[]> sectors;
            if (storage.TryGetValue(0, out sectors))
            {
                for (long sector = startSector; sector < (long)startSector + numSectors; sector++)
                {
                    sectors.Remove(sector);
                }
            }
        }

        #endregion

        #region NV and EFS

        public void NVWrite(nv_items_enum_type item, byte[] data, short length)
        {
            Enter();
            byte[] copy = new byte[length];
            Array.Copy(data, copy, length);
            nvItems[(int)item] = copy;
        }

        public void NVRead(nv_items_enum_type item, byte[] buffer, short length)
        {
            Enter();
            byte[] data;
            if (!nvItems.TryGetValue((int)item, out data))
            {
                throw Fail("NV item " + (int)item + " is not active");
            }
            Array.Copy(data, buffer, Math.Min(data.Length, Math.Min(length, buffer.Length)));
        }

        public void NV_SetTargetSupportMultiSIM(bool targetSupportMultiSim)
        {
            Enter();
            settings["TargetSupportMultiSIM"] = targetSupportMultiSim;
        }

        public void NV_SetCurrentSubscriptionIndex(int subscriptionIndex)
        {
            Enter();
            settings["CurrentSubscriptionIndex"] = subscriptionIndex;
        }

        public void NV_LoadNVDefinitionFile(string definitionFile, ref int numItemsLoaded, ref int errorCode)
        {
            Enter();
            numItemsLoaded = File.ReadAllLines(Existing("", definitionFile)).Count(line => line.Trim().Length > 0);
            errorCode = 0;
        }

        public void NV_LoadNVsFromMobile(ref int numItemsLoaded, ref int errorCode)
        {
            Enter();
            foreach (int item in nvItems.Keys)
            {
                NvEvent("Read NV item " + item + " from the phone");
            }
            numItemsLoaded = nvItems.Count;
            errorCode = 0;
        }

        public void NV_WriteNVsToQCN(string qcnFile, ref int errorCode)
        {
            Enter();
            WriteQcn(qcnFile);
            errorCode = 0;
        }

        public void BackupNVFromMobileToQCN(string qcnFile, ref int resultCode)
        {
            Enter();
            WriteQcn(qcnFile);
            resultCode = 0;
        }

        /// <summary>
        /// Reads a file written by NV_WriteNVsToQCN; NV_WriteNVsToMobile then stores its items.
        /// </summary>
        public void LoadNVsFromQCN(string qcnFile, ref int numItemsLoaded, ref int resultCode)
        {
            Enter();
            pendingNvItems = new SortedDictionary<int, byte[]>();
            foreach (string line in File.ReadAllLines(Existing("", qcnFile)).Where(line => line.Trim().Length > 0))
            {
                string[] parts = line.Split('=');
                byte[] data = new byte[parts[1].Length / 2];
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = Convert.ToByte(parts[1].Substring(2 * i, 2), 16);
                }
                pendingNvItems[int.Parse(parts[0])] = data;
                NvEvent("Read NV item " + parts[0] + " from " + qcnFile);
            }
            numItemsLoaded = pendingNvItems.Count;
            resultCode = 0;
        }

        public void NV_WriteNVsToMobile(ref int resultCode)
        {
            Enter();
            foreach (KeyValuePair<int, byte[]> item in pendingNvItems)
            {
                nvItems[item.Key] = item.Value;
                NvEvent("Wrote NV item " + item.Key + " to the phone");
            }
            resultCode = 0;
        }

        public void SendSPC(byte[] spc)
        {
            Enter();
            if (spc.Length != 6)
            {
                throw Fail("SPC must be 6 bytes");
            }
            settings["SPC"] = spc;
        }

        public void EFS_SyncWithWait(int timeout)
        {
            Enter();
        }

        public void FTM_AP_WriteFile(ref ushort errorCode, string remoteFile, string localFile)
        {
            Enter();
            phoneFiles[remoteFile] = File.ReadAllBytes(Existing("", localFile));
            errorCode = 0;
        }

        public void FTM_AP_ReadFile(ref ushort errorCode, string remoteFile, string localFile)
        {
            Enter();
            byte[] data;
            if (!phoneFiles.TryGetValue(remoteFile, out data))
            {
                lastError = "no file " + remoteFile + " on the phone";
                errorCode = 1;
                return;
            }
            File.WriteAllBytes(localFile, data);
            errorCode = 0;
        }

        #endregion

        #region Helpers

        private void Log([CallerMemberName] string call = "")
        {
            if (logFile != null)
            {
                File.AppendAllText(logFile, call + Environment.NewLine);
            }
        }

        /// <summary>
        /// Log line of a call that is given its waits, in milliseconds.
        /// </summary>
        private void LogWaits(int sleepTimeToDownloadMode, int sleepTimeToGoCommand, [CallerMemberName] string call = "")
        {
            Log(call + " sleepTimeToDownloadMode=" + sleepTimeToDownloadMode + " sleepTimeToGoCommand=" + sleepTimeToGoCommand);
        }

        /// <summary>
        /// Start of every call that needs the phone.
        /// </summary>
        private void Enter([CallerMemberName] string call = "")
        {
            Log(call);
            RequireConnected();
        }

        private void RequireConnected()
        {
            if (!connected)
            {
                throw Fail("Phone is not connected");
            }
        }

        private void RequireDownloadMode()
        {
            if (!downloadMode)
            {
                throw Fail("Phone is not in download mode");
            }
        }

        /// <summary>
        /// For calls that report through an error code: 0 when the action succeeds, else 1 with
        /// the reason kept as the last error text.
        /// </summary>
        private uint Attempt(Action action)
        {
            try
            {
                RequireConnected();
                action();
                lastError = "";
                return 0;
            }
            catch (Exception e)
            {
                lastError = e.Message;
                return 1;
            }
        }

        /// <summary>
        /// The exception of a failed call; its reason is kept as the last error text.
        /// </summary>
        private Exception Fail(string reason)
        {
            lastError = reason;
            return new Exception(reason);
        }

        private void Connect(uint port)
        {
            lastPort = port;
            if (port != PhonePort && port != uint.MaxValue)
            {
                throw Fail("no phone on COM" + port);
            }
            connected = true;
        }

        private long Number(string text, string what)
        {
            long number;
            if (!long.TryParse(text, out number))
            {
                throw Fail(what + " is not a number: " + text);
            }
            return number;
        }

        private string Existing(string directory, string fileName)
        {
            string path = Path.Combine(directory, fileName);
            if (!File.Exists(path))
            {
                throw Fail("file not found: " + path);
            }
            return path;
        }

        /// <summary>
        /// The full paths of the non-empty names; the first one missing fails.
        /// </summary>
        private List<string> CheckFiles(string directory, params string[] fileNames)
        {
            return fileNames.Where(name => !String.IsNullOrEmpty(name)).Select(name => Existing(directory, name)).ToList();
        }

        private void SendFiles(string directory, params string[] fileNames)
        {
            foreach (string path in CheckFiles(directory, fileNames))
            {
                SendFile(path);
            }
        }

        private byte[] SendFile(string path)
        {
            Stopwatch watch = Stopwatch.StartNew();
            byte[] data = File.ReadAllBytes(path);
            watch.Stop();
            Report("Downloaded " + path + " in " + (long)Math.Ceiling(watch.Elapsed.TotalMilliseconds) + "ms");
            return data;
        }

        private void Report(string information)
        {
            OnSwDownloadEvent?.Invoke(this, information);
        }

        private void NvEvent(string information)
        {
            if (qcnCallBacks)
            {
                OnNvEvent?.Invoke(this, information);
            }
        }

        private void WriteQcn(string qcnFile)
        {
            List<string> lines = new List<string>();
            foreach (KeyValuePair<int, byte[]> item in nvItems)
            {
                lines.Add(item.Key + "=" + BitConverter.ToString(item.Value).Replace("-", ""));
                NvEvent("Wrote NV item " + item.Key + " to " + qcnFile);
            }
            File.WriteAllLines(qcnFile, lines);
        }

        private static string Sha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
            }
        }

        /// <summary>
        /// A sector number, or NUM_DISK_SECTORS-n counted back from the end of storage in sectors of
        /// the given size; a trailing '.' is allowed.
        /// </summary>
        private long StartSector(string text, uint sectorSizeInBytes)
        {
            text = text.Trim().TrimEnd('.');
            if (text.StartsWith(NumDiskSectors))
            {
                return StorageSectors * SectorSize / sectorSizeInBytes - Number(text.Substring(NumDiskSectors.Length), "Start sector");
            }
            return Number(text, "Start sector");
        }

        /// <summary>
        /// Writes data to, or fills data from, storage at a byte offset of a physical partition.
        /// </summary>
        private void Transfer(uint partition, long offset, byte[] data, bool write)
        {
            Dictionary<long, byte[]> sectors;
            if (!storage.TryGetValue(partition, out sectors))
            {
                sectors = new Dictionary<long, byte[]>();
                storage[partition] = sectors;
            }
            int done = 0;
            while (done < data.Length)
            {
                long index = (offset + done) / SectorSize;
                int at = (int)((offset + done) % SectorSize);
                int count = Math.Min(SectorSize - at, data.Length - done);
                byte[] sector;
                if (!sectors.TryGetValue(index, out sector))
                {
                    sector = new byte[SectorSize];
                    if (write)
                    {
                        sectors[index] = sector;
                    }
                }
                if (write)
                {
                    Array.Copy(data, done, sector, at, count);
                }
                else
                {
                    Array.Copy(sector, at, data, done, count);
                }
                done += count;
            }
        }

        private static void Measure(Stopwatch watch, long bytes, ref float imageSizeInMB, ref float throughput)
        {
            double seconds = watch.Elapsed.TotalSeconds;
            imageSizeInMB = bytes / 1048576f;
            throughput = seconds > 0 ? (float)(imageSizeInMB / seconds) : 0;
        }

        /// <summary>
        /// Writes the images named by the rawprogram files' program elements to storage. Images are
        /// found beside their rawprogram file, or by file name in searchFiles when that is given.
        /// </summary>
        private void Upload(IEnumerable<string> rawProgramFiles, IEnumerable<string> patchFiles, List<string> searchFiles, bool topToBottom,
            ref float imageSizeInMB, ref float throughput)
        {
            Stopwatch watch = Stopwatch.StartNew();
            long written = 0;
            CheckFiles("", patchFiles.ToArray());
            foreach (string rawProgramFile in CheckFiles("", rawProgramFiles.ToArray()))
            {
                XmlDocument rawProgram = new XmlDocument();
                rawProgram.Load(rawProgramFile);
                List<XmlElement> programs = rawProgram.GetElementsByTagName("program").Cast<XmlElement>().ToList();
                if (!topToBottom)
                {
                    programs.Reverse();
                }
                foreach (XmlElement program in programs)
                {
                    string fileName = program.GetAttribute("filename");
                    if (fileName.Length == 0 || skipFiles.Contains(Path.GetFileName(fileName)))
                    {
                        continue;
                    }
                    string path = searchFiles == null
                        ? Existing(Path.GetDirectoryName(rawProgramFile), fileName)
                        : searchFiles.FirstOrDefault(file => String.Equals(Path.GetFileName(file), Path.GetFileName(fileName), StringComparison.OrdinalIgnoreCase));
                    if (path == null || !File.Exists(path))
                    {
                        throw Fail("file not found: " + (path ?? fileName));
                    }
                    byte[] data = SendFile(path);
                    string digest;
                    if (readBackMode != 0 && digests.TryGetValue(fileName, out digest) && !String.Equals(digest, Sha256(data), StringComparison.OrdinalIgnoreCase))
                    {
                        throw Fail("Digest mismatch: " + fileName);
                    }
                    uint sectorSizeInBytes = (uint)Number(program.GetAttribute("SECTOR_SIZE_IN_BYTES"), "SECTOR_SIZE_IN_BYTES");
                    Transfer((uint)Number(program.GetAttribute("physical_partition_number"), "physical_partition_number"),
                        StartSector(program.GetAttribute("start_sector"), sectorSizeInBytes) * sectorSizeInBytes, data, true);
                    written += data.Length;
                }
            }
            Measure(watch, written, ref imageSizeInMB, ref throughput);
        }

        #endregion
    }
}
