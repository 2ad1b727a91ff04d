/*
 * Deserializes a meta build's contents.xml with XmlSerializer, then turns each flat build's file
 * entries into full paths under that build's root folder, keeping only entries that match the
 * storage type and flavor and files that exist on disk. LoadContentFile must run first, because it
 * sets the contents and contentsDirectory fields that SearchFileForDownload and GetBuildRoot read.
 * GetFiles reports every candidate path, found or missing, through OnMetaBuildParserEvent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;


namespace MetaBuildParser
{
    public delegate void MetaBuildParserEventHandler(object sender, string information);

    /// <summary>
    /// Reads a meta build's contents.xml and finds the files to download for a flavor and a storage
    /// type.
    /// </summary>
    class MetaBuildParser
    {
        /// <summary>
        /// Stays null until a LoadContentFile call deserializes without throwing;
        /// SearchFileForDownload refuses to run while it is null.
        /// </summary>
        private contentsType contents = null;
        private string contentsDirectory = "";

        public event MetaBuildParserEventHandler OnMetaBuildParserEvent;

        public void LoadContentFile(string contentFile)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(contentsType));
            using (FileStream stream = File.OpenRead(contentFile))
            {
                contents = (contentsType)serializer.Deserialize(stream);
            }
            // GetFullPath first makes a relative contentFile absolute, so the folder does not
            // depend on later changes of the current directory.
            contentsDirectory = Path.GetDirectoryName(Path.GetFullPath(contentFile));
        }

        /// <summary>
        /// Walks the flat builds: partition_file entries go to rawprogram and partition_patch_file
        /// entries to patch, keyed by file name with the full path as value; download_file entries
        /// are returned as full paths. Only the files present on disk are kept. The other lists,
        /// the simulation size and the flag are left as given.
        /// </summary>
        public List<string> SearchFileForDownload(string productFlavor, string storageType,
            ref Dictionary<string, string> rawprogram, ref Dictionary<string, string> patch,
            ref Dictionary<string, string> simulatedEntryfileList, ref Dictionary<string, string> hardwareXmlList,
            ref Dictionary<string, string> applicationXmlList, ref Dictionary<string, string> partitionXmlFile,
            ref Dictionary<string, string> userPartitionList, ref long fileEntrySimulationSize, bool simulate)
        {
            // Throws before any of the ref dictionaries is touched.
            if (contents == null)
            {
                throw new Exception("No content file loaded");
            }

            List<string> downloadFiles = new List<string>();
            if (contents.builds_flat == null)
            {
                return downloadFiles;
            }

            foreach (buildType build in contents.builds_flat)
            {
                string root = GetBuildRoot(build);

                foreach (string file in GetFiles(build.partition_file, root, productFlavor, storageType))
                {
                    // Keyed by bare file name, so a later build or path with the same name
                    // overwrites an earlier one. For example, rawprogram0.xml found in two builds
                    // keeps only the second build's path.
                    rawprogram[Path.GetFileName(file)] = file;
                }
                foreach (string file in GetFiles(build.partition_patch_file, root, productFlavor, storageType))
                {
                    patch[Path.GetFileName(file)] = file;
                }
                // Unlike the dictionaries, this list keeps duplicates, in build and entry order.
                downloadFiles.AddRange(GetFiles(build.download_file, root, productFlavor, storageType));
            }
            return downloadFiles;
        }

        /// <summary>
        /// The linux root path, else the windows one read with '/' for '\', relative to the folder
        /// of contents.xml.
        /// </summary>
        private string GetBuildRoot(buildType build)
        {
            string root = "";
            if (build.linux_root_path != null && !String.IsNullOrEmpty(build.linux_root_path.Value))
            {
                root = build.linux_root_path.Value.Trim();
            }
            else if (build.windows_root_path != null && !String.IsNullOrEmpty(build.windows_root_path.Value))
            {
                root = build.windows_root_path.Value.Trim().Replace('\\', '/');
            }
            // Path.Combine returns root alone when root is absolute, so an absolute root path
            // replaces contentsDirectory. An empty root gives contentsDirectory itself.
            return Path.Combine(contentsDirectory, root);
        }

        private List<string> GetFiles(fileType[] entries, string root, string productFlavor, string storageType)
        {
            List<string> files = new List<string>();
            if (entries == null)
            {
                return files;
            }

            foreach (fileType entry in entries)
            {
                // An entry without storage_type applies to every storage type. Otherwise the match
                // ignores case, so "EMMC" matches "emmc".
                if (entry.storage_type != null && !entry.storage_type.Equals(storageType, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                List<string> paths = new List<string>();
                // With no file_path at all, names are looked up directly under root. When
                // file_path is given but no path matches the flavor, paths stays empty and the
                // entry yields no files.
                if (entry.file_path == null || entry.file_path.Length == 0)
                {
                    paths.Add("");
                }
                else
                {
                    foreach (relPathType path in entry.file_path)
                    {
                        if (IsFlavor(path.flavor, productFlavor))
                            paths.Add((path.Value ?? "").Trim().Replace('\\', '/'));
                    }
                }

                if (entry.file_name == null)
                {
                    continue;
                }
                foreach (relNameType name in entry.file_name)
                {
                    if (!IsFlavor(name.flavor, productFlavor))
                    {
                        continue;
                    }
                    foreach (string path in paths)
                    {
                        // Every matching path is tried with every matching name, and GetFullPath
                        // resolves "..". For example, root C:\meta\common, path ../modem and name
                        // a.mbn give C:\meta\modem\a.mbn.
                        string file = Path.GetFullPath(Path.Combine(root, path, (name.Value ?? "").Trim()));
                        if (File.Exists(file))
                        {
                            UpdateLog("Found " + file);
                            files.Add(file);
                        }
                        else
                        {
                            UpdateLog("Missing " + file);
                        }
                    }
                }
            }
            return files;
        }

        private static bool IsFlavor(string flavor, string productFlavor)
        {
            // A null flavor matches any product flavor; otherwise the comparison is exact and
            // case-sensitive. A null productFlavor therefore matches only unflavored items.
            return flavor == null || flavor == productFlavor;
        }

        private void UpdateLog(string information)
        {
            // Without a subscriber the message is dropped, so listening is optional.
            if (OnMetaBuildParserEvent != null)
                OnMetaBuildParserEvent(this, information);
        }
    }
}
