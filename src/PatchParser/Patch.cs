/*
 * Sums the size_in_bytes attribute of every patch element in the XML file named by PatchFile and
 * returns the total through an out parameter. If the file does not exist, an exception is thrown
 * instead. PatchFile must be set before GetPatchTotalSize is called.
 */
using System;
using System.IO;
using System.Xml;


namespace PatchParser
{
    class Patch
    {
        private string patchfile = "";
        public string PatchFile
        {
            get { return patchfile; }
            set { patchfile = value; }
        }

        public void GetPatchTotalSize(out ulong patchSizeInBytes)
        {
            ulong patchsize = 0;

            patchSizeInBytes = patchsize;

            if (File.Exists(patchfile))
            {

                XmlDocument doc = new XmlDocument();
                doc.Load(patchfile);

                XmlNodeList patches = doc.GetElementsByTagName("patch");

                XmlAttributeCollection attributes = null;
                XmlNode sizeInBytesNode = null;
                foreach (XmlNode patch in patches)
                {
                    attributes = patch.Attributes;
                    if (attributes != null)
                    {
                        sizeInBytesNode = attributes.GetNamedItem(@"size_in_bytes");
                        if
                            (
                            (sizeInBytesNode != null) &&
                            (sizeInBytesNode.Value.Length > 0)
                            )
                        {
                            // An absent or empty attribute adds nothing, and a non-numeric value
                            // makes Convert.ToUInt64 throw FormatException. Example: patches of
                            // 512 and 1024 bytes give 1536.
                            patchsize += Convert.ToUInt64(sizeInBytesNode.Value);
                        }
                    }
                }
            }
            else
            {
                throw new Exception(@"Failed to find the patch file: " + patchfile);
            }
            patchSizeInBytes = patchsize;
        }
    }
}
