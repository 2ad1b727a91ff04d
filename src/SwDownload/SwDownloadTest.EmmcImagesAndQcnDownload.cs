/*
 * Runs test steps that drive a connected phone for storage and NV work: writing a constant byte
 * pattern over an eMMC sector range, backing up and restoring sector ranges as files, picking an
 * image folder from the reported storage size, sending download-mode NOP packets, uploading eMMC
 * and NOR images, setting NV subscription options, and saving NV items to a QCN file. Several
 * methods resolve bare file names against the folder in the global variable
 * BINARY_IMAGE_FOLDER_PATH, which QPHONEMS_SelectBuildPathByStorageSize_FireHose writes. That
 * method must therefore run before those steps if the folder is to follow the storage size. Errors
 * are caught, logged with UpdateDebugWindow and reported as a false result. Some paths also fill
 * SwDownloadErrCode, QMSLErrorCode, SwDownloadErrorInfo or SwDownloadTestTime for the caller to
 * read.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using QC.QMSLPhone;
using System.Management;    // Need to add a reference to System.Management.dll.

using QC.QTMDotNetKernelInterface;

using System.Runtime.CompilerServices;

namespace SwDownload
{
    public partial class SwDownloadTest
    {
        /// <param name="patten">empty patten, specify zero out or one out</param>
        /// <param name="physicalPartitionNumber">the physical partition number of emmc</param>
        /// <param name="numPartitionSectors">empty sector number</param>
        /// <param name="startSector">start sector index, can be a positive number or NUM_DISK_SECTORS-n</param>
        /// <param name="sectorSizeInBytes">sector size in bytes</param>
        /// <param name="imageSizeInMB">return the flash size(MB)</param>
        /// <param name="throughput">return the flash speed</param>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        [QTMParameter(ArgumentName = "patten", DefaultValue = "EMPTY_PATTEN.EMPTY_PATTEN_ALL_0", Description = "empty patten, specify zero out or one out")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        public bool QPHONEMS_FireHose_Empty(EMPTY_PATTEN patten, uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes, out float imageSizeInMB, out float throughput)
        {
            // The out values are zeroed first, so a failure before the upload reports 0 MB and 0
            // throughput.
            imageSizeInMB = 0;
            throughput = 0;
            UpdateDebugWindow("------------------------QPHONEMS_FireHose_Empty------------------------\r\n");
            // Records whether this call holds rawprogram_mutex, so the finally block releases it
            // only when an exception is thrown between taking it and the normal release.
            bool haveMutex = false;
            try
            {
                //locate the file
                string partitionImageFileName;

                // The pattern file is kept in the shared image folder and reused by later calls
                // that ask for the same geometry.
                string sBuildDir = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

                if (!Directory.Exists(sBuildDir))
                {
                    throw new Exception("Image directory does not exists !" + sBuildDir);
                }

                // The file name encodes the pattern, start sector, sector count and sector size,
                // so each region shape gets its own cached file. For example, all-zero, start "0",
                // 256 sectors of 512 bytes gives Zero_Out_0_256_512.bin, 131072 bytes long.
                if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                {
                    partitionImageFileName = Path.Combine(sBuildDir, "Zero_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }
                else
                {
                    partitionImageFileName = Path.Combine(sBuildDir, "One_Out_" + startSector + "_" + numPartitionSectors.ToString() + "_" + sectorSizeInBytes.ToString() + ".bin");
                }

                // Creation and verification of the shared pattern file are serialized, so another
                // caller sharing this mutex cannot read a file that is still being written.
                rawprogram_mutex.WaitOne();
                haveMutex = true;
                //create the image file if it is not exist
                if (!System.IO.File.Exists(partitionImageFileName))
                {
                    UpdateDebugWindow("The empty section file does not exists, create it");
                    //create the empty section file
                    using (FileStream imgFile = File.OpenWrite(partitionImageFileName))
                    {
                        // One sector-sized buffer is written numPartitionSectors times, so memory
                        // use stays at one sector whatever the region size. A count of zero yields
                        // an empty file.
                        byte[] mem = new byte[sectorSizeInBytes];
                        if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                        {
                            // A newly allocated byte array is already all zero; the clear makes
                            // the zero pattern explicit.
                            Array.Clear(mem, 0, (int)sectorSizeInBytes);
                        }
                        else
                        {
                            // For the one-out pattern, every byte of the sector buffer is set to
                            // 0xff through memset.
                            SwDownloadTest.memset(mem, 0xff, (int)sectorSizeInBytes);
                        }

                        for (uint i = 0; i < numPartitionSectors; ++i)
                        {
                            imgFile.Write(mem, 0, (int)sectorSizeInBytes);
                        }
                        imgFile.Close();
                    }
                }
                //verify the file
                using (FileStream file = File.OpenRead(partitionImageFileName))
                {
                    //check the size
                    FileInfo fileInfo = new FileInfo(partitionImageFileName);
                    // The product is computed as long because the uint product can overflow. For
                    // example, 8388608 sectors of 512 bytes is 4294967296 bytes, one more than
                    // uint can hold.
                    if (fileInfo.Length != ((long)sectorSizeInBytes * numPartitionSectors))
                    {
                        throw new Exception("empty section file size is not correct");
                    }
                    //verify data
                    byte[] ref_mem = new byte[sectorSizeInBytes];
                    // The reference sector is rebuilt with the same pattern, so a cached file made
                    // with the other pattern fails the comparison.
                    if (patten == EMPTY_PATTEN.EMPTY_PATTEN_ALL_0)
                    {
                        System.Array.Clear(ref_mem, 0, (int)sectorSizeInBytes);
                    }
                    else
                    {
                        memset(ref_mem, 0xff, (int)sectorSizeInBytes);
                    }

                    byte[] read_mem = new byte[sectorSizeInBytes];
                    // Each sector is read and compared against the reference in turn. The first
                    // mismatch aborts with its sector index, and the file is not uploaded.
                    for (uint i = 0; i < numPartitionSectors; ++i)
                    {
                        file.Read(read_mem, 0, (int)sectorSizeInBytes);
                        // A non-zero memcmp result over sectorSizeInBytes bytes counts as a
                        // mismatch.
                        if (0 != memcmp(read_mem, ref_mem, new UIntPtr(sectorSizeInBytes)))
                        {
                            throw new Exception("empty section file data is not valid index " + i.ToString());
                        }
                    }

                    file.Close();
                }
                // The mutex is released before the upload, so other callers can prepare or check
                // their files while this device is being written. Clearing haveMutex stops the
                // finally block from releasing it a second time.
                rawprogram_mutex.ReleaseMutex();
                haveMutex = false;

                //upload
                phone.QPHONEMS_UploadEmmcSingleImage_FireHose(physicalPartitionNumber, startSector, numPartitionSectors, sectorSizeInBytes, partitionImageFileName,
                    ref imageSizeInMB, ref throughput);

                // Success here means the upload call returned without throwing; imageSizeInMB and
                // throughput hold whatever that call wrote through its ref arguments.
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including a missing folder, a bad cached file or a failed upload,
                // is logged and becomes false instead of propagating.
                UpdateDebugWindow(ex.Message);
                return false;
            }
            finally
            {
                // Reached with haveMutex true only when an exception was thrown while the mutex
                // was held.
                if (haveMutex)
                {
                    rawprogram_mutex.ReleaseMutex();
                }
            }
        }

        
        /// <summary>
        /// Backup the emmc partition image to the binary image double
        /// 
        /// </summary>
        /// <param name="physicalPartitionNumber">the physical partition number of emmc</param>
        /// <param name="numPartitionSectors">empty sector number</param>
        /// <param name="startSector">start sector index, can be a positive number or NUM_DISK_SECTORS-n</param>
        /// <param name="sectorSizeInBytes">sector size in bytes</param>
        /// <param name="imagefile">target image file name</param>
        /// <param name="appendSerialNumber">true means append bp sn</param>
        /// <param name="serialNumber">bp is get from the global variable of SN</param>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        public bool QPHONEMS_BackupEmmcDataBlock_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes,
            string imagefile, bool appendSerialNumber, string serialNumber)
        {
            // Reads a sector range from the device into a file in the image folder;
            // QPHONEMS_RestoreEmmcDataBlock_FireHose uses the same naming and writes such a file
            // back.
            UpdateDebugWindow("--------------------------QPHONEMS_BackupEmmcDataBlock_FireHose----------------------------\r\n");
            try
            {
                //check the path
                string sBuildDir = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

                // A missing folder is reported as false directly, without an exception.
                if (!Directory.Exists(sBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + sBuildDir);
                    return false;
                }
                //append the sn if need
                if (appendSerialNumber)
                {
                    // The serial number is appended to the whole name, after any extension. For
                    // example, imagefile "modem.bin" with serialNumber "ABC" becomes
                    // "modem.bin_ABC".
                    imagefile += "_";
                    imagefile += serialNumber;
                }

                //locate the file
                imagefile = Path.Combine(sBuildDir, imagefile);

                // Any existing file of that name is deleted first, so the backup always starts a
                // fresh file rather than depending on how the read call treats an existing one.
                if (File.Exists(imagefile))
                {
                    UpdateDebugWindow(String.Format("File {0} exists! will delete it", imagefile));
                    File.Delete(imagefile);
                }

                //do homephone function
                float imageSizeInMB = 0;
                // Size and throughput from the read are kept only in locals and are not returned
                // to the caller.
                float throughput = 0;
                phone.QPHONEMS_ReadEmmcDataBlock_FireHose(physicalPartitionNumber, startSector, numPartitionSectors,
                    sectorSizeInBytes, imagefile, ref imageSizeInMB, ref throughput);
                // True means the read call returned without throwing; any exception, including
                // from the delete, yields false.
                return true;
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Exception: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Load a binary image dobbule to the emmc partition 
        /// 
        /// 
        /// 
        /// </summary>
        /// <param name="physicalPartitionNumber">the physical partition number of emmc</param>
        /// <param name="numPartitionSectors">empty sector number</param>
        /// <param name="startSector">start sector index, can be a positive number or NUM_DISK_SECTORS-n</param>
        /// <param name="sectorSizeInBytes">sector size in bytes</param>
        /// <param name="imagefile">type image double name</param>
        /// <param name="appendSerialNumber">true means append bp sn int file name</param>
        /// <param name="serialNumber">bp sn is get from GV of SN</param>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        [QTMParameter(ArgumentName = "numPartitionSectors", DefaultValue = "256", Description = "empty sector number")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        [QTMParameter(ArgumentName = "startSector", DefaultValue = "0", Description = "start sector index, can be a positive number or NUM_DISK_SECTORS-n")]
        [QTMParameter(ArgumentName = "sectorSizeInBytes", DefaultValue = "512", Description = "sector size in bytes")]
        public bool QPHONEMS_RestoreEmmcDataBlock_FireHose(uint physicalPartitionNumber, string startSector, uint numPartitionSectors, uint sectorSizeInBytes,
            string imagefile, bool appendSerialNumber, string serialNumber)
        {
            // Writes a previously saved file back to a sector range on the device. The name is
            // built the same way as in the backup method, so equal arguments locate the file that
            // the backup created.
            UpdateDebugWindow("--------------------------QPHONEMS_RestoreEmmcDataBlock_FireHose----------------------------\r\n");
            try
            {
                //check the path
                string sBuildDir = "";
                GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

                if (!Directory.Exists(sBuildDir))
                {
                    UpdateDebugWindow("Build directory does not exists !" + sBuildDir);
                    return false;
                }
                //append the sn if need
                if (appendSerialNumber)
                {
                    // The suffix rule must match the backup method's, or a restore with the same
                    // arguments will not find the saved file.
                    imagefile += "_";
                    imagefile += serialNumber;
                }

                //locate the file
                imagefile = Path.Combine(sBuildDir, imagefile);

                // Unlike the backup, an absent file is an error here, because there is nothing to
                // write.
                if (!File.Exists(imagefile))
                {
                    UpdateDebugWindow(String.Format("File {0} does not exists!", imagefile));
                    return false;
                }

                //do homephone function
                float imageSizeInMB = 0;
                float throughput = 0;
                // Uses the same upload call as the pattern-fill test, so the sector range
                // arguments have the same meaning in both.
                phone.QPHONEMS_UploadEmmcSingleImage_FireHose(physicalPartitionNumber, startSector, numPartitionSectors,
                    sectorSizeInBytes, imagefile, ref imageSizeInMB, ref throughput);
                // Size and throughput are discarded; only whether the upload threw decides the
                // result.
                return true;
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Exception: " + ex.Message);
                return false;
            }
        }


        /// <summary>
        /// Queries the storage size of one physical partition and stores one of two folder paths in
        /// BINARY_IMAGE_FOLDER_PATH, where the other methods in this file read it.
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection. put the selected path to GV \"BINARY_IMAGE_PATH\"")]
        [QTMParameter(ArgumentName = "physicalPartitionNumber", DefaultValue = "0", Description = "the physical partition number of emmc")]
        public bool QPHONEMS_SelectBuildPathByStorageSize_FireHose(uint physicalPartitionNumber, ulong thresholdSizeInByte1, string biggerOrEqualImagePath, string smallerImagePath)
        {
            UpdateDebugWindow("--------------------------QPHONEMS_SelectBuildPathByStorageSize_FireHose----------------------------\r\n");
            try
            {
                string storageInfo = "";
                // The partition number is sent as text, and the reply is returned in storageInfo
                // as newline-separated key=value lines.
                phone.QPHONEMS_FireHoseGetStorageInfo(physicalPartitionNumber.ToString(), ref storageInfo);

                // The reply must begin with the sector-count key and contain the sector-size key;
                // anything else is rejected, and the reply text is included in the logged message.
                if (storageInfo.StartsWith("num_partition_sectors=") && storageInfo.Contains("SECTOR_SIZE_IN_BYTES="))
                {
                    string selectedPath = "";
                    ulong num_partition_sectors = 0;
                    ulong SECTOR_SIZE_IN_BYTES = 0;

                    // Lines are scanned independently, so the two keys may come in either order; a
                    // key that appears more than once keeps its last value.
                    string[] parts = storageInfo.Split('\n');
                    foreach (string item in parts)
                    {
                        if (item.StartsWith("num_partition_sectors="))
                        {
                            // 22 is the length of "num_partition_sectors=", so the substring is
                            // the number after the equals sign. A non-numeric value throws and the
                            // method returns false.
                            num_partition_sectors = Convert.ToUInt64(item.Substring(22));
                        }
                        if (item.StartsWith("SECTOR_SIZE_IN_BYTES="))
                        {
                            // 21 is the length of "SECTOR_SIZE_IN_BYTES=".
                            SECTOR_SIZE_IN_BYTES = Convert.ToUInt64(item.Substring(21));
                        }
                    }

                    // For example, 15269888 sectors of 512 bytes gives 7818182656 bytes, which is
                    // below a threshold of 8000000000, so smallerImagePath is chosen.
                    ulong totalSize = num_partition_sectors * SECTOR_SIZE_IN_BYTES;
                    // A zero from either field makes the product zero, and that is treated as
                    // damaged storage rather than as a small device.
                    if (totalSize == 0)
                    {
                        throw new Exception("Storage is damaged, size is zero");
                    }

                    // A size exactly equal to the threshold selects biggerOrEqualImagePath.
                    if (totalSize >= thresholdSizeInByte1)
                    {
                        selectedPath = biggerOrEqualImagePath;
                    }
                    else
                    {
                        selectedPath = smallerImagePath;
                    }

                    UpdateDebugWindow("Set build directory" + selectedPath);

                    // The directory is checked before the global variable is written, so a bad
                    // path leaves the previous folder setting in place.
                    if (!Directory.Exists(selectedPath))
                    {
                        throw new Exception("Build directory does not exists !" + selectedPath);
                    }

                    // Later steps that read BINARY_IMAGE_FOLDER_PATH now resolve bare file names
                    // against the selected folder.
                    GlobalVariable.SetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", selectedPath);

                    return true;
                }
                else
                {
                    throw new Exception("Invalid Information" + storageInfo);
                }
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Exception: " + ex.Message);
                return false;
            }
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DLoad_SendNop(int timeoutMilliSec)
        {
            // The error code is reset at entry, so a value left over from an earlier step is not
            // reported for this one.
            SwDownloadErrCode = 0;
            bool bUseQCOM = false;

            // Without a phone object the method fails at once with its own error code, and nothing
            // is sent.
            if (null == this.phone)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop;
                Verify_Error_Type(bUseQCOM);
                return false;
            }

            UpdateDebugWindow("------------------------QPHONEMS_DLoad_SendNop------------------------\r\n");

            try
            {
                // One attempt only; a timeout or send error surfaces as an exception caught below.
                phone.QPHONEMS_DLoad_SendNop(timeoutMilliSec);
                UpdateDebugWindow("Successfully send the Dload Nop Packet");
                return true;
            }
            catch (Exception ex)
            {
                // Verify Error Code
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
            }

            // Reached only after an exception; Verify_Error_Type got true there, whereas the
            // missing-phone path passes false.
            return false;
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DLoad_SendNop_WithRetries(int timeoutMilliSec, int numberOfRetries, int delayInBetweenRetriesMilliSecs)
        {
            // Same checks as QPHONEMS_DLoad_SendNop, but each failed send is followed by a
            // reconnect before the next attempt.
            SwDownloadErrCode = 0;
            bool bUseQCOM = false;

            if (null == this.phone)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_DLoad_SendNop_WithRetries;
                Verify_Error_Type(bUseQCOM);
                return false;
            }

            UpdateDebugWindow("------------------------QPHONEMS_DLoad_SendNop------------------------\r\n");

            // numberOfRetries is the total number of attempts, not extra attempts after a first
            // one; zero or a negative value sends nothing and returns false.
            for (int i = 0; i < numberOfRetries; i++)
            {
                try
                {
                    phone.QPHONEMS_DLoad_SendNop(timeoutMilliSec);
                    UpdateDebugWindow("Successfully send the Dload Nop Packet");
                    return true;
                }
                catch (Exception ex)
                {
                    // Verify Error Code
                    Verify_Error_Type(true);
                    UpdateDebugWindow(ex.Message);
                    
                    // The connection is dropped, the delay is waited, and the phone is reconnected
                    // before the next attempt, also after the last failure. With 3 attempts and a
                    // 1000 ms delay, a device that never answers costs three timeouts plus three
                    // reconnect cycles and about 3 s of sleeping.
                    DisconnectFromServer();
                    System.Threading.Thread.Sleep(delayInBetweenRetriesMilliSecs);
                    ConnectToPhone_Simple();
                }
            }
            // Reached only when every attempt threw.
            return false;
        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcUserParitionImage(string sEmmcUserPartitionImage)
        {
            // Each early return below sets its own SwDownloadErrCode, so the caller can tell which
            // precondition failed.
            SwDownloadErrCode = 0;
            bool bUseQCOM = false;

            if (null == this.phone)
            {
                UpdateDebugWindow("Failed to get the phone object");
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_TO_GET_PHONE_OBJECT_QPHONEMS_UploadEmmcUserParitionImage;
                Verify_Error_Type(bUseQCOM);
                return false;
            }

            string sBuildDir = "";
            // The folder is required even when both file names carry their own directories.
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

            if (!Directory.Exists(sBuildDir))
            {
                UpdateDebugWindow("Build directory does not exists !" + sBuildDir);
                SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_BUILD_DIRECTORY_DOES_NOT_EXIST;
                Verify_Error_Type(bUseQCOM);
                return false;
            }

            string dir;
            // A bare file name has an empty directory part and is resolved under the image folder
            // and checked for existence; a name with a directory is passed on unchanged and
            // unchecked.
            dir = System.IO.Path.GetDirectoryName(sEmmcUserPartitionImage);

            if (dir.Length == 0)
            {
                sEmmcUserPartitionImage = Path.Combine(sBuildDir, sEmmcUserPartitionImage);

                if (!File.Exists(sEmmcUserPartitionImage))
                {
                    UpdateDebugWindow(String.Format("File {0} does not exists!", sEmmcUserPartitionImage));
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_PARTITION_IMAGE_FILE_DOES_NOT_EXIST;
                    Verify_Error_Type(bUseQCOM);
                    return false;
                }
            }

            // The flash programmer path is the field sARMPRGFileName. An empty value skips
            // resolution and is passed to the upload as empty.
            if (this.sARMPRGFileName.Length != 0)
            {
                dir = System.IO.Path.GetDirectoryName(this.sARMPRGFileName);

                if (dir.Length == 0)
                {
                    // The resolved path is written back into the field, so later calls see a name
                    // that has a directory and pass it on without combining it again.
                    this.sARMPRGFileName = Path.Combine(sBuildDir, sARMPRGFileName);

                    if (!File.Exists(this.sARMPRGFileName))
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exists!", this.sARMPRGFileName));
                        SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_ARMPRG_FILE_DOES_NOT_EXIST;
                        Verify_Error_Type(bUseQCOM);
                        return false;
                    }
                }

            }

            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcUserParitionImage------------------------\r\n");

            UpdateDebugWindow(String.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n eMMCBootLoader: {2}\r\n\r\n", sBuildDir, this.sARMPRGFileName, sEmmcUserPartitionImage));

            // Timing starts after validation, so only the upload itself is measured.
            DateTime monitorStartTime = DateTime.Now; //set a monitor start time

            try
            {
                ClearCallBackLog();

                string errStr = "";
                uint err = 0;

                // The configured waits are in seconds and are converted to milliseconds for the
                // phone call, so 5 becomes 5000.
                int sleepTimeToDOWNLOADmode = iSleepTimeToDOWNLOADmode * 1000;
                int sleepTimeToGOcommand = iSleepTimeToGOcommand * 1000;

                //download to the phone
                phone.QPHONEMS_UploadEmmcUserParitionImage(this.sARMPRGFileName, sEmmcUserPartitionImage, (byte)bUseTrustedMode, (byte)bSkipGoToDownload, sleepTimeToDOWNLOADmode, sleepTimeToGOcommand, ref err);
                // The upload reports failure through err rather than by throwing; 0 means success.
                if (err == 0)
                {
                    UpdateDebugWindow("----------------------eMMC User Partition Uploade Completed-----------------------------");
                    // On success SwDownloadErrorInfo is set to the empty string, clearing text
                    // from an earlier failure.
                    this.SwDownloadErrorInfo = errStr;
                    this.QMSLErrorCode = (int)err;
                    return true;
                }
                else
                {
                    this.QMSLErrorCode = (int)err;
                    // The error text is read from the phone object after the failed upload, and
                    // the callback log is then copied into sCallBackInfo for the caller.
                    phone.GetLastSoftwareDownloadErrorInfo(ref errStr);
                    UpdateDebugWindow("Failed to program the device: " + errStr);
                    this.SwDownloadErrorInfo = errStr;
                    RecordCallBacks(out sCallBackInfo);
                }
            }
            catch (Exception ex)
            {
                // Verify Error Code
                bUseQCOM = true;
                // Only the exception path passes true to Verify_Error_Type; a non-zero err does
                // not call it.
                Verify_Error_Type(bUseQCOM);

                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally //record the program time
            {
                // The finally block runs on success and on failure, so SwDownloadTestTime always
                // holds the duration of the last attempt.
                DateTime monitorEndTime = DateTime.Now;
                TimeSpan monitorTime = monitorEndTime.Subtract(monitorStartTime);

                this.SwDownloadTestTime = monitorTime.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + monitorTime.TotalSeconds);
            }
            // Reached after a non-zero err or an exception.
            return false;
        }

        /// <summary>
        /// QPHONEMS_UploadNORImage
        /// </summary>
        /// <param name="sARMPRGFileName">Programming FlashProgrammer </param>
        /// <param name="sMBNFileName">NORBootLoader</param>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadNORImage(string sARMPRGFileName, string sMBNFileName, SelectOption SkipGoToDownload, SelectOption bDownloadReset)
        {
            // Unlike the eMMC upload, failures here set no SwDownloadErrCode; only the log and the
            // false result report them.
            if (null == this.phone)
            {
                UpdateDebugWindow("Failed to get the phone object");
                return false;
            }

            string sBuildDir = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

            if (!Directory.Exists(sBuildDir))
            {
                UpdateDebugWindow("Build directory does not exists !" + sBuildDir);
                return false;
            }


            string dir;
            // The parameter sARMPRGFileName hides the field of the same name, so this method
            // resolves and uses the caller's value and leaves the field unchanged.
            dir = System.IO.Path.GetDirectoryName(sMBNFileName);
            if (dir.Length == 0)
            {
                sMBNFileName = Path.Combine(sBuildDir, sMBNFileName);

                if (!File.Exists(sMBNFileName))
                {
                    UpdateDebugWindow(String.Format("File {0} does not exists!", sMBNFileName));
                    return false;
                }

            }

            // Unlike the eMMC upload, the programmer name is resolved without first checking
            // whether it is empty.
            dir = Path.GetDirectoryName(sARMPRGFileName);
            if (dir.Length == 0)
            {
                sARMPRGFileName = Path.Combine(sBuildDir, sARMPRGFileName);

                if (!File.Exists(sARMPRGFileName))
                {
                    UpdateDebugWindow(String.Format("File {0} does not exists!", sARMPRGFileName));
                    return false;
                }

            }

            // Logged after all paths are resolved, so the window shows the full paths that are
            // actually used.
            UpdateDebugWindow("------------------------QPHONEMS_UploadNORImage------------------------\r\n");

            UpdateDebugWindow(String.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n NORBootLoader: {2}\r\n\r\n", sBuildDir, sARMPRGFileName, sMBNFileName));

            DateTime monitorStartTime = DateTime.Now; //set a monitor start time

            try
            {
                ClearCallBackLog();
                string errStr = "";
                uint err = 0;

                // Seconds to milliseconds, as in the eMMC upload.
                int sleepTimeToDOWNLOADmode = iSleepTimeToDOWNLOADmode * 1000;
                int sleepTimeToGOcommand = iSleepTimeToGOcommand * 1000;

                //download to the phone

                phone.QPHONEMS_UploadNORImage(sARMPRGFileName, sMBNFileName, (byte)SkipGoToDownload, (byte)bDownloadReset, sleepTimeToDOWNLOADmode, sleepTimeToGOcommand, ref err);

                // Zero err is success; on success QMSLErrorCode is set to 0.
                if (err == 0)
                {
                    UpdateDebugWindow("----------------------NOR Image Upload Completed-----------------------------");
                    this.QMSLErrorCode = (int)err;
                    return true;
                }
                else
                {
                    // On this path the error text is only logged; SwDownloadErrorInfo is not set
                    // and no callbacks are recorded.
                    this.QMSLErrorCode = (int)err;
                    phone.GetLastSoftwareDownloadErrorInfo(ref errStr);
                    UpdateDebugWindow("Failed to program the device: " + errStr);
                }
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally //record the program time
            {
                DateTime monitorEndTime = DateTime.Now;
                TimeSpan monitorTime = monitorEndTime.Subtract(monitorStartTime);

                this.SwDownloadTestTime = monitorTime.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + monitorTime.TotalSeconds);
            }
            // False after a reported error or an exception; the elapsed time has already been
            // stored by the finally block.
            return false;
        }

        /// <summary>
        /// QPHONEMS_UploadEmmcUserParitionImageWithCDT
        /// </summary>
        /// <param name="sARMPRGFileName">Programming FlashProgrammer</param>
        /// <param name="rawProgramFileName">RawProgramFile</param>
        /// <param name="patchFileName">PatchProgramFile</param>
        /// <param name="eMMCPartitionImageFileName">User Partition Boot Loader</param>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_UploadEmmcUserParitionImageWithCDT(string sARMPRGFileName, string rawProgramFileName, string patchFileName, string eMMCPartitionImageFileName, SelectOption bUseTrustedMode)
        {
            // The partition image is required, while the programmer, raw program and patch files
            // are each optional and are skipped when empty.
            if (null == this.phone)
            {
                UpdateDebugWindow("Failed to get the phone object");
                return false;
            }

            string sBuildDir = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out sBuildDir);

            if (!Directory.Exists(sBuildDir))
            {
                UpdateDebugWindow("Build directory does not exists !" + sBuildDir);
                return false;
            }


            string dir;
            // Only the partition image is resolved unconditionally; a bare name must exist under
            // the image folder.
            dir = System.IO.Path.GetDirectoryName(eMMCPartitionImageFileName);
            
            if (dir.Length == 0)
            {
                eMMCPartitionImageFileName = Path.Combine(sBuildDir, eMMCPartitionImageFileName);

                if (!File.Exists(eMMCPartitionImageFileName))
                {
                    UpdateDebugWindow(String.Format("File {0} does not exists!", eMMCPartitionImageFileName));
                    return false;
                }

            }

            // Each optional file follows the same rule: an empty name is passed on as empty, a
            // bare name is resolved and must exist, and a name with a directory is passed on
            // unchanged.
            if (sARMPRGFileName.Length != 0)
            {
                dir = System.IO.Path.GetDirectoryName(sARMPRGFileName);
                if (dir.Length == 0)
                {
                    sARMPRGFileName = Path.Combine(sBuildDir, sARMPRGFileName);

                    if (!File.Exists(sARMPRGFileName))
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exists!", sARMPRGFileName));
                        return false;
                    }

                }
            }

            if (rawProgramFileName.Length != 0)
            {
                dir = System.IO.Path.GetDirectoryName(rawProgramFileName);
                if (dir.Length == 0)
                {
                    rawProgramFileName = Path.Combine(sBuildDir, rawProgramFileName);

                    if (!File.Exists(rawProgramFileName))
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exists!", rawProgramFileName));
                        return false;
                    }

                }
            }

            if (patchFileName.Length != 0)
            {
                dir = System.IO.Path.GetDirectoryName(patchFileName);
                if (dir.Length == 0)
                {
                    patchFileName = Path.Combine(sBuildDir, patchFileName);

                    if (!File.Exists(patchFileName))
                    {
                        UpdateDebugWindow(String.Format("File {0} does not exists!", patchFileName));
                        return false;
                    }

                }
            }

            // The partition image path is not part of this log line; only the folder and the three
            // optional files are shown.
            UpdateDebugWindow("------------------------QPHONEMS_UploadEmmcUserParitionImageWithCDT------------------------\r\n");

            UpdateDebugWindow(String.Format("Dir Location: {0} \r\n\r\n Programming FlashProgrammer: {1} \r\n\r\n RawProgramFile: {2}\r\n\r\n PatchProgramFile: {3}\r\n\r\n",
                sBuildDir, sARMPRGFileName, rawProgramFileName, patchFileName));

            // Timing covers only the phone call and its error handling, not the file checks above.
            DateTime monitorStartTime = DateTime.Now; //set a monitor start time

            try
            {
                 ClearCallBackLog();
                string errStr = "";
                uint err = 0;

                // Same seconds-to-milliseconds conversion as the other uploads.
                int sleepTimeToDOWNLOADmode = iSleepTimeToDOWNLOADmode * 1000;
                int sleepTimeToGOcommand = iSleepTimeToGOcommand * 1000;

                //download to the phone
                
                phone.QPHONEMS_UploadEmmcUserParitionImageWithCDT(sARMPRGFileName, rawProgramFileName, patchFileName, eMMCPartitionImageFileName, (byte)bUseTrustedMode, sleepTimeToDOWNLOADmode, sleepTimeToGOcommand, ref err);

                // Outcome is read from err, as in the other upload methods.
                if (err == 0)
                {
                    UpdateDebugWindow("----------------------eMMC User Partition with CDT Upload Completed-----------------------------");
                    this.QMSLErrorCode = (int)err;
                    return true;
                }
                else
                {
                    this.QMSLErrorCode = (int)err;
                    phone.GetLastSoftwareDownloadErrorInfo(ref errStr);
                    UpdateDebugWindow("Failed to program the device: " + errStr);
                }
            }
            catch (Exception ex)
            {
                UpdateDebugWindow("Exception: " + ex.Message);
                RecordCallBacks(out sCallBackInfo);
            }
            finally //record the program time
            {
                DateTime monitorEndTime = DateTime.Now;
                TimeSpan monitorTime = monitorEndTime.Subtract(monitorStartTime);

                this.SwDownloadTestTime = monitorTime.TotalSeconds;
                UpdateDebugWindow("Total Test Time: " + monitorTime.TotalSeconds);
            }
            // False after a reported error or an exception.
            return false;
        }



        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_NV_SetTargetSupportMultiSIM(bool gTargetSupportMultiSim)
        {
            // Resets the error code, then forwards the flag to the phone object's NV layer; any
            // exception becomes false.
            SwDownloadErrCode = 0;
            try
            {
                UpdateDebugWindow("---------------QPHONEMS_NV_SetTargetSupportMultiSIM-------------");
                UpdateDebugWindow(string.Format("Setting Target support Multi Sim {0}", gTargetSupportMultiSim));

                // Sets state on the phone object that later NV calls through it depend on, so it
                // needs to run before them.
                phone.NV_SetTargetSupportMultiSIM(gTargetSupportMultiSim);
                return true;
            }
            catch (Exception ex)
            {
                // Verify Error Code
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
            }

            // Reached only when the call threw.
            return false;

        }

        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_NV_SetCurrentSubscriptionIndex(int subscriptionIndex)
        {
            // Forwards the index unchanged; range checking, if any, is left to the phone call, and
            // a rejection shows up here as an exception and a false result.
            SwDownloadErrCode = 0;
            try
            {
                UpdateDebugWindow("---------------QPHONEMS_NV_SetCurrentSubscriptionIndex-------------");
                UpdateDebugWindow(string.Format("Setting current subscription Index {0}", subscriptionIndex));

                // Like the multi-SIM flag, this sets state on the phone object for the NV calls
                // that follow.
                phone.NV_SetCurrentSubscriptionIndex(subscriptionIndex);
                return true;
            }
            catch (Exception ex)
            {
                // Verify Error Code
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
            }
            return false;
        }

        /// <summary>
        /// QPHONEMS_DownloadQcnFileFromPhone
        /// </summary>
        [QTMTest(Description = "Test expects a non QPST connection.")]
        public bool QPHONEMS_DownloadQcnFileFromPhone(string nvDefinitionFile, string targetFileLocation, bool enableDebugMessages,
            SelectOption addPortNumToFile, SelectOption addSnToFile, SelectOption addDefaultSnIfSnNotAvailable, out int resultCode, out string codeStringVal, out string callBackLog)
        {
            // Reads the NV item definitions from a file, loads the matching items from the phone
            // with retries, and writes them to a QCN file, optionally adding the port number and
            // serial number to its name.
            int numNvItemsLoaded = 0;
            // Starts at -1, so a failure before any phone call reports -1 in resultCode.
            int dmrErrorCodeFromPhone = -1;
            int numNvItemsLoadedFromPhone = 0;
            resultCode = 0;
            callBackLog = "";
            codeStringVal = "";
            SwDownloadErrCode = 0;
            try
            {
                ClearCallBackLog();

                UpdateDebugWindow("Downloading QCN file : " + targetFileLocation);

                // The connection check allows 20 tries with 1000 ms between them; a failure
                // returns false with resultCode still 0, and the finally block still disables
                // callbacks.
                if (!VerifyPhoneConnect(20, 1000))
                {
                    return false;
                }

                // The definition file is checked up front; a missing file gets its own error code
                // before the exception is thrown.
                if (!File.Exists(nvDefinitionFile))
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_UNABLE_TO_FIND_NV_DEFINITION_FILE;
                    throw new Exception("NV Definition file lis not found!");
                }

                if (addPortNumToFile == SelectOption.Yes)
                {

                    string dir = System.IO.Path.GetDirectoryName(targetFileLocation);
                    string fname = System.IO.Path.GetFileName(targetFileLocation);
                    // The number goes in front of the first dot in the file name. For example,
                    // port 5 and "C:\out\phone.qcn" give "C:\out\phone5.qcn". A name without a dot
                    // makes IndexOf return -1, Insert then throws, and the method returns false.
                    fname = fname.Insert(fname.IndexOf('.'), iPortNumber.ToString());
                    targetFileLocation = System.IO.Path.Combine(dir, fname);
                }
                // Runs after the port step, so with both options the serial number is inserted
                // before the first dot, right after the port number, as in "phone5ABC.qcn".
                if (addSnToFile == SelectOption.Yes)
                {
                    string dir = System.IO.Path.GetDirectoryName(targetFileLocation);
                    string fname = System.IO.Path.GetFileName(targetFileLocation);
                    string serialNumber = "";
                    QC.QTMDotNetKernelInterface.GlobalVariable.GetGlobalVariable("SN", out serialNumber);
                    // An empty SN global variable leaves the name unchanged unless
                    // addDefaultSnIfSnNotAvailable asks for the fixed placeholder.
                    if (serialNumber.Length > 0)
                    {
                        fname = fname.Insert(fname.IndexOf('.'), serialNumber);
                        targetFileLocation = System.IO.Path.Combine(dir, fname);
                    }
                    else if (addDefaultSnIfSnNotAvailable == SelectOption.Yes)
                    {
                        fname = fname.Insert(fname.IndexOf('.'), "N00000000");
                        targetFileLocation = System.IO.Path.Combine(dir, fname);
                    }
                }

                // this would be a time consuming operation
                if (enableDebugMessages)
                {
                    // Per-item callbacks are switched on only on request, because they slow the
                    // load; the finally block switches them off on every path.
                    phone.EnableQcnNvItemCallBacks();
                }
                // The definition file fixes which NV items the later load asks the phone for, so
                // it must be loaded first.
                phone.NV_LoadNVDefinitionFile(nvDefinitionFile, ref numNvItemsLoaded, ref dmrErrorCodeFromPhone);
                UpdateDebugWindow(string.Format("NVDef file {0}", nvDefinitionFile));
                UpdateDebugWindow(string.Format("NvItems Loaded from definition file {0}", numNvItemsLoaded));

                // Load all the NV Items from phone
                int count = MAX_EMMC_USER_PARTITION_ENTRY;
                bool bNvLoaded = false;
                // The load is attempted up to MAX_EMMC_USER_PARTITION_ENTRY times, with a 500 ms
                // pause after each failure; a success stops the loop early.
                while ((bNvLoaded == false) && (count > 0))
                {
                    count--;
                    try
                    {
                        phone.NV_LoadNVsFromMobile(ref numNvItemsLoadedFromPhone, ref dmrErrorCodeFromPhone);
                        bNvLoaded = true;
                    }
                    catch (Exception e)
                    {
                        Thread.Sleep(500);
                        UpdateDebugWindow(e.Message);
                        UpdateDebugWindow("Trying to LoadNvItemsFromMobile ...");
                    }
                }
                // When every attempt fails, a dedicated error code is set and the catch below
                // reports the last code the phone returned.
                if (!bNvLoaded)
                {
                    SwDownloadErrCode = (int)SwDownloadErrorCodes.SWDOWNLOAD_FAIL_NV_LOAD_FROM_MOBILE;
                    throw new Exception("Failed QLIB_NV_LoadNVsFromMobile");
                }
                // The count loaded from the phone is logged next to the definition count above, so
                // the two can be compared.
                UpdateDebugWindow(string.Format("NvItems Laoded from phone {0}", numNvItemsLoadedFromPhone));

                // Dowload the Qcn File from Phone
                phone.NV_WriteNVsToQCN(targetFileLocation, ref dmrErrorCodeFromPhone);
                UpdateDebugWindow("Done downloading the qcn file: " + targetFileLocation);
                return true;
            }
            catch (Exception ex)
            {
                // resultCode carries the last error code the phone calls wrote, or -1 if none ran.
                // codeStringVal carries the exception message.
                resultCode = dmrErrorCodeFromPhone;
                codeStringVal = ex.Message;
                // Verify Error Code
                Verify_Error_Type(true);
                UpdateDebugWindow(ex.Message);
                // The recorded callback log is handed back through callBackLog only on failure; on
                // success it stays empty.
                RecordCallBacks(out callBackLog);
                return false;
            }
            finally
            {
                // Runs even when callbacks were never enabled, so every exit leaves them off for
                // later calls on the same phone object.
                phone.DisableQcnNvItemCallBacks();
            }
        }

    }
}
