/*
 * Drives fh_loader.exe over one COM port to provision storage, program flat-build rawprogram and
 * patch files, program or flatten meta builds, create per-file digests, send single images, and
 * set the boot partition, reset or send a no-op. Each public method turns its file paths into a
 * file-name list plus one directory. A private helper loads those values into the shared command
 * generator and gets back a command line, which RunProcess runs. When FHLoaderConfiguration picks
 * the build-digest validation mode, flat-build programming also reads the programmed files'
 * digests back and checks them against golden digest files. Every public method rethrows failures
 * as an Exception whose message starts with "FHLoader Fail:".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;


namespace SwDownload
{
    /// <summary>
    /// Passes "fh_loader.exe" to the base class, so every RunProcess call in this class starts that
    /// tool with the argument string built here.
    /// </summary>
    class FHLoader : ConsoleFireHoseDownloadApplication
    {
        /// <summary>
        /// Shared generator: each argument helper calls one Set method and then GenFHLoaderArg, so
        /// each command line reflects only the most recent Set call together with the settings
        /// passed to Configuration.
        /// </summary>
        FHLoaderCommandGenerater fhlCmdGen = new FHLoaderCommandGenerater();
        /// <summary>
        /// True only in Always_SHA256_Verify_With_Build_Validation_Digest mode. It makes flat-build
        /// rawprogram programming read digests back and validate them, and makes meta-build
        /// programming log that it will skip validation.
        /// </summary>
        bool RequireValidation = false;
        /// <summary>
        /// Golden digest files that replace the digests derived from the rawprogram file names when
        /// the list is non-empty. FHLoaderSetGoldenDigestPerFileList fills it.
        /// </summary>
        List<string>GoldenDigestPerFileList = new List<string>();

        public FHLoader()
            : base("fh_loader.exe")
        {
        }

        /// <summary>
        /// Stores the validation flag and forwards every option to the command generator, so later
        /// commands use these settings. Defaults are a 49152-byte payload size and an ack every 100
        /// packets, used only when the matching flag is true.
        /// </summary>
        public void FHLoaderConfiguration(
            FireHoseValidationMode eValidationMode,
            String strMemoryName,
            String strTargetName,
            Boolean bUseSpecifiedMaxPayloadSizeInBytes = false, UInt32 uiMaxPayloadSizeInBytes = 49152u,
            Boolean bUseAckRawDataEveryNumPackets = false, UInt32 uiAckPacketNumber = 100u,
            Boolean bUseAlwaysValidateAttr = false,
            Boolean bUseSkipWriteAttr = false,
            Boolean bUseVerboseAttr = false)
        {
            // Every other mode clears the flag, so calling this again can switch validation off.
            if (eValidationMode == FireHoseValidationMode.Always_SHA256_Verify_With_Build_Validation_Digest)
                RequireValidation = true;
            else
                RequireValidation = false;

            fhlCmdGen.Configuration(
                eValidationMode,
                strMemoryName,
                strTargetName,
                bUseSpecifiedMaxPayloadSizeInBytes, uiMaxPayloadSizeInBytes,
                bUseAckRawDataEveryNumPackets, uiAckPacketNumber,
                bUseAlwaysValidateAttr,
                bUseSkipWriteAttr,
                bUseVerboseAttr
                );
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderGenProvisionArgument(string provisionfile, string dir)
        {
            // The C# literal gives the Windows device path \\.\COM plus the number, so port 12
            // becomes \\.\COM12. The same prefix also opens ports above COM9.
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            string fhl_Arg = "";
            // An empty file name means no file was given, because FHLoaderProvision leaves it as
            // "" when the path is null.
            if (provisionfile != "")
            {
                fhlCmdGen.SetProvisionArgument(false, serial_port, provisionfile, dir);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No provision file selected");
            }
            return fhl_Arg;
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderGenFlatBuildDwlArgument(string rawprogramfilesstring, string dir)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            string fhl_Arg = "";
            // Both values must be non-empty. Path.GetDirectoryName returns "" for a bare file name
            // such as "rawprogram0.xml", so such input ends up here as "No file selected".
            if (rawprogramfilesstring != "" && dir != "")
            {
                fhlCmdGen.SetFlatBuildDownloadArgument(serial_port, rawprogramfilesstring, dir);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No file selected");
            }
            return fhl_Arg;
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderGenFlatBuildReadDigestArgument(string rawprogramfilesstring, string dir, string digestperfilepath)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            string fhl_Arg = "";
            // Only the file list is checked here. The digest output path is always supplied by the
            // flat-build callers.
            if (rawprogramfilesstring != "")
            {
                fhlCmdGen.SetFlatBuildReadDigestPerFileArgument(serial_port, rawprogramfilesstring, dir, digestperfilepath);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No file selected");
            }
            return fhl_Arg;
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderGenFlatBuildCreateDigestPerFileArgument(string rawprogramfile, string dir, string digestperfilepath)
        {
            string fhl_Arg = "";
            // This helper takes no serial port, because creating digests runs on local files only.
            if (rawprogramfile != "")
            {
                fhlCmdGen.SetFlatBuildCreateDigestPerFileArgument(rawprogramfile, dir, digestperfilepath);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No contents file or flavor selected");
            }
            return fhl_Arg;
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderGenMetaBuildDwlArgument(string contentfilepath, string dir, string productflavor)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            string fhl_Arg = "";
            // The content file is passed as the full path given by the caller, not split into name
            // and directory. The flavor is only checked for null, so an empty flavor is accepted.
            if (contentfilepath != "" && productflavor != null)
            {
                fhlCmdGen.SetMetaBuildDownloadArgument(serial_port, contentfilepath, productflavor, dir);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No contents file or flavor selected");
            }
            return fhl_Arg;
        }

        /// <summary>
        /// Like the meta download check, but without a port. The flattened build goes to
        /// flatbuildto, a local directory.
        /// </summary>
        private string FHLoaderGenFlattenArgument(string contentfilepath, string dir, string productflavor, string storagetype, string flatbuildto)
        {
            string fhl_Arg = "";
            if (contentfilepath != "" && productflavor != null)
            {
                fhlCmdGen.SetMetaBuildFlattenArgument(contentfilepath, productflavor, storagetype, dir, flatbuildto);
                fhl_Arg = fhlCmdGen.GenFHLoaderArg();
            }
            else
            {
                throw new Exception("No contents file or flavor selected");
            }
            return fhl_Arg;
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderBootAndResetArgument(UInt32 bootpartition, Boolean resetphone)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            fhlCmdGen.SetBootAndResetArgument(serial_port, resetphone, bootpartition);
            return fhlCmdGen.GenFHLoaderArg();
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderBootPartitionArgument(UInt32 bootpartition)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            fhlCmdGen.SetBootPartitionArgument(serial_port, bootpartition);
            return fhlCmdGen.GenFHLoaderArg();
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderResetArgument(Boolean resetphone)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            fhlCmdGen.SetResetArgument(serial_port, resetphone);
            return fhlCmdGen.GenFHLoaderArg();
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderNopArgument()
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            // The true flag is passed to the generator unchanged, and what it turns on is decided
            // there.
            fhlCmdGen.SetNopArgument(serial_port, true);
            return fhlCmdGen.GenFHLoaderArg();
        }

        /* Generate command line argument with user-selected options */
        private string FHLoaderSendImageArgument(string image, string dir, UInt32 startSector)
        {
            string serial_port = "\\\\.\\COM" + PortNumber.ToString();
            fhlCmdGen.SetSendImageArgument(serial_port, image, dir, startSector);
            return fhlCmdGen.GenFHLoaderArg();
        }

        public void FHLoaderProvision(string strProvisionXmlFile)
        {
            try
            {
                string provisionfile = "";
                string dir = "";

                // A null path leaves the file name empty, so the helper throws "No provision file
                // selected", which arrives wrapped as "FHLoader Fail:No provision file selected".
                if (strProvisionXmlFile != null)
                {
                    dir = Path.GetDirectoryName(strProvisionXmlFile);
                    provisionfile = Path.GetFileName(strProvisionXmlFile);
                }

                RunProcess(FHLoaderGenProvisionArgument(provisionfile, dir));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /* Start fh_loader.exe with user-selected options */
        public void FHLoaderDownloadFlatBuild(UInt32 bootPartition, Boolean bResetPhone, List<String> rawprogramFilesList, List<String> patchFilesList)
        {
            try
            {
                string rawprogramfilesstring = "";
                string dir = "";
                // Holds one expected digest file per rawprogram file: the same directory and base
                // name with a .digest extension, so C:\b\rawprogram0.xml maps to
                // C:\b\rawprogram0.digest.
                List<String> digestFilesPerFileList = new List<string>();

                /* Handle digestperfile.digest file path */
                String digestperfile_dir = Path.Combine(WORK_DIR, "COMPORT_" + PortNumber.ToString());
                // The tool writes the read-back digest file here, so the folder is created first.
                // It has one folder per COM port under WORK_DIR.
                if (!Directory.Exists(digestperfile_dir))
                    Directory.CreateDirectory(digestperfile_dir);
                // The read-back file name includes the port number, for example
                // readdigest.COM5.digest for port 5. This keeps each port's read-back separate.
                String digestperfile_path = Path.Combine(digestperfile_dir, "readdigest.COM" + PortNumber.ToString() + ".digest");
                // Builds a comma-separated list of bare file names such as
                // "rawprogram0.xml,rawprogram1.xml". dir is overwritten on each pass, so only the
                // last file's directory is passed to the tool.
                foreach (string rawprogramfile in rawprogramFilesList)
                {
                    if (rawprogramfilesstring != "")
                        rawprogramfilesstring += ",";
                    dir = Path.GetDirectoryName(rawprogramfile);
                    string filename = Path.GetFileName(rawprogramfile);
                    digestFilesPerFileList.Add(Path.Combine(dir, Path.GetFileNameWithoutExtension(rawprogramfile) + ".digest"));
                    rawprogramfilesstring += filename;
                }

                if (rawprogramfilesstring != "")
                {
                    // Programming comes first. Digests are read back only after the data is on the
                    // device.
                    RunProcess(FHLoaderGenFlatBuildDwlArgument(rawprogramfilesstring, dir));
                    if (RequireValidation)
                    {
                        // Resets the progress display to 0 before the read-back pass, which runs
                        // as a second tool invocation.
                        UpdateLog("Progression", "0");
                        RunProcess(FHLoaderGenFlatBuildReadDigestArgument(rawprogramfilesstring, dir, digestperfile_path));
                        // A non-empty golden list set by the caller takes the place of the .digest
                        // files derived from the rawprogram names.
                        if (GoldenDigestPerFileList.Count > 0)
                            digestFilesPerFileList = GoldenDigestPerFileList;
                        // Throws on the first missing name or mismatched digest. That skips
                        // patching and boot/reset, and the caller gets a wrapped "FHLoader Fail:"
                        // message.
                        FHLoaderDownloadValidation(digestFilesPerFileList, digestperfile_path);
                    }
                }

                // The string is reused for the patch list. Patch files go through the same
                // flat-build download command in a separate run after rawprogram programming and
                // any validation.
                rawprogramfilesstring = "";
                foreach (string patchfile in patchFilesList)
                {
                    if (rawprogramfilesstring != "")
                        rawprogramfilesstring += ",";
                    dir = Path.GetDirectoryName(patchfile);
                    rawprogramfilesstring += Path.GetFileName(patchfile);
                }

                if (rawprogramfilesstring != "")
                {
                    RunProcess(FHLoaderGenFlatBuildDwlArgument(rawprogramfilesstring, dir));
                }

                // Runs even when both lists are empty, so boot partition selection and optional
                // reset always happen, followed by 100% progress.
                RunProcess(FHLoaderBootAndResetArgument(bootPartition, bResetPhone));
                UpdateLog("Progression", "100");
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }
        public void FHLoaderSetGoldenDigestPerFileList(List<String>DigestPerFileList)
        {
            // Keeps a reference to the caller's list, not a copy, so later changes to that list
            // affect validation. An empty list switches back to the derived .digest files.
            GoldenDigestPerFileList = DigestPerFileList;
        }

        /* Start fh_loader.exe with user-selected options */
        public void FHLoaderDownloadFlatBuildRawprogram(List<String> rawprogramFileList)
        {
            try
            {
                string rawprogramfilesstring = "";
                string dir = "";
                List<String> digestFilesPerFileList = new List<string>();
                /* Handle digestperfile.digest file path */
                String digestperfile_dir = Path.Combine(WORK_DIR, "COMPORT_" + PortNumber.ToString());
                if (!Directory.Exists(digestperfile_dir))
                    Directory.CreateDirectory(digestperfile_dir);
                String digestperfile_path = Path.Combine(digestperfile_dir, "readdigest.COM" + PortNumber.ToString() + ".digest");
                // Same rawprogram handling as FHLoaderDownloadFlatBuild, but without patches,
                // boot/reset, or progress updates. Callers run those steps separately.
                foreach (string rawprogramfile in rawprogramFileList)
                {
                    if (rawprogramfilesstring != "")
                        rawprogramfilesstring += ",";
                    dir = Path.GetDirectoryName(rawprogramfile);
                    string filename = Path.GetFileName(rawprogramfile);
                    digestFilesPerFileList.Add(Path.Combine(dir, Path.GetFileNameWithoutExtension(rawprogramfile) + ".digest"));
                    rawprogramfilesstring += filename;
                }

                if (rawprogramfilesstring != "")
                {
                    RunProcess(FHLoaderGenFlatBuildDwlArgument(rawprogramfilesstring, dir));
                    if (RequireValidation)
                    {
                        RunProcess(FHLoaderGenFlatBuildReadDigestArgument(rawprogramfilesstring, dir, digestperfile_path));
                        if (GoldenDigestPerFileList.Count > 0)
                            digestFilesPerFileList = GoldenDigestPerFileList;
                        FHLoaderDownloadValidation(digestFilesPerFileList, digestperfile_path);
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /* Start fh_loader.exe with user-selected options */
        public void FHLoaderDownloadFlatBuildPatch(List<String> PatchList)
        {
            try
            {
                string rawprogramfilesstring = "";
                string dir = "";

                // Patch-only run. An empty list runs nothing. As in the other loops, only the last
                // file's directory is sent.
                foreach (string patchfile in PatchList)
                {
                    if (rawprogramfilesstring != "")
                        rawprogramfilesstring += ",";
                    dir = Path.GetDirectoryName(patchfile);
                    rawprogramfilesstring += Path.GetFileName(patchfile);
                }

                if (rawprogramfilesstring != "")
                {
                    RunProcess(FHLoaderGenFlatBuildDwlArgument(rawprogramfilesstring, dir));
                }
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /* Start fh_loader.exe with user-selected options */
        public void FHLoaderSetBootAndReset(UInt32 bootPartition, Boolean bResetPhone)
        {
            try
            {
                RunProcess(FHLoaderBootAndResetArgument(bootPartition, bResetPhone));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        public void FHLoaderSetBootPartition(UInt32 bootPartition)
        {
            try
            {
                RunProcess(FHLoaderBootPartitionArgument(bootPartition));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        public void FHLoaderReset(Boolean bResetPhone)
        {
            try
            {
                RunProcess(FHLoaderResetArgument(bResetPhone));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        public void FHLoaderSendNop()
        {
            try
            {
                RunProcess(FHLoaderNopArgument());
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        public void FHLoaderSendImage(string image, UInt32 startSector)
        {
            try
            {
                string strImage = "";
                string dir = "";

                // A null image leaves the name and directory empty, and those values go to the
                // generator unchecked.
                if (image != null)
                {
                    dir = Path.GetDirectoryName(image);
                    strImage = Path.GetFileName(image);
                }

                RunProcess(FHLoaderSendImageArgument(strImage, dir, startSector));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /// <summary>
        /// Asks the tool to write a .digest file for one rawprogram file. By default the file goes
        /// next to the rawprogram file, otherwise into digestperfileDir, with the same base name.
        /// </summary>
        public void FHLoaderFlatBuildCreateDigestPerFile(string rawprogramFile, string digestperfileDir)
        {
            try
            {
                string rawprogramfilename = "";
                string dir = "";
                string digestperfile = "";

                /* Handle digestperfile.digest file path */
                if (rawprogramFile != null)
                {
                    dir = Path.GetDirectoryName(rawprogramFile);
                    rawprogramfilename = Path.GetFileName(rawprogramFile);
                    // Only an empty string falls back to the rawprogram directory. A null
                    // digestperfileDir is passed to Path.Combine as is.
                    if (digestperfileDir == "")
                        digestperfileDir = dir;
                    // If rawprogramFile is null or names no file, digestperfile stays empty and
                    // the helper throws "No contents file or flavor selected".
                    if (rawprogramfilename != "")
                        digestperfile = Path.Combine(digestperfileDir, Path.GetFileNameWithoutExtension(rawprogramfilename) + ".digest");
                }
                RunProcess(FHLoaderGenFlatBuildCreateDigestPerFileArgument(rawprogramfilename, dir, digestperfile));
                UpdateLog("Progression", "100");
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /* Start fh_loader.exe with user-selected options */
        public void FHLoaderDownloadMetaBuild(UInt32 bootPartition, Boolean bResetPhone,
            string strContentXmlFile, string strProductFlavor)
        {
            try
            {
                // Validation is requested but not done for meta builds. The log message notes
                // this, and programming goes on without validation.
                if (RequireValidation)
                    UpdateLog(this, "Validation by digest per file is not supportted for META now, will not validate");
                /* Handle contentxml & product flavor input */
                string dir = "";

                if (strContentXmlFile != null)
                {
                    dir = Path.GetDirectoryName(strContentXmlFile);
                }

                // Programs the meta build and then sets the boot partition and optional reset, in
                // that order. If the first run fails, the second never happens.
                RunProcess(FHLoaderGenMetaBuildDwlArgument(strContentXmlFile, dir, strProductFlavor));
                RunProcess(FHLoaderBootAndResetArgument(bootPartition, bResetPhone));
                UpdateLog("Progression", "100");
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /// <summary>
        /// Overload that programs only, with no boot/reset step and no progress update.
        /// </summary>
        public void FHLoaderDownloadMetaBuild(string strContentXmlFile, string strProductFlavor)
        {
            try
            {
                if (RequireValidation)
                    UpdateLog(this, "Validation by digest per file is not supportted for META now, will not validate");
                /* Handle contentxml & product flavor input */
                string dir = "";

                if (strContentXmlFile != null)
                {
                    dir = Path.GetDirectoryName(strContentXmlFile);
                }

                RunProcess(FHLoaderGenMetaBuildDwlArgument(strContentXmlFile, dir, strProductFlavor));
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /// <summary>
        /// Runs the flatten command for the chosen storage type and writes the result to
        /// localDirectoryLocation. No port is used.
        /// </summary>
        public void FHLoaderFlattenMetaBuild(string localDirectoryLocation, string strContentXmlFile, string strProductFlavor, string strStorageType)
        {
            try
            {
                /* Handle contentxml & product flavor input */
                string dir = "";

                if (strContentXmlFile != null)
                {
                    dir = Path.GetDirectoryName(strContentXmlFile);
                }
                RunProcess(FHLoaderGenFlattenArgument(strContentXmlFile, dir, strProductFlavor, strStorageType, localDirectoryLocation));
                UpdateLog("Progression", "100");
            }
            catch (Exception e)
            {
                throw new Exception("FHLoader Fail:" + e.Message);
            }
        }

        /// <summary>
        /// Compares the read-back digest file with the golden files by file key. Only keys in the
        /// read-back file are checked, so golden entries with no read-back are ignored. Keys are
        /// matched case-sensitively, and digests are compared after both sides are uppercased.
        /// </summary>
        public void FHLoaderDownloadValidation(List<string> goldenDigestPerFileList, string readDigestPerFile)
        {
            try
            {
                /* Load the read-back and golden digest files into dictionaries */
                List<string> downloadedDigestPerFileList = new List<string>();
                // The loader takes a list, so the single read-back path is wrapped in one.
                downloadedDigestPerFileList.Add(readDigestPerFile);
                Dictionary<string, string> downloadedDigestPerFileDict = LoadDigestPerFile(downloadedDigestPerFileList);
                Dictionary<string, string> goldenDigestPerFileDict = LoadDigestPerFile(goldenDigestPerFileList);

                // The first missing key or differing digest throws. An empty read-back file passes
                // and logs success.
                foreach(string downloaded_File_name in downloadedDigestPerFileDict.Keys)
                {
                    if(goldenDigestPerFileDict.ContainsKey(downloaded_File_name) == false)
                        throw new Exception("File name not found in digest per file");
                    if(goldenDigestPerFileDict[downloaded_File_name] != downloadedDigestPerFileDict[downloaded_File_name])
                        throw new Exception(downloaded_File_name+":Digest mismatch");
                }
                UpdateLog(this, "Validation Succeded");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /* Load digestperfile.digest into a dictionary keyed by file name */
        private Dictionary<string, string> LoadDigestPerFile(List<string> DigestPerFileList)
        {
            try
            {
                // Merges entries from every listed file. The same key appearing twice, in one file
                // or across files, makes Add throw an ArgumentException.
                Dictionary<string, string> digestPerFileDict = new Dictionary<string, string>();
                foreach (string digestperfilepath in DigestPerFileList)
                {
                    // Opened with the system ANSI code page, and closed even when a line throws.
                    using (StreamReader sr = new StreamReader(digestperfilepath, System.Text.Encoding.Default))
                    {
                        // Get signature from digestperfile.digest
                        string line;
                        // The key is the text between index 1 and the last single quote, cut down
                        // to a bare file name. Then the text after that quote up to and including
                        // the last ')' is appended. The digest is the 64 characters starting two
                        // positions after that ')'.
                        while ((line = sr.ReadLine()) != null)
                        {
                            // Remove '
                            string fileKey = line.Substring(1, line.LastIndexOf('\'') - 1);
                            // Remove path
                            fileKey = Path.GetFileName(fileKey);
                            // For a line shaped like 'C:\d\a.bin' (0) followed by one space and a
                            // 64-character digest: the first part gives C:\d\a.bin, the file name
                            // gives a.bin, and the suffix gives " (0)". The key is "a.bin (0)".
                            fileKey += line.Substring(line.LastIndexOf('\'') + 1, line.LastIndexOf(')') - line.LastIndexOf('\''));
                            // Remove ) and space, make it upper case
                            string digest = line.Substring(line.LastIndexOf(')') + 2, 64).ToUpper();
                            // A line that is shorter or lacks a quote or ')' makes Substring throw
                            // ArgumentOutOfRangeException. The exception is rethrown, and the
                            // public caller wraps it.
                            digestPerFileDict.Add(fileKey, digest);
                        }
                    }
                }
                return digestPerFileDict;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
