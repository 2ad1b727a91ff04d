/*
 * Exposes Firehose device operations as test steps: uploading eMMC images from rawprogram/patch
 * pairs or from a meta-build content file, signing or dry-run digest tables, running a command
 * XML, choosing a readback mode, logging, write delay, power actions, the bootable drive and
 * erase. Each step writes a banner to the debug window and, where it takes file names, resolves
 * bare names against the BINARY_IMAGE_FOLDER_PATH global variable. It then hands the work to the
 * shared `phone` object. Exceptions are caught and logged, so every step reports failure by
 * returning false instead of throwing to the test runner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using QC.QTMDotNetKernelInterface;
using QC.QMSLPhone;
using System.Xml.XPath;
using MetaBuildParser;

namespace SwDownload
{
   public partial class SwDownloadTest
   {
      #region QPHONEMS_UploadEmmcImages_FireHose

      /// <summary>
      /// Validates and resolves up to ten rawprogram/patch file pairs, then passes all twenty
      /// strings to the phone in one call. Empty strings mark unused slots and are forwarded
      /// unchanged. Each slot is checked on its own, so filled slots need not be consecutive: slot
      /// 3 may be used with slots 1 and 2 empty. The image size and throughput come back through
      /// the phone call's ref arguments and are also written to the debug window.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_UploadEmmcImages_FireHose(
         string rawprogramfile1,
         string patchfile1,
         string rawprogramfile2,
         string patchfile2,
         string rawprogramfile3,
         string patchfile3,
         string rawprogramfile4,
         string patchfile4,
         string rawprogramfile5,
         string patchfile5,
         string rawprogramfile6,
         string patchfile6,
         string rawprogramfile7,
         string patchfile7,
         string rawprogramfile8,
         string patchfile8,
         string rawprogramfile9,
         string patchfile9,
         string rawprogramfile10,
         string patchfile10,
         int NumberOfFiles,

         out float imageSizeInMB,
         out float throughput
         )
      {
         // Out parameters must be assigned before any return, including the early false returns
         // below, so both start at zero and stay zero when validation fails.
         imageSizeInMB = 0;
         throughput = 0;

         // The banner marks where this step's output starts in the shared debug window.
         UpdateDebugWindow("------------------------" + "QPHONEMS_UploadEmmcImages_FireHose" + "------------------------\r\n");

         try
         {
            string buildPath = string.Empty;
            // The build folder is the base for every bare file name below.
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildPath);

            // Directory.Exists returns false for a null or empty path, so an unset global variable
            // also stops the test here.
            if (!Directory.Exists(buildPath))
            {
               UpdateDebugWindow("Build directory does not exists !" + buildPath);
               return false;
            }

            // One scratch variable is reused for all twenty checks, because each check only needs
            // the directory part of the name it is testing.
            string dirName = "";
            #region rawprogramfile1
            // A zero-length name skips resolution and is forwarded as an empty slot. A null
            // argument would throw here and be reported by the catch block.
            if (rawprogramfile1.Length > 0)
            {
               // GetDirectoryName returns an empty string only for a bare file name. For example,
               // with buildPath `C:\b` and the name `rp.xml`, the path becomes `C:\b\rp.xml`. A
               // relative name such as `sub\rp.xml` has a directory part, so it is left as given
               // and resolves against the process working directory.
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile1);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile1 = System.IO.Path.Combine(buildPath, rawprogramfile1);
                  // The existence check runs only for names that were joined to buildPath. Names
                  // that already had a directory part are forwarded without being checked.
                  if (!File.Exists(rawprogramfile1))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile1));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile1
            // Patch files follow the same rule as rawprogram files and are validated
            // independently, so a patch slot can be filled while its rawprogram slot is empty.
            if (patchfile1.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile1);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile1 = System.IO.Path.Combine(buildPath, patchfile1);
                  if (!File.Exists(patchfile1))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile1));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile2
            // The second pair repeats the resolve-then-check sequence. The first missing file ends
            // the test before any later slot is looked at.
            if (rawprogramfile2.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile2);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile2 = System.IO.Path.Combine(buildPath, rawprogramfile2);
                  if (!File.Exists(rawprogramfile2))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile2));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile2
            if (patchfile2.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile2);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile2 = System.IO.Path.Combine(buildPath, patchfile2);
                  if (!File.Exists(patchfile2))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile2));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile3
            if (rawprogramfile3.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile3);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile3 = System.IO.Path.Combine(buildPath, rawprogramfile3);
                  if (!File.Exists(rawprogramfile3))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile3));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile3
            if (patchfile3.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile3);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile3 = System.IO.Path.Combine(buildPath, patchfile3);
                  if (!File.Exists(patchfile3))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile3));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile4
            if (rawprogramfile4.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile4);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile4 = System.IO.Path.Combine(buildPath, rawprogramfile4);
                  if (!File.Exists(rawprogramfile4))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile4));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile4
            if (patchfile4.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile4);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile4 = System.IO.Path.Combine(buildPath, patchfile4);
                  if (!File.Exists(patchfile4))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile4));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile5
            // Each resolved path replaces the parameter's own value, so the call to the phone
            // receives the full paths.
            if (rawprogramfile5.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile5);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile5 = System.IO.Path.Combine(buildPath, rawprogramfile5);
                  if (!File.Exists(rawprogramfile5))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile5));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile5
            if (patchfile5.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile5);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile5 = System.IO.Path.Combine(buildPath, patchfile5);
                  if (!File.Exists(patchfile5))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile5));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile6
            if (rawprogramfile6.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile6);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile6 = System.IO.Path.Combine(buildPath, rawprogramfile6);
                  if (!File.Exists(rawprogramfile6))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile6));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile6
            if (patchfile6.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile6);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile6 = System.IO.Path.Combine(buildPath, patchfile6);
                  if (!File.Exists(patchfile6))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile6));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile7
            if (rawprogramfile7.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile7);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile7 = System.IO.Path.Combine(buildPath, rawprogramfile7);
                  if (!File.Exists(rawprogramfile7))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile7));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile7
            if (patchfile7.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile7);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile7 = System.IO.Path.Combine(buildPath, patchfile7);
                  if (!File.Exists(patchfile7))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile7));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile8
            if (rawprogramfile8.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile8);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile8 = System.IO.Path.Combine(buildPath, rawprogramfile8);
                  if (!File.Exists(rawprogramfile8))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile8));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile8
            if (patchfile8.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile8);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile8 = System.IO.Path.Combine(buildPath, patchfile8);
                  if (!File.Exists(patchfile8))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile8));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile9
            if (rawprogramfile9.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile9);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile9 = System.IO.Path.Combine(buildPath, rawprogramfile9);
                  if (!File.Exists(rawprogramfile9))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile9));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile9
            if (patchfile9.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile9);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile9 = System.IO.Path.Combine(buildPath, patchfile9);
                  if (!File.Exists(patchfile9))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile9));
                     return false;
                  }
               }
            }
            #endregion

            #region rawprogramfile10
            // The tenth pair is the last one this signature accepts. More files need the
            // content-file method below.
            if (rawprogramfile10.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(rawprogramfile10);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  rawprogramfile10 = System.IO.Path.Combine(buildPath, rawprogramfile10);
                  if (!File.Exists(rawprogramfile10))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", rawprogramfile10));
                     return false;
                  }
               }
            }
            #endregion

            #region patchfile10
            if (patchfile10.Length > 0)
            {
               dirName = System.IO.Path.GetDirectoryName(patchfile10);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  patchfile10 = System.IO.Path.Combine(buildPath, patchfile10);
                  if (!File.Exists(patchfile10))
                  {
                     UpdateDebugWindow(String.Format("File {0} does not exist!", patchfile10));
                     return false;
                  }
               }
            }
            #endregion

            // Arguments go in rawprogram, patch order for slots one to ten. NumberOfFiles is
            // passed through without being compared to the number of non-empty slots. Any
            // exception from the phone call is caught below, and the outputs keep whatever the
            // call wrote before failing.
            phone.QPHONEMS_UploadEmmcImages_FireHose(rawprogramfile1, patchfile1, rawprogramfile2, patchfile2, rawprogramfile3, patchfile3, rawprogramfile4, patchfile4, rawprogramfile5, patchfile5, rawprogramfile6, patchfile6, rawprogramfile7, patchfile7, rawprogramfile8, patchfile8, rawprogramfile9, patchfile9, rawprogramfile10, patchfile10, ref imageSizeInMB, ref throughput, NumberOfFiles);

            // These values are only logged. The caller reads them through the out parameters.
            UpdateDebugWindow("\r\n imageSizeInMB = " + imageSizeInMB);
            UpdateDebugWindow("\r\n throughput = " + throughput);
            UpdateDebugWindow("\r\n Files programmed successfully into the device in Firehose");
            return true;
         }
         catch (Exception e)
         {
            // Only the exception message is logged; the stack trace is dropped and the test
            // reports failure.
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_UploadEmmcMetaBuildContent_FireHose
      /// <summary>
      /// Builds a fixed-size file list from a meta-build content XML for the given product flavor
      /// and storage type, and uploads it in one phone call. The parser collects the rawprogram and
      /// patch files and the search files; their counts are checked against the array limits before
      /// the arrays are filled. Every failure is thrown as an exception and turned into a logged
      /// false.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_UploadEmmcMetaBuildContent_FireHose(
         string contentXML,
         string productFlavor,
         string storageType,

         out float imageSizeInMB,
         out float throughput
         )
      {
         // These are assigned first so the out parameters are set even when an exception is thrown
         // before the upload.
         imageSizeInMB = 0;
         throughput = 0; 
         
         UpdateDebugWindow("------------------------" + "QPHONEMS_UploadEmmcMetaBuildContent_FireHose" + "------------------------\r\n");
         string dirName;
         string buildPath;
         MetaBuildParser.MetaBuildParser metaBuildParser;
         try
         {
             buildPath = "";
             GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildPath);

            if (!Directory.Exists(buildPath))
            {
                // Throwing instead of returning sends every failure through the single catch
                // block, which logs the message.
                throw new Exception("Build directory does not exists !" + buildPath);
            }
            // Only a bare file name is joined to buildPath. For example, `contents.xml` with
            // buildPath `C:\b` becomes `C:\b\contents.xml`.
            dirName = System.IO.Path.GetDirectoryName(contentXML);
            if (dirName.Length == 0)
            {
               // If path is not absolute, assume it is in buildPath
               contentXML = System.IO.Path.Combine(buildPath, contentXML);
               if (!File.Exists(contentXML))
               {
                  throw new Exception(String.Format("File {0} does not exist!", contentXML));
               }
            }
            // This second check also covers names that had a directory part and so skipped the
            // check above.
            if (File.Exists(contentXML) == false)
            {
               throw new Exception("Failed to find the file " + contentXML);
            }

            // A new parser is made per call. Its events are routed to phone_OnSwDownloadEvent, and
            // the subscription comes before loading so that events raised during the load are also
            // seen.
            metaBuildParser = new MetaBuildParser.MetaBuildParser();
            metaBuildParser.OnMetaBuildParserEvent += new MetaBuildParser.MetaBuildParserEventHandler(phone_OnSwDownloadEvent); 

            // The content file must be loaded before the search, because the search works on what
            // was loaded.
            metaBuildParser.LoadContentFile(contentXML);
            // The search fills all these outputs by reference. Only listFile, listRawProgram and
            // listPatch are used below; the rest exist only to satisfy the call.
            long fileEntrySimulationSize = 0;            
            Dictionary<string,string> listRawProgram = new Dictionary<string,string>();
            Dictionary<string, string> listPatch = new Dictionary<string, string>(); 
            Dictionary<string, string> simulatedEntryfileList, hardwareXmlList, applicationXmlList, partitionXmlFile;
            Dictionary<string, string> userPartitionList;
            simulatedEntryfileList = new Dictionary<string, string>();
            hardwareXmlList = new Dictionary<string, string>();
            applicationXmlList = new Dictionary<string, string>();
            partitionXmlFile = new Dictionary<string, string>();
            userPartitionList = new Dictionary<string, string>(); 

            // The returned list holds the search file names. The rawprogram and patch dictionaries
            // are keyed by the parser, and only their values are copied later.
            List<string> listFile = metaBuildParser.SearchFileForDownload(productFlavor, storageType, ref listRawProgram, ref listPatch, ref simulatedEntryfileList, ref hardwareXmlList, ref applicationXmlList, ref partitionXmlFile, ref userPartitionList, ref fileEntrySimulationSize, false);

            // These limits equal the array sizes allocated below. Without them, the fill loops
            // would index past the end of the fixed arrays.
            if (listFile.Count > MAX_META_BUILD_SEARCH_FILE_ENTRY)
               throw new Exception("Too many files in content.xml, maximum file supported is " + MAX_META_BUILD_SEARCH_FILE_ENTRY);
            if (listRawProgram.Count > MAX_EMMC_USER_PARTITION_ENTRY || listPatch.Count > MAX_EMMC_USER_PARTITION_ENTRY)
               throw new Exception("Too many rawprogram or patch files in content.xml, maximum file supported is " + MAX_EMMC_USER_PARTITION_ENTRY);
            // Equal counts ensure that every user-partition entry up to iNumOfPartitionEntry gets
            // both a rawprogram name and a patch name.
            if (listRawProgram.Count != listPatch.Count)
               throw new Exception("Rawprogram file number is not equal to patch files in content.xml, not allowed");

            // The arrays are allocated at their full maximum size, with the real counts carried
            // separately in iNumOfPartitionEntry and iNumOfSearchFileEntry.
            Phone.SWDL_eMMC_MetaBuild_ContentFileList metaBuildSearchFileList = new Phone.SWDL_eMMC_MetaBuild_ContentFileList();
            metaBuildSearchFileList.pSearchFileList.swdl_searchfileentry = new Phone.SWDL_eMMC_MetaBuild_SearchFileEntry[MAX_META_BUILD_SEARCH_FILE_ENTRY];
            metaBuildSearchFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry = new Phone.SWDL_eMMC_UserPartitionEntry[MAX_EMMC_USER_PARTITION_ENTRY];
            // The partition count comes from the rawprogram dictionary, which the check above made
            // equal to the patch count.
            metaBuildSearchFileList.pUserPartitionFileList.iNumOfPartitionEntry = listRawProgram.Count;
            int ii = 0; 
            
            // Every slot is blanked first, so unused entries hold empty strings rather than null.
            for (ii = 0; ii < MAX_EMMC_USER_PARTITION_ENTRY; ii++)
            {
               metaBuildSearchFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[ii].sRawProgramFileName = "";
               metaBuildSearchFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[ii].sPatchFileName = "";
               metaBuildSearchFileList.pSearchFileList.swdl_searchfileentry[ii].sSearchFileName = "";
            }
            ii = 0;
            // Entry ii receives the ii-th value in the dictionary's enumeration order. Rawprogram
            // and patch names therefore share an entry by position, not by key.
            foreach (string key in listRawProgram.Keys)
            {
               metaBuildSearchFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[ii].sRawProgramFileName = listRawProgram[key];
               ii++;
            }

            // The index is reset so the patch names fill the same entries, starting from zero.
            ii = 0;
            foreach (string key in listPatch.Keys)
            {
               metaBuildSearchFileList.pUserPartitionFileList.swdl_eMMC_userpartitionentry[ii].sPatchFileName = listPatch[key];
               ii++;
            }

            // The search list is blanked across its own full length, which reaches the slots
            // beyond the user-partition maximum.
            for (ii = 0; ii < MAX_META_BUILD_SEARCH_FILE_ENTRY; ii++)
            {
               metaBuildSearchFileList.pSearchFileList.swdl_searchfileentry[ii].sSearchFileName = "";
            }
            ii = 0;
            foreach (string str in listFile)
            {
               // A name longer than 256 characters aborts the whole upload before anything is
               // sent.
               if (str.Length > 256)
               {
                  throw new Exception("File name is too long: " + str);
               }
               metaBuildSearchFileList.pSearchFileList.swdl_searchfileentry[ii].sSearchFileName = str;
               ii++;
            }
            // After the loop, ii equals listFile.Count. For example, 12 search files give
            // iNumOfSearchFileEntry = 12, and the remaining slots stay empty.
            metaBuildSearchFileList.pSearchFileList.iNumOfSearchFileEntry = ii;
            // Size and throughput are written back through the ref arguments into this method's
            // out parameters.
            phone.QPHONEMS_UploadEmmcMetaBuildContent_FireHose(metaBuildSearchFileList, ref imageSizeInMB, ref throughput);
         }
         catch (Exception e)
         {
            // A failure at any stage, from a missing folder to a phone error, ends here with only
            // its message logged.
            UpdateDebugWindow(e.Message);
            return false;
         }
         // True is reached only when the upload call returned without throwing.
         return true;
      }
      #endregion

      #region QPHONEMS_EnableVIP
      /// <summary>
      /// Resolves the digest table to sign and an optional chained digest table, then passes both,
      /// together with the maximum table size, to the phone. A missing digest table fails the test.
      /// A missing chained table is only logged.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableVIP(uint maxDigestTableSize, string digestTableToSign,
         string chainedDigestTable)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableVIP" + "------------------------\r\n");
         try
         {
            string buildPath = "";
            // The same BINARY_IMAGE_FOLDER_PATH global variable is the base for bare file names
            // here.
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildPath);

            if (!Directory.Exists(buildPath))
            {
               throw new Exception("Build directory does not exists !" + buildPath);
            }
            string dirName;
            // A bare name is joined to buildPath. A name with a directory part is kept as given.
            dirName = System.IO.Path.GetDirectoryName(digestTableToSign);
            if (dirName.Length == 0)
            {
               // If path is not absolute, assume it is in buildPath
               digestTableToSign = System.IO.Path.Combine(buildPath, digestTableToSign);
            }
            // This check runs for every form of the name, so the digest table must exist before
            // the phone is called.
            if (File.Exists(digestTableToSign) == false)
            {
               throw new Exception("Failed to find the file: " + digestTableToSign);
            }
            // An empty chained name is forwarded as empty, with only a note in the log.
            if (0 == chainedDigestTable.Length)
            {
               UpdateDebugWindow("Chained Digest Table is not required");
            }
            else
            {
               // The chained table name is resolved in the same way as the digest table name.
               dirName = System.IO.Path.GetDirectoryName(chainedDigestTable);
               if (dirName.Length == 0)
               {
                  // If path is not absolute, assume it is in buildPath
                  chainedDigestTable = System.IO.Path.Combine(buildPath, chainedDigestTable);
               }

               // Unlike the digest table, a missing chained table does not stop the step. The
               // message is logged and the call below still runs with that path.
               if (File.Exists(chainedDigestTable) == false)
               {
                  UpdateDebugWindow ("Failed to find the file: " + chainedDigestTable);
               }
            }
            // Success means only that the phone call did not throw.
            phone.QPHONEMS_EnableVIP_FireHose(maxDigestTableSize, digestTableToSign, chainedDigestTable);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_ExecuteCommandXML
      /// <summary>
      /// Resolves a command XML file against the build folder and has the phone execute it. The
      /// step fails if the file cannot be found.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_ExecuteCommandXML_FireHose(string commandXml)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_ExecuteCommandXML_FireHose" + "------------------------\r\n");
         try
         {
            string buildPath = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildPath);

            if (!Directory.Exists(buildPath))
            {
               throw new Exception("Build directory does not exists !" + buildPath);
            }
            string dirName;
            // Only a bare file name is joined to buildPath. For example, `cmd.xml` becomes
            // `<buildPath>\cmd.xml`.
            dirName = System.IO.Path.GetDirectoryName(commandXml);
            if (dirName.Length == 0)
            {
               // If path is not absolute, assume it is in buildPath
               commandXml = System.IO.Path.Combine(buildPath, commandXml);
            }
            // This existence check covers both resolved and given paths.
            if (File.Exists(commandXml) == false)
            {
               throw new Exception("Failed to find the file: " + commandXml);
            }

            // Exceptions from executing the commands are caught below and logged.
            phone.QPHONEMS_ExecuteCommandXML_FireHose(commandXml);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_EnableDryRun
      /// <summary>
      /// Like the VIP step, but for each table it checks only that the containing directory exists,
      /// not the file itself, before passing the tables to the phone.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableDryRun(uint maxDigestTableSize, string digestTableToSign,
         string chainedDigestTable)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableDryRun" + "------------------------\r\n");
         try
         {
            string buildPath = "";
            GlobalVariable.GetGlobalVariable("BINARY_IMAGE_FOLDER_PATH", out buildPath);

            if (!Directory.Exists(buildPath))
            {
               throw new Exception("Build directory does not exists !" + buildPath);
            }
            string dirName;

            // For a bare name, dirName is recomputed after the join. For example, `dt.bin` with
            // buildPath `C:\b` gives dirName `C:\b`, so the directory check below then tests the
            // build folder.
            dirName = System.IO.Path.GetDirectoryName(digestTableToSign);
            if (dirName.Length == 0)
            {
               // If path is not absolute, assume it is in buildPath
               digestTableToSign = System.IO.Path.Combine(buildPath, digestTableToSign);
               dirName = System.IO.Path.GetDirectoryName(digestTableToSign);
            }
            // Only the directory is required to exist here, so a table file that does not yet
            // exist does not stop the step.
            if (Directory.Exists(dirName) == false)
            {
               throw new Exception("Failed to find the directory: " + dirName);
            }

            // The chained table name goes through the same bare-name test and is joined to
            // buildPath when it has no directory part.
            dirName = System.IO.Path.GetDirectoryName(chainedDigestTable);
            if (dirName.Length == 0)
            {
               // If path is not absolute, assume it is in buildPath
               chainedDigestTable = System.IO.Path.Combine(buildPath, chainedDigestTable);
               dirName = System.IO.Path.GetDirectoryName(digestTableToSign);
            }

            if (Directory.Exists(dirName) == false)
            {
               throw new Exception("Failed to find the directory: " + dirName);
            }
            // The phone receives both resolved paths and the size unchanged.
            phone.QPHONEMS_EnableDryRun_FireHose(maxDigestTableSize, digestTableToSign, chainedDigestTable);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_EnableReadDataValidation_Firehose
      /// <summary>
      /// Turns read-back validation on or off. True selects ALWAYS_EXTERNAL_READ_BACK and false
      /// selects NO_READ_BACK, both sent as a byte.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableReadDataValidation_Firehose(bool enabled)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableReadDataValidation_Firehose" + "------------------------\r\n");
         try
         {
            // The requested state is logged before the phone call, so it appears even if the call
            // fails.
            UpdateDebugWindow("\r\nenabled = " + enabled);
            if(enabled)
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.ALWAYS_EXTERNAL_READ_BACK);
            }
            else
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.NO_READ_BACK);
            }

            UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_EnableReadDataWithSHA256Validation_Firehose
      /// <summary>
      /// Same switch as above, but true selects the read-back mode that also performs a SHA256
      /// check. False again selects NO_READ_BACK.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableReadDataWithSHA256Validation_Firehose(bool enabled)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableReadDataWithSHA256Validation_Firehose" + "------------------------\r\n");
         try
         {
            UpdateDebugWindow("\r\nenabled = " + enabled);
            if (enabled)
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.ALWAYS_EXTERNAL_READ_BACK_WITH_SHA256_CHECK);
            }
            else
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.NO_READ_BACK);
            }
            UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_EnableReadSHA256Validation_Firehose
      /// <summary>
      /// Same switch, with true selecting ALWAYS_EXTERNAL_SHA256_READ_BACK. All three switches and
      /// the mode setter below end in the same phone call and differ only in the byte they send.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableReadSHA256Validation_Firehose(bool enabled)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableReadSHA256Validation_Firehose" + "------------------------\r\n");
         try
         {
            UpdateDebugWindow("\r\nenabled = " + enabled);
            if (enabled)
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.ALWAYS_EXTERNAL_SHA256_READ_BACK);
            }
            else
            {
               phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)ReadbackMode.NO_READ_BACK);
            }

            UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_SetReadbackMode_Firehose
      /// <summary>
      /// Sends any ReadbackMode value straight to the phone as a byte. This covers the modes that
      /// the boolean switches above do not offer.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_SetReadbackMode_Firehose(ReadbackMode mode)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_SetReadbackMode_Firehose" + "------------------------\r\n");
         try
         {
            UpdateDebugWindow("\r\nread back mode = " + mode);
            // The enum value is narrowed to a byte with no check on its range.
            phone.QPHONEMS_EnableReadDataValidation_FireHose((byte)mode);

            UpdateDebugWindow("\r\n Read data validation in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_EnableDataLogToFile
      /// <summary>
      /// Passes the flag to the phone to switch logging of the binary data to a file. The step only
      /// reports whether that call threw.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_EnableDataLogToFile_Firehose(bool enabled)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_EnableDataLogToFile_Firehose" + "------------------------\r\n");
         try
         {
            UpdateDebugWindow("\r\nenabled = " + enabled);
            phone.QPHONEMS_EnableDataLogToFile_FireHose(enabled);

            UpdateDebugWindow("\r\n Binary log to file option in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_SetSendDataDelay_Firehose
      /// <summary>
      /// Passes the delay between writes, in milliseconds, to the phone unchanged. No range check
      /// is made on the value here.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      public bool QPHONEMS_SetSendDataDelay_Firehose(int timeinMilliSeconds)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_SetSendDataDelay_Firehose" + "------------------------\r\n");
         try
         {
            UpdateDebugWindow("\r\ntimeinMilliSeconds = " + timeinMilliSeconds);
            
            phone.QPHONEMS_SetSendDataDelay_FireHose(timeinMilliSeconds);

            UpdateDebugWindow("\r\n Delay between the writes in Firehose set successfully");
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_FireHosePower
      /// <summary>
      /// Sends the Action string and a delay in seconds to the phone's power command. The delay
      /// defaults to 0, and the signed argument is cast to uint for the call.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      [QTMParameter(
         ArgumentName = "DelayInSeconds",
         DefaultValue = "0",
         Description = "Postpone the reset or off by several seconds")]
      public bool QPHONEMS_FireHose_Reset(string Action, int DelayInSeconds)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_FireHose_Reset" + "------------------------\r\n");
         try
         {
            // Action is forwarded as given and is not checked here.
            phone.QPHONEMS_FireHosePower_WithDelay(Action, (uint)DelayInSeconds);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }

      #endregion

      #region QPHONEMS_FireHoseSetBootableStorageDrive
      /// <summary>
      /// Forwards the drive number as a string, defaulting to "0", to the phone's bootable-storage
      /// command. The string is not parsed or checked here.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      [QTMParameter(
         ArgumentName = "DriverNumber",
         DefaultValue = "0",
         Description = "Set bootable driver")]
      public bool QPHONEMS_FireHoseSetBootableStorageDrive(string DriverNumber)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_FireHoseSetBootableStorageDrive" + "------------------------\r\n");
         try
         {
            phone.QPHONEMS_FireHoseSetBootableStorageDrive(DriverNumber);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

      #region QPHONEMS_FireHoseErase
      /// <summary>
      /// Asks the phone to erase the given drive and to wait up to Timeout for the response. The
      /// defaults are drive "0" and a timeout of 8000.
      /// </summary>
      [QTMTest(
         Description = "Test expects a non QPST connection.")]
      [QTMParameter(
         ArgumentName = "Timeout",
         DefaultValue = "8000",
         Description = "Time out for the erase command response")]
      [QTMParameter(
         ArgumentName = "DriveNumber",
         DefaultValue = "0",
         Description = "This erase feature is only available on the USER partition, which is physical partition number 0.")]
      public bool QPHONEMS_FireHose_Erase(string DriveNumber, int Timeout)
      {
         UpdateDebugWindow("------------------------" + "QPHONEMS_FireHose_Erase" + "------------------------\r\n");
         try
         {
            // The timeout is cast from int to uint for the call, and the drive number is forwarded
            // as a string.
            phone.QPHONEMS_FireHoseErase(DriveNumber, (uint)Timeout);
            return true;
         }
         catch (Exception e)
         {
            UpdateDebugWindow(e.Message);
            return false;
         }
      }
      #endregion

   }
}
