using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;


namespace RawProgramParser
{
    class RawProgram
    {
        public enum PARTITION_TYPE
        {
            PARTITION_TYPE_NULL,
            PARTITION_TYPE_EMMC,
            PARTITION_TYPE_NAND,
        }

        private string rawprogramfile = "";
        public string RawProgramFile
        {
            get { return rawprogramfile; }
            set { rawprogramfile = value; }
        }

        /// <summary>
        /// NULL when the file holds no program element, NAND when its programs carry
        /// PAGES_PER_BLOCK, EMMC otherwise; a missing file throws.
        /// </summary>
        public PARTITION_TYPE GetPartitionType()
        {
            XmlNodeList programs = LoadPrograms();

            if (programs.Count == 0)
            {
                return PARTITION_TYPE.PARTITION_TYPE_NULL;
            }
            foreach (XmlNode program in programs)
            {
                if (program.Attributes.GetNamedItem(@"PAGES_PER_BLOCK") != null)
                {
                    return PARTITION_TYPE.PARTITION_TYPE_NAND;
                }
            }
            return PARTITION_TYPE.PARTITION_TYPE_EMMC;
        }

        /// <summary>
        /// The non-empty filename values of the program elements, in file order, each once.
        /// </summary>
        public void GetFileNames(out List<string> fileNames)
        {
            fileNames = new List<string>();

            foreach (XmlNode program in LoadPrograms())
            {
                XmlNode fileNameNode = program.Attributes.GetNamedItem(@"filename");
                if
                    (
                    (fileNameNode != null) &&
                    (fileNameNode.Value.Length > 0) &&
                    (!fileNames.Contains(fileNameNode.Value))
                    )
                {
                    fileNames.Add(fileNameNode.Value);
                }
            }
        }

        /// <summary>
        /// The file names of a NAND rawprogram, listed the same way as GetFileNames.
        /// </summary>
        public void GetNANDFileNames(out List<string> fileNames, PARTITION_TYPE partitionType)
        {
            GetFileNames(out fileNames);
        }

        private XmlNodeList LoadPrograms()
        {
            if (!File.Exists(rawprogramfile))
            {
                throw new Exception(@"Failed to find the rawprogram file: " + rawprogramfile);
            }

            XmlDocument doc = new XmlDocument();
            doc.Load(rawprogramfile);
            return doc.GetElementsByTagName("program");
        }
    }
}
