/*
 * Builds a loader command-line argument string from two rule tables that test the object's private
 * fields. Each ArgumentTableRow names a field to test, the text to test it against, the flag to
 * emit, and optionally a field whose value follows as ="value". Callers keep the constructor
 * defaults or call Configuration, pick one operation with a Set method (which first clears the
 * per-operation fields), then call GenFHLoaderArg. GenFHLoaderArg reads the fields by reflection
 * and walks both tables. Because rows hold field names as strings, renaming a field breaks
 * generation at run time rather than at compile time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SwDownload
{
    /// <summary>
    /// CondictionFieldName is the field tested, and CondictionFieldValue is compared with it
    /// ignoring case. CondictionFieldResult is "true" to emit on a match, "false" to emit on a
    /// mismatch, or null to always emit. ValueFieldName, when not null, names the field whose value
    /// is appended to FHLoaderArgName.
    /// </summary>
    class ArgumentTableRow
    {
        public String CondictionFieldName;
        public String CondictionFieldValue;
        public String CondictionFieldResult;
        public String FHLoaderArgName;
        public String ValueFieldName;

        public ArgumentTableRow(String condictionFieldName,
                                String condictionFieldValue,
                                String condictionFieldResult,
                                String fhlArgName,
                                String valueFieldName)
        {
            CondictionFieldName = condictionFieldName;
            CondictionFieldValue = condictionFieldValue;
            CondictionFieldResult = condictionFieldResult;
            FHLoaderArgName = fhlArgName;
            ValueFieldName = valueFieldName;
        }
    }

    class FHLoaderCommandGenerater
    {
        /// <summary>
        /// Filled once by the constructor and afterwards only read by GenArg. Every name in a row
        /// must match a private field name exactly, including case.
        /// </summary>
        private List<ArgumentTableRow> argCfgTable = new List<ArgumentTableRow>();
        private List<ArgumentTableRow> argFcnTable = new List<ArgumentTableRow>();

        uint PacketNumber = 100;
        /// <summary>
        /// 0xC000 is 49152. It is emitted as --maxpayloadsizeinbytes="49152" only while
        /// UseSpecifiedMaxPayloadSizeInBytes is true.
        /// </summary>
        uint MaxPayloadSizeToTargetInBytes = 0x0000C000;
        /// <summary>
        /// The constructor's reset replaces this with "", so --memoryname is left out until
        /// Configuration or a Set method supplies a memory name.
        /// </summary>
        string DeviceType = "eMMC";
        string Platform = "8x26";

        bool UseSpecifiedMaxPayloadSizeInBytes = false;
        bool UseSkipWriteAttr = false;
        bool UseAlwaysValidateAttr = false;
        bool UseVerboseAttr = false;
        FireHoseValidationMode ValidationMode = FireHoseValidationMode.No_Validation;
        bool EnableDryRun = false;
        uint MaxDigestTableSize = 8192;
        string DigestTableToSign = null;
        string ChainedDigestTable = null;

        string PortStr = "";
        string FlatBuildXmlStr = "";
        string MetaBuildXmlStr = "";
        string MetaBuildFlavor = "";
        string FlatBuildTo = "";
        string SearchPath = "";
        string DigestPerFileStr = "";
        bool SkipStorageInit = false;

        bool NoPrompt = true;
        bool ShowPercentageComplete = true;
        bool ResetPhone = false;
        uint ZlpAwareHost = 1;
        bool Simulate = false;
        bool SkipPatch = false;
        bool SendNop = false;
        /// <summary>
        /// UInt32.MaxValue means not set. The BootPartition and StartSector rows compare against
        /// 4294967295 and emit their flag only when the value differs.
        /// </summary>
        uint BootPartition = UInt32.MaxValue;
        uint StartSector = UInt32.MaxValue;
        string SendImage = "";

        /// <summary>
        /// The constructor's ResetFunctionArgumentTable turns this to false, so a new generator
        /// does not emit --convertprogram2read.
        /// </summary>
        bool ConvertProgramToRead = true;

        bool UseAckRawDataEveryNumPackets = false;
        /// <summary>
        /// Right after construction, the configuration fields produce --noprompt
        /// --showpercentagecomplete --zlpawarehost="1", and every per-operation field is empty or
        /// unset.
        /// </summary>
        public FHLoaderCommandGenerater()
        {
            LoadConfigurationArgumentTable();
            ResetConfigurationArgumentTable();

            LoadFunctionArgumentTable();
            ResetFunctionArgumentTable();
        }

        // reset NV members which corresponding to each Flag in the ArgCfgTable to default value;
        // MAKE SURE THAT SYNC FLAG WITH THAT IN ARGCFGTABLE
        private void ResetConfigurationArgumentTable()
        {
            // UseAlwaysValidateAttr and MaxPayloadSizeToTargetInBytes are not reset here and keep
            // whatever value they last had.
            NoPrompt = true;
            ShowPercentageComplete = true;
            UseSpecifiedMaxPayloadSizeInBytes = false;
            UseSkipWriteAttr = false;
            UseVerboseAttr = false;

            ZlpAwareHost = 1;
            ValidationMode = FireHoseValidationMode.No_Validation;

            DeviceType = "";
            SkipStorageInit = false;
        }

        // load configuration argument to ArgCfgTable, it's a once-open table
        // argument security check will be here
        private void LoadConfigurationArgumentTable()
        {
            // --maxpayloadsizeinbytes=49152
            argCfgTable.Add(new ArgumentTableRow("NoPrompt", "true", "true", "--noprompt", null));
            // Row order is the order of flags in the output, and each flag is preceded by a space;
            // e.g. ShowPercentageComplete true adds " --showpercentagecomplete".
            argCfgTable.Add(new ArgumentTableRow("ShowPercentageComplete", "true", "true", "--showpercentagecomplete", null));
            argCfgTable.Add(new ArgumentTableRow("UseSpecifiedMaxPayloadSizeInBytes", "true", "true", "--maxpayloadsizeinbytes", "MaxPayloadSizeToTargetInBytes"));
            argCfgTable.Add(new ArgumentTableRow("UseSkipWriteAttr", "true", "true", "--skipwrite", null));
            argCfgTable.Add(new ArgumentTableRow("UseAlwaysValidateAttr", "true", "true", "--testvipimpact", null));
            argCfgTable.Add(new ArgumentTableRow("UseVerboseAttr", "true", "true", "--verbose", null));
            // The uint is compared as its decimal text: 1 matches "1" and gives
            // --zlpawarehost="1", while 0 drops the flag.
            argCfgTable.Add(new ArgumentTableRow("ZlpAwareHost", "1", "true", "--zlpawarehost", "ZlpAwareHost"));
            // The enum is compared by its name, so only Always_SHA256_Verify_With_Disk_Image turns
            // on --verify_programming; any other mode emits nothing.
            argCfgTable.Add(new ArgumentTableRow("ValidationMode", "Always_SHA256_Verify_With_Disk_Image", "true", "--verify_programming", null));
            // Result "false" inverts the test: a non-empty DeviceType such as "UFS" does not equal
            // "" and so yields --memoryname="UFS".
            argCfgTable.Add(new ArgumentTableRow("DeviceType", "", "false", "--memoryname", "DeviceType"));
            argCfgTable.Add(new ArgumentTableRow("SkipStorageInit", "true", "true", "--skipstorageinit", null));
        }

        // reset variant members which corresponding to each Function Flag in ArgFcnTable
        // to default value;
        //
        // MAKE SURE THAT SYNC FLAG WITH THAT IN ARGFCNTABLE
        private void ResetFunctionArgumentTable()
        {
            // Runs at the start of every Set method, so values from an earlier operation never
            // carry into the next command. Configuration fields are left untouched.
            PortStr = "";
            BootPartition = UInt32.MaxValue;
            StartSector = UInt32.MaxValue;
            FlatBuildXmlStr = "";
            MetaBuildXmlStr = "";
            MetaBuildFlavor = "";
            SearchPath = "";
            SendImage = "";
            FlatBuildTo = "";
            DigestPerFileStr = "";
            ConvertProgramToRead = false;
            Simulate = false;
            SkipPatch = false;
            ResetPhone = false;
            SendNop = false;
        }

        // load function argument from ArgFcnTable, generate corresponding argument parameter if
        // target function member isn't empty
        // It's called only once, arguemnt security check will be here
        private void LoadFunctionArgumentTable()
        {
            // Each string row pairs value "" with result "false", so its flag appears only when
            // the field is non-empty; e.g. PortStr \\.\COM5 yields --port="\\.\COM5".
            argFcnTable.Add(new ArgumentTableRow("PortStr", "", "false", "--port", "PortStr"));
            argCfgTable.Add(new ArgumentTableRow("BootPartition", "4294967295", "false", "--setactivepartition", "BootPartition"));
            argFcnTable.Add(new ArgumentTableRow("FlatBuildXmlStr", "", "false", "--sendxml", "FlatBuildXmlStr"));
            argFcnTable.Add(new ArgumentTableRow("MetaBuildXmlStr", "", "false", "--contentsxml", "MetaBuildXmlStr"));
            argFcnTable.Add(new ArgumentTableRow("MetaBuildFlavor", "", "false", "--flavor", "MetaBuildFlavor"));
            argFcnTable.Add(new ArgumentTableRow("SearchPath", "", "false", "--search_path", "SearchPath"));
            argFcnTable.Add(new ArgumentTableRow("FlatBuildTo", "", "false", "--flattenbuildto", "FlatBuildTo"));
            // A non-empty DigestPerFileStr triggers both this row and the next, giving
            // --digestsperfilename="path" --showdigestperfile.
            argFcnTable.Add(new ArgumentTableRow("DigestPerFileStr", "", "false", "--digestsperfilename", "DigestPerFileStr"));
            argFcnTable.Add(new ArgumentTableRow("DigestPerFileStr", "", "false", "--showdigestperfile", null));
            argFcnTable.Add(new ArgumentTableRow("ConvertProgramToRead", "true", "true", "--convertprogram2read", null));
            argFcnTable.Add(new ArgumentTableRow("Simulate", "true", "true", "--simulate", null));
            argFcnTable.Add(new ArgumentTableRow("SkipPatch", "true", "true", "--skippatch", null));
            argFcnTable.Add(new ArgumentTableRow("ResetPhone", "true", "true", "--reset", null));
            argFcnTable.Add(new ArgumentTableRow("SendNop", "true", "true", "--nop", null));
            argFcnTable.Add(new ArgumentTableRow("SendImage", "", "false", "--sendimage", "SendImage"));
            argCfgTable.Add(new ArgumentTableRow("StartSector", "4294967295", "false", "--start_sector", "StartSector"));
        }

        public void Configuration(FireHoseValidationMode uiValidationMode,
                                  string strMemoryName,
                                  string strTargetName,
                                  bool bUseSpecifiedMaxPayloadSizeInBytes = false,
                                  uint uiMaxPayloadSizeInBytes = 0xC000,
                                  bool bUseAckRawDataEveryNumPackets = false,
                                  uint uiAckPacketNumber = 100,
                                  bool bUseAlwaysValidateAttr = false,
                                  bool bUseSkipWriteAttr = false,
                                  bool bUseVerboseAttr = false)
        {
            // Resetting first returns SkipStorageInit, NoPrompt, ShowPercentageComplete and
            // ZlpAwareHost to their defaults on every call. This undoes settings left by
            // SetProvisionArgument.
            ResetConfigurationArgumentTable();

            ValidationMode = uiValidationMode;
            MaxPayloadSizeToTargetInBytes = uiMaxPayloadSizeInBytes;
            DeviceType = strMemoryName;
            Platform = strTargetName;
            UseAckRawDataEveryNumPackets = bUseAckRawDataEveryNumPackets;
            PacketNumber = uiAckPacketNumber;
            UseAlwaysValidateAttr = bUseAlwaysValidateAttr;
            UseSpecifiedMaxPayloadSizeInBytes = bUseSpecifiedMaxPayloadSizeInBytes;
            UseSkipWriteAttr = bUseSkipWriteAttr;
            UseVerboseAttr = bUseVerboseAttr;
        }

        public void SetProvisionArgument(bool resetphone,
                                         string port,
                                         string provisionfilename,
                                         string searchpath)
        {
            // These configuration fields are set directly. They persist into later operations
            // until Configuration, SetMetaCreateBuildDigestPerFileArgument or
            // SetMetaBuildFlattenArgument resets them.
            UseSpecifiedMaxPayloadSizeInBytes = false;
            UseSkipWriteAttr = true;
            DeviceType = "UFS";
            ValidationMode = FireHoseValidationMode.No_Validation;
            SkipStorageInit = true;

            // The function reset runs after the configuration fields are set and does not touch
            // them, so both sets of values reach GenFHLoaderArg.
            ResetFunctionArgumentTable();

            PortStr = port;
            FlatBuildXmlStr = provisionfilename;
            SearchPath = searchpath;
            ResetPhone = resetphone;
        }

        public void SetFlatBuildDownloadArgument(string port,
                                            string flatbuildstr,
                                            string searchpath)
        {
            ResetFunctionArgumentTable();

            PortStr = port;
            FlatBuildXmlStr = flatbuildstr;
            SearchPath = searchpath;
        }

        public void SetFlatBuildCreateDigestPerFileArgument(string flatbuildstr,
                                            string searchpath,
                                            string digestperfilpath)
        {
            ResetFunctionArgumentTable();

            // After C# escapes this is \\.\COM0. With Simulate true the output gains
            // --port="\\.\COM0" and, further on, --simulate.
            PortStr = "\\\\.\\COM0";
            FlatBuildXmlStr = flatbuildstr;
            SearchPath = searchpath;
            DigestPerFileStr = digestperfilpath;
            Simulate = true;
        }

        public void SetFlatBuildReadDigestPerFileArgument(string port,
                                            string flatbuildstr,
                                            string searchpath,
                                            string digestperfilpath)
        {
            ResetFunctionArgumentTable();

            PortStr = port;
            FlatBuildXmlStr = flatbuildstr;
            SearchPath = searchpath;
            DigestPerFileStr = digestperfilpath;
            ConvertProgramToRead = true;
        }

        public void SetMetaBuildDownloadArgument(string port,
                                            string metabuildstr,
                                            string flavor,
                                            string searchpath)
        {
            ResetFunctionArgumentTable();

            PortStr = port;
            MetaBuildXmlStr = metabuildstr;
            MetaBuildFlavor = flavor;
            SearchPath = searchpath;
        }

        public void SetMetaCreateBuildDigestPerFileArgument(string metabuildstr,
                                            string flavor,
                                            string storagetype,
                                            string searchpath,
                                            string digestperfilpath)
        {
            // Unlike the download setters, this resets the configuration fields and then sets only
            // DeviceType. So --memoryname carries storagetype, while the other configuration flags
            // return to their defaults.
            ResetConfigurationArgumentTable();
            DeviceType = storagetype;

            ResetFunctionArgumentTable();
            PortStr = "\\\\.\\COM0";
            MetaBuildXmlStr = metabuildstr;
            MetaBuildFlavor = flavor;
            SearchPath = searchpath;
            DigestPerFileStr = digestperfilpath;
            Simulate = true;
        }

        public void SetMetaReadBuildDigestPerFileArgument(string port,
                                            string metabuildstr,
                                            string flavor,
                                            string searchpath,
                                            string digestperfilpath)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            MetaBuildXmlStr = metabuildstr;
            MetaBuildFlavor = flavor;
            SearchPath = searchpath;
            DigestPerFileStr = digestperfilpath;
            ConvertProgramToRead = true;
        }

        public void SetMetaBuildFlattenArgument(string metabuildstr,
                                            string flavor,
                                            string storagetype,
                                            string searchpath,
                                            string flattenbuildpath)
        {
            ResetConfigurationArgumentTable();
            DeviceType = storagetype;

            ResetFunctionArgumentTable();
            // PortStr stays "" after the reset, so flattening emits no --port flag.
            MetaBuildXmlStr = metabuildstr;
            MetaBuildFlavor = flavor;
            SearchPath = searchpath;
            FlatBuildTo = flattenbuildpath;
        }

        public void SetBootAndResetArgument(string port, bool resetphone, uint bootpartition)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            // A bootpartition of UInt32.MaxValue cannot be told apart from not set, so it emits no
            // --setactivepartition.
            BootPartition = bootpartition;
            ResetPhone = resetphone;
        }

        public void SetBootPartitionArgument(string port, uint bootpartition)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            BootPartition = bootpartition;
        }

        public void SetResetArgument(string port, bool resetphone)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            ResetPhone = resetphone;
        }

        public void SetNopArgument(string port, bool sendNop)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            SendNop = sendNop;
        }

        public void SetSendImageArgument(string port, string sendImage, string searchPath, uint startSector)
        {
            ResetFunctionArgumentTable();
            PortStr = port;
            SendImage = sendImage;
            SearchPath = searchPath;
            StartSector = startSector;
        }

        private string GetFieldValue(String fieldname)
        {
            // Matches by exact name among the non-public instance fields of the runtime type.
            // Returns null only when no field has that name.
            Type type = this.GetType();

            //non public field, needs to specify bingdingflags.NonPublic so reflection can
            //find it
            System.Reflection.FieldInfo[] flds = type.GetFields(
                                        System.Reflection.BindingFlags.Instance |
                                        System.Reflection.BindingFlags.NonPublic);

            foreach (System.Reflection.FieldInfo fld in flds)
            {
                if (fld.Name == fieldname)
                {
                    // The value goes through ToString: bools give True or False (lower-cased later
                    // by GenArg), uints their decimal text, enums their name. A field holding null
                    // makes this throw NullReferenceException, so string fields named by rows must
                    // not be null.
                    return fld.GetValue(this).ToString();
                }
            }

            return null;
        }

        /// <summary>
        /// Walks the rows in order and concatenates " flag" or " flag="value"" pieces. A row naming
        /// a missing field throws with the configuration-error message.
        /// </summary>
        private string GenArg(List<ArgumentTableRow> argTable)
        {
            string strArg = "";

            foreach (ArgumentTableRow row in argTable)
            {
                // if exception raised, the row's just too deep, sth that the table not supposeed to fixed
                string strValue = GetFieldValue(row.CondictionFieldName);
                if (strValue == null)
                    throw new Exception("Invalid FHLoader argumet configuration");

                // CondictionFieldResult is null, meaning don't care, just FHLoaderArgName directly appendTo
                if (row.CondictionFieldResult != null)
                {
                    // Worked case: DeviceType "UFS" against "" gives False, whose text "false"
                    // equals the row's "false", so the row is kept. With DeviceType "" the text is
                    // "true" and the row is skipped.
                    if (((strValue.ToLower() == row.CondictionFieldValue.ToLower()).ToString().ToLower()) != row.CondictionFieldResult.ToLower())
                        continue;
                }

                strArg += " " + row.FHLoaderArgName;

                // ValueFieldName is null, meaning don't compose FHLoaderArgName+value
                if (row.ValueFieldName != null)
                {
                    strValue = GetFieldValue(row.ValueFieldName);
                    if (strValue == null)
                        throw new Exception("Invalid FHLoader argumet configuration");

                    // Values are wrapped in double quotes, e.g. --port="\\.\COM5"; quotes inside
                    // the value are not escaped. Trailing backslashes are doubled so that they do
                    // not escape the closing quote.
                    strArg += "=\"" + strValue;
                    // Example: C:\build\ has length 9 and trimmed length 8, so one extra backslash
                    // is added, giving --search_path="C:\build\\".
                    strArg += new string('\\', strValue.Length - strValue.TrimEnd('\\').Length) + @"""";
                }
            }

            return strArg;
        }

        private string GenConfigArg()
        {
            return GenArg(argCfgTable);
        }

        private string GenFunctionArg()
        {
            return GenArg(argFcnTable);
        }

        public string GenFHLoaderArg()
        {
            // Function flags come before configuration flags. Example: after construction,
            // SetNopArgument(@"\\.\COM3", true) gives --port="\\.\COM3" --nop --noprompt
            // --showpercentagecomplete --zlpawarehost="1", each piece with a leading space.
            return this.GenFunctionArg() + this.GenConfigArg();
        }
    }
}
