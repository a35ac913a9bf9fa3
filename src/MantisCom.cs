/*
 * Connects to a Mantis 606A tester through the CicadaCom base and serves importing, tester
 * utilities, project setup and registration from one object. Import starts with GetRecordCount,
 * which copies master.sql and then each project's project.sql from the tester into the local temp
 * folder, reads them with SQLite and builds a summary list. ReadImportRecInfo turns that list into
 * catalog entries keyed by list index. QueueRecords then fetches the files for a batch of keys
 * into an import group, and ReadTestRecord takes each record from that group. The utility methods
 * send command lines to the tester and move files through its /tmp folder for screen dumps,
 * settings, cable ID lists and log bundles, locking the tester screen around several of these
 * transfers.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using TesterInterfaceBase;
using TesterInterfaceBase.Communication;
using SQLiteSpace;
using System.IO;

namespace TesterCicada
{
    /// <summary>
    /// Every Get*Interface method returns this same instance, so the importer, utility and setup
    /// views share the summary list and the import group held in the fields below.
    /// </summary>
    public class MantisCom : CicadaCom, ITester, IImporter, ITesterUtility, ITesterProjectSetup, ITesterRegInfo
    {
        /// <summary>
        /// Tester folder that holds master.sql and one subfolder per project; every project and
        /// record path below is built by appending to it.
        /// </summary>
        private static string s_basePath = "/microsd_userdata/projects/";
        /// <summary>
        /// Name of the SQLite database listing all projects. It is also used as the local temp file
        /// name, so GetRecordCount and GetProjectNames write to the same temp path.
        /// </summary>
        private static string s_masterName = "master.sql";
        /// <summary>
        /// Per-project SQLite database that lists the records of that project; it is read from each
        /// project folder named in master.sql.
        /// </summary>
        private static string s_projName = "project.sql";
        /// <summary>
        /// Record summaries rebuilt by GetRecordCount; a RecordAccessKey's RecordIndex is a
        /// position in this list.
        /// </summary>
        private List<CicadaSum> m_cSummaries;
        /// <summary>
        /// Files fetched by the last QueueRecords call. GetRecordCount clears it, and
        /// ReadTestRecord clears it when the record it needs is not there, so the caller has to
        /// queue again.
        /// </summary>
        private FileCopyGroup m_importGroup;

        public MantisCom()
        {
        }

        private void caf()
        {
        }

        // Escapes a value for use inside a double-quoted shell argument
        //
        private static string EscapeForDoubleQuotes(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Each backslash, double quote, dollar sign or backtick gets a backslash in front; for
            // example a"b$c becomes a\"b\$c, and all other characters are copied unchanged.
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '\\' || c == '"' || c == '$' || c == '`')
                {
                    sb.Append('\\');
                }
                sb.Append(c);
            }
            return sb.ToString();
        }


        //
        //  ITester
        //
        #region ITester

        public virtual void SetSerial(SerialPort port, SerialSpeed speed)
        {
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SerialPortTest()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Connect(TesterConnectInfo tester)
        {
            // Only a tester reported as Mantis606A is handed to CicadaConnect; a null tester or
            // any other platform gives false without attempting a connection.
            if (tester != null && tester.Platform == ResultPlatform.Mantis606A)
            {
                return CicadaConnect(tester);
            }
            return false;
        }

        public virtual void Disconnect()
        {
        }

        public virtual IImporter GetImporter()
        {
            return this;
        }

        public virtual ITesterUtility GetTesterUtilities()
        {
            return this;
        }

        public virtual ITesterProjectSetup GetProjectSetupInterface()
        {
            return this;
        }

        public virtual ITesterRegInfo GetRegistrationInfoInterface()
        {
            return this;
        }

        public virtual void LockScreen([MarshalAs(UnmanagedType.U1)] bool locked)
        {
            // Forwards to the base class, which performs the actual lock or unlock on the tester.
            CicadaLockScreen(locked);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsBraindead()
        {
            return false;
        }
        #endregion

        #region ITester BD
        public virtual void SetBDProject(string proj)
        {
        }

        public virtual void SetBDOperator(string op)
        {
        }

        public virtual void SetBDCableID(string id)
        {
        }

        public virtual void SetBDDate(DateTime date)
        {
        }
        #endregion ITester BD

        //
        //  ITester BD (End)
        //

        //
        //  IImporter
        //

        public virtual int GetRecordCount()
        {
            // First, we try to read the master.sql file
            string tempPath, path, dirName;
            FileStream Fs = null;
            List<string> projectDirList = new List<string>();
            List<string> projectNameList = new List<string>();
            List<string> lopezIDList = new List<string>();
            List<string> ParentlopezIDList=new List<string>();
            int rowCount, idx;
            string name;
            int j;
            SummaryTbl proj;

            // Starts each count from empty lists, so a failed read leaves zero summaries rather
            // than results from an earlier connection.
            m_cSummaries = new List<CicadaSum>();
            m_importKeys = new List<ImportKeyList>();
            m_importGroup = null;
            // master.sql is copied from the tester as a byte array; when it is missing or empty no
            // project is read and the method returns 0.
            byte[] masterDb = this.ReadMemory(s_basePath + s_masterName, null);

            if (masterDb != null && masterDb.Length != 0)
            {
                MasterTbl master = new MasterTbl();
                if (master != null)
                {
                    // SQLite opens files by path, so the bytes are written to the local temp
                    // folder first.
                    tempPath = Path.GetTempPath();
                    tempPath = tempPath + s_masterName;

                    // Write to a temporary location
                    //
                    try
                    {
                        // Any leftover temp file from an earlier read is removed before the new
                        // copy is written.
                        File.Delete(tempPath);
                        using (Fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                        {
                            if (Fs != null)
                            {
                                Fs.Write(masterDb, 0, masterDb.Length);
                                Fs.Close();
                            }
                        }

                        SQLiteTbl.DbStat rv = master.Open(tempPath);

                        if (rv == SQLiteTbl.DbStat.NoError)
                        {
                            // Show each of the projects we've found
                            rowCount = master.RowCount;
                            // Rows with an empty name are skipped. The four lists are always
                            // filled together, so one index refers to the same master row in each
                            // of them.
                            master.MoveFirst();
                            for (int n = 0; n < rowCount; n++)
                            {
                                dirName = master.dirName;
                                name = master.name;
                                if (!string.IsNullOrEmpty(name))
                                {
                                    projectNameList.Add(name);
                                    projectDirList.Add(dirName);
                                    lopezIDList.Add(master.lopezId);
                                    ParentlopezIDList.Add(master.parentLopezId);
                                }

                                master.MoveNext();
                            }
                        }
                    }
                    catch (System.Exception e)
                    {
                        Log.ExceptionMsg(e, "MantisCom GetRecordCount " + s_masterName);
                    }

                    // Close and delete come after the catch, so they also run when opening or
                    // reading the database threw.
                    master.Close();
                    File.Delete(tempPath);
                }

                // For each named project, its database path is built from the directory name; a
                // dirName of p1 gives /microsd_userdata/projects/p1/project.sql.
                int projectCount = projectNameList.Count;
                for (idx = 0; idx < projectCount; idx++)
                {
                    // Next, we try to read the project database
                    dirName = projectDirList[idx];
                    path = s_basePath + dirName + "/" + s_projName;
                    byte[] projDb = this.ReadMemory(path, null);

                    // A project whose database cannot be read or is empty adds no summaries, and
                    // the loop moves to the next project.
                    if (projDb != null && projDb.Length != 0)
                    {
                        double lengthM;
                        int scaleFactor;
                        string projectName = projectNameList[idx];
                        string siteName = "";

                        // A row with a parent ID is reported as a site under its parent. If the
                        // parent's ID is found in lopezIDList, the parent's name becomes the
                        // project and this row's name becomes the site. If it is not found, both
                        // project and site take this row's own name.
                        if (!string.IsNullOrEmpty(ParentlopezIDList[idx]))
                        {
                            siteName = projectNameList[idx];
                            // IndexOf returns the first row with a matching ID, or -1 when there
                            // is none, which the range check turns away.
                            j = lopezIDList.IndexOf(ParentlopezIDList[idx]);
                            if (j >= 0 && j < projectNameList.Count)
                            {
                                projectName = projectNameList[j];
                                siteName = projectNameList[idx];
                            }
                        }

                        proj = new SummaryTbl();
                        if (proj != null)
                        {
                            // Same temp-file pattern as for master.sql: delete, write the bytes,
                            // open with SQLite, then close and delete after the catch.
                            tempPath = Path.GetTempPath();
                            tempPath = tempPath + s_projName;

                            // Write to a temporary location
                            //
                            try
                            {
                                File.Delete(tempPath);
                                using (Fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                                {
                                    if (Fs != null)
                                    {
                                        Fs.Write(projDb, 0, projDb.Length);
                                        Fs.Close();
                                    }
                                }

                                SQLiteTbl.DbStat rv = proj.Open(tempPath);

                                if (rv == SQLiteTbl.DbStat.NoError)
                                {
                                    // Read each of the summaries we've found
                                    {
                                        rowCount = proj.RowCount;
                                        proj.MoveFirst();
                                        for (int n = 0; n < rowCount; n++)
                                        {
                                            string recName = proj.name;
                                            string fname = proj.fileName;
                                            // The file path is kept relative to s_basePath, as
                                            // project folder plus file name; the base is prefixed
                                            // when the record is queued and when it is read.
                                            string filepath = projectDirList[idx] + "/" + fname;
                                            long filesize = proj.fileSize;
                                            long type = proj.type;
                                            long timet = proj.timestamp;
                                            long status = proj.status;
                                            long key = proj.key;

                                            scaleFactor = (int)proj.lengthScaleFactor;
                                            lengthM = proj.lengthScaledValue;
                                            // This raw value is mapped to NaN instead of being
                                            // scaled; ReadImportRecInfo later marks such a length
                                            // as NextHigher.
                                            if ((int)proj.lengthScaledValue == -2147483647)
                                            {
                                                lengthM = double.NaN;
                                            }
                                            else
                                            {
                                                // The scaled integer is divided by ten once per
                                                // scale step; for example 12345 with a scale factor
                                                // of 2 gives 123.45. A zero or negative factor
                                                // leaves the value unchanged.
                                                for (int k = 0; k < scaleFactor && scaleFactor > 0; k++)
                                                {
                                                    lengthM = lengthM / 10;
                                                }
                                            }

                                            // Type and status are narrowed to int here, and the
                                            // record key is kept so it can be passed to
                                            // AddUploadKey when the record is read.
                                            CicadaSum csum = new CicadaSum(projectName, siteName, recName, (int)type, (int)status, timet, lengthM, filepath, filesize, key);

                                            m_cSummaries.Add(csum);

                                            proj.MoveNext();
                                        }
                                    }
                                }
                            }
                            catch (System.Exception e)
                            {
                                Log.ExceptionMsg(e, "MantisCom GetRecordCount " + dirName + "/" + s_projName);
                            }
                            proj.Close();
                            File.Delete(tempPath);
                        }
                    }
                }
                // Returns the number of summaries from all projects combined. Projects that fail
                // to read add nothing; an error while reading a database is logged.
                return (m_cSummaries != null ? m_cSummaries.Count : 0);
            }

            // Reached when master.sql could not be read; m_cSummaries has already been reset to an
            // empty list.
            return 0;

        }

        public virtual RecordSourceType GetSourceType()
        {
            return RecordSourceType.Tester;
        }

        public virtual ImportStatus ReadImportRecInfo(ImportRecInfoCatalog importRecCatalog,
                                                      [MarshalAs(UnmanagedType.U1)] bool includeSelectInfo,
                                                      TaskManager taskMgr)
        {
            Log.StartContext("Reading record summaries for importing");
            try
            {
                // A null catalog is reported as an internal error and stops the import with Fatal.
                if (importRecCatalog == null)
                {
                    Err.DisplayInternalErrorLater("Null import rec catalog argument");
                    return ImportStatus.Fatal;
                }

                // The connected tester's display name labels the catalog and is used as the root
                // of every record's path.
                importRecCatalog.RecordSourceName = m_connectedTester.DisplayName;

                int count = (m_cSummaries != null ? m_cSummaries.Count : 0);

                // No summaries means GetRecordCount was not run or found nothing, and this is
                // treated as fatal rather than as an empty import.
                if (count == 0)
                {
                    Err.DisplayInternalErrorLater("Summary Count zero");
                    return ImportStatus.Fatal;
                }

                for (int i = 0; i < count; i++)
                {
                    ImportRecInfo recInfo = new ImportRecInfo();
                    recInfo.Platform = ResultPlatform.Mantis606A;
                    // The file size is stored as a long in the summary and narrowed to int here.
                    recInfo.RecordSize = (int)m_cSummaries[i].fileSize;
                    recInfo.CableID = m_cSummaries[i].id;
                    recInfo.Node606APath.Root = m_connectedTester.DisplayName;
                    recInfo.Node606APath.Project = m_cSummaries[i].project;

                    if (!string.IsNullOrEmpty(m_cSummaries[i].site))
                    {
                        recInfo.Node606APath.Site = m_cSummaries[i].site;
                    }

                    // The timestamp is a count of seconds added to LwDataDate.Default1970.
                    recInfo.TestDate = LwDataDate.Default1970.AddSeconds(m_cSummaries[i].timet);

                    MeasParam tempLength = new MeasParam();
                    tempLength.Value = m_cSummaries[i].lengthM;
                    tempLength.Precision = 1;
                    recInfo.CableLength = tempLength;
                    // A length that is NaN (the no-value case from GetRecordCount) or negative is
                    // qualified as NextHigher instead of being used as a plain value.
                    if (double.IsNaN(m_cSummaries[i].lengthM) || m_cSummaries[i].lengthM < 0)
                    {
                        recInfo.CableLength.Qualify = MeasParam.ValueQualify.NextHigher;
                    }

                    // The raw status number is mapped to the test status through
                    // EnumConverter.Status.
                    recInfo.TestStatus = EnumConverter.Status((int)m_cSummaries[i].status);

                    // The key stores the list position i, which QueueRecords and ReadTestRecord
                    // use to look up this summary again, so the list must not change between these
                    // calls.
                    recInfo.RecAccessKey = new RecordAccessKey(i);

                    importRecCatalog.AddImportRecInfo(recInfo);

                    if (taskMgr != null)
                    {
                        // Progress advances once per catalog entry when a task manager is
                        // supplied.
                        taskMgr.IncrementProgress();
                    }
                }
                return ImportStatus.Success;
            }
            finally
            {
                Log.EndContext();
            }
        }

        // Assumes ReadImportRecInfo was called and has set up the import context with the record key.
        //
        public virtual ImportStatus ReadTestRecord(ref TestRecord testRec, RecordAccessKey recordKey, int recordSize, TaskManager taskMgr)
        {
            Log.StartContext("Reading test record");
            try
            {
                RecordMetaData metaData;
                if (recordKey != null && recordSize > 0)
                {
                    // The index is only checked against the list's upper bound here.
                    int recordIndex = recordKey.RecordIndex;

                    if (m_cSummaries != null && recordIndex < m_cSummaries.Count)
                    {
                        // Nothing has been queued yet, so the caller is asked to retry after
                        // calling QueueRecords.
                        if (m_importGroup == null)
                        {
                            return ImportStatus.Retry;
                        }
                        // The path is built in the same form QueueRecords used when it added the
                        // file, so the exact string comparison below finds the queued entry.
                        string path = s_basePath + m_cSummaries[recordIndex].fileName;
                        FileCopyInfo fci = null;
                        foreach (FileCopyInfo fcitemp in m_importGroup.m_fileList)
                        {
                            if (fcitemp.m_path == path)
                            {
                                fci = fcitemp;
                                break;
                            }
                        }
                        // Only a file whose copy has finished is used; a missing or unfinished
                        // entry falls through to the Retry below.
                        if (fci != null && (fci.m_done == true))
                        {
                            Log.AddContextDetail(m_cSummaries[recordIndex].fileName, "File");
                            byte[] data = fci.m_data;
                            if (data != null && data.Length != 0)
                            {
                                // For SQL
                                TestRecordMantis testrec = new TestRecordMantis();
                                // testRec is set to the new Mantis record before its data is
                                // loaded, so the caller receives this object.
                                testRec = testrec;
                                //
                                // Add the database read information
                                //
                                testrec.SerializedResult = data;
                                // Project and site come from the summary, not from the serialized
                                // record, so the site hierarchy built in GetRecordCount is kept.
                                metaData = testRec.GetMetaData();
                                if (metaData != null)
                                {
                                    metaData.Project = m_cSummaries[recordIndex].project;
                                    metaData.Site = m_cSummaries[recordIndex].site;

                                    // Cloud IDs are names with a NAME: prefix; a project called P
                                    // gives NAME:P, and the result ID uses the raw cable ID read
                                    // from the record.
                                    metaData.CloudProjectID = "NAME:" + metaData.Project;

                                    metaData.CloudResultID = "NAME:" + metaData.RawCableID;

                                    metaData.ModifiedDateOnCloud = metaData.TestDate;
                                }
                                // The project name and the record key from project.sql are passed
                                // to AddUploadKey for each record that is read successfully.
                                AddUploadKey(m_cSummaries[recordIndex].project, m_cSummaries[recordIndex].key);

                                return ImportStatus.Success;
                            }

                            // A finished copy with no data is reported to the user, and the record
                            // is skipped rather than retried.
                            Err.DisplayLater(ErrorID.NetworkFileQueueReadError, ErrSeverity.Error, m_cSummaries[recordIndex].fileName, "Failed to read record.");
                            return ImportStatus.Skipped;
                        }

                        // The group is dropped so that the next call returns Retry at once and the
                        // caller queues the records again.
                        m_importGroup = null;
                        return ImportStatus.Retry;
                    }

                    // An index past the end of the summary list skips the record without an error
                    // message.
                    return ImportStatus.Skipped;
                }

                // A null key or a record size of zero or less is reported as an internal error and
                // skipped.
                Err.DisplayInternalErrorLater(ErrSeverity.Error, "Null record key argument");
                return ImportStatus.Skipped;
            }
            finally
            {
                Log.EndContext();
            }
        }

        /// <summary>
        /// Builds the import group from the files of up to QueueRecSize() records and reads it,
        /// so ReadTestRecord finds them. Keys outside the summaries are left out.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool QueueRecords(RecordAccessKey[] recordKeys)
        {
            FileCopyGroup group = new FileCopyGroup();
            // The loop stops at whichever is smaller, the number of keys or QueueRecSize; with 50
            // keys and a block size of 20, only the first 20 keys are queued.
            for (int i = 0; recordKeys != null && m_cSummaries != null && i < recordKeys.Length && i < QueueRecSize(); i++)
            {
                int recordIndex = recordKeys[i].RecordIndex;
                if (recordIndex >= 0 && recordIndex < m_cSummaries.Count)
                {
                    group.AddFile(s_basePath + m_cSummaries[recordIndex].fileName);
                }
            }
            if (group.m_fileList == null)
            {
                return false;
            }
            // The group is stored before it is read, so ReadTestRecord can look entries up in it
            // even if some files did not finish.
            m_importGroup = group;
            return ReadFileGroup(group);
        }

        public virtual int QueueMemSize()
        {
            return 0;
        }

        public virtual int QueueRecSize()
        {
            // The batch size comes from the base class's file read block size.
            return MantisCom.m_fileReadBlockSize;
        }

        public virtual void CloseImport()
        {
            // Ending an import closes the connection through the base class Close.
            Close();
        }
      
        ///
        ///ITesterUtility
        ///

        #region ITesterUtility
        public virtual string SendCommand(string cmd)
        {
            // Sends the command through SendCwizCmd; SendCommandQuick below uses SendCwizCmdQuick.
            return SendCwizCmd(cmd);
        }

        public virtual string SendCommand2(string cmd, int delayMiliSec)
        {
            return null;
        }

        public virtual string SendCommandQuick(string cmd)
        {
            return SendCwizCmdQuick(cmd);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool IsConnected()
        {
            // Checks the connection through CheckConnect, passing true.
            return CheckConnect(true);
        }

        public virtual byte[] RetrieveDisplayImage()
        {
            byte[] ret = null;
            Log.StartContext("Mantis Reading Display Image");
            try
            {
                // At most two attempts are made; a non-null result stops the loop. If CheckConnect
                // fails on both passes, null is returned.
                for (int trys = 0; trys < 2 && ret == null; trys++)
                {
                    if (CheckConnect(true))
                    {
                        // The tester dumps its screen to /tmp/sd.ppm, and the file is then copied
                        // back.
                        if (this.SendCommand("fbdump >/tmp/sd.ppm") != null)
                        {
                            ret = ReadMemory("/tmp/sd.ppm", null);
                            if (ret == null)
                            {
                                Log.ErrMsg("failed reading image file");
                            }
                            else if (ret.Length < 921600)
                            {
                                // A read shorter than 921600 bytes is discarded, so the loop makes
                                // its second attempt.
                                Log.ErrMsg("truncated image file");
                                ret = null;
                            }
                        }
                        else
                        {
                            // A failed command closes the connection and reopens the current
                            // tester before the next attempt.
                            Close();
                            OpenCurrentTester();
                            Log.ErrMsg("SendCommand(fbdump...) failed.  Retrying");
                        }
                    }
                }
            }
            finally
            {
                Log.EndContext();
            }
            return ret;
        }


        #region Export capability against JViewer

        public virtual int RotateImage()
        {
            return 0;
        }

        public virtual ImageFormat DisplayFormat()
        {
            // Reports BMP as the display image format.
            return ImageFormat.Bmp;
        }

        #endregion Export capability against JViewer

        #region Firmware updates

        // Read a firmware image and return a list of software updates
        //
        public virtual List<SwUpdatePackage> ReadSwUpdateList(byte[] firmwareData)
        {
            return null;
        }

        // Update the software
        //
        public virtual UpdateStat SendSwUpdateList(byte[] firmwareData, List<SwUpdatePackage> list, UpdateUIProgress progressUI)
        {
            // Returns Success without sending anything to the tester.
            return UpdateStat.Success;
        }
        #endregion Firmware updates

        #region Limits

        public virtual UpdateStat UpdateLimit(LimitType type, byte[] limitUpdate)
        {
            // Returns Success without sending anything to the tester.
            return UpdateStat.Success;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool RevertLimit(LimitType type)
        {
            return false;
        }

        public virtual byte[] RetrieveLimit(LimitType type)
        {
            return null;
        }

        #endregion Limits

        #region Settings

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateSettings(byte[] settings)
        {
            // Null or empty settings return false at once, without locking the screen.
            if (settings != null && settings.Length > 0)
            {
                // The screen is locked and the code waits half a second before the transfer; the
                // finally block unlocks it on every path out of the try.
                LockScreen(true);
                Thread.Sleep(500);
                Log.StartContext("Update Mantis setups");
                try
                {
                    MemoryStream theStream = new MemoryStream(settings);
                    // The settings bytes are copied to /tmp/setting_wr on the tester, and that
                    // file is then passed to the command.
                    if (WriteMemory(theStream, "/tmp/setting_wr", null))
                    {
                        string cmdLine = "smputsharedsettings -f /tmp/setting_wr";
                        // The reply must be exactly OK; any other text, including OK followed by
                        // more output, counts as failure.
                        string response = SendCwizCmdQuick(cmdLine);
                        if (!string.IsNullOrEmpty(response) && response == "OK")
                        {
                            // uiloadsettings is only sent after the shared settings were accepted,
                            // and its reply must also be exactly OK.
                            string cmd = "uiloadsettings -t0";
                            string response2 = SendCwizCmdQuick(cmd);
                            if (!string.IsNullOrEmpty(response2) && response2 == "OK")
                            {
                                return true;
                            }
                        }
                    }
                    return false;
                }
                finally
                {
                    LockScreen(false);
                    Log.EndContext();
                }
            }
            return false;
        }

        public virtual byte[] RetrieveSettings()
        {
            Log.StartContext("Retrieve Mantis setups");
            try
            {
                // The order matters: current settings are saved first, then pulled into
                // /tmp/setting_rd, and only then is that file copied back.
                string rsp = SendCwizCmdQuick("uisavecurrentsettings");
                if (!String.IsNullOrEmpty(rsp) && rsp == "OK")
                {
                    string cmdLine = "smpullsharedsettings -f /tmp/setting_rd";
                    string response = SendCwizCmdQuick(cmdLine);
                    if (!string.IsNullOrEmpty(response) && response == "OK")
                    {
                        byte[] data = ReadMemory("/tmp/setting_rd");
                        if (data != null && data.Length > 0)
                        {
                            return data;
                        }
                    }
                }

                // Any failed step (a reply other than OK, or an empty file) ends up here, logs the
                // failure and returns null.
                Log.ErrMsg("Failed to read shared settings");
                return null;
            }
            finally
            {
                Log.EndContext();
            }
        }
        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateSettingsZip(byte[] settings)
        {
            return false;
        }

        public virtual byte[] RetrieveSettingsZip()
        {
            return null;
        }

        #endregion Settings

        #region Cable IDs

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool UpdateCableIDList(CableIDList cblIdList)
        {
            Log.StartContext("Updating Cable ID List");
            try
            {
                bool rv = false;

                if (cblIdList != null)
                {
                    // The list name becomes a temp file name with slashes replaced; a list named
                    // a/b is written to /tmp/a_b.ids.
                    string path = "/tmp/" + cblIdList.listName.Replace("/", "_") + ".ids";

                    // Each cable ID is written as one UTF-8 line ending in a newline.
                    MemoryStream theStream = new MemoryStream();
                    int count = cblIdList.cableIDs.Length;
                    for (int i = 0; i < count; ++i)
                    {
                        string idData = cblIdList.cableIDs[i] + "\n";
                        byte[] idBytes = Encoding.UTF8.GetBytes(idData);
                        theStream.Write(idBytes, 0, idBytes.Length);
                    }
                    // Unlike UpdateSettings, the lock is outside the try's inner checks, but the
                    // finally block still unlocks the screen, even when cblIdList is null.
                    LockScreen(true);
                    Thread.Sleep(500);
                    // The stream is rewound after writing, so WriteMemory copies it from the first
                    // byte.
                    theStream.Seek(0, SeekOrigin.Begin);
                    if (this.WriteMemory(theStream, path, null))
                    {
                        // The temp path is put in double quotes and escaped before it goes on the
                        // command line.
                        string cmd = "smimportlabels -r -f \"" + EscapeForDoubleQuotes(path) + "\"";
                        string response = SendCwizCmdQuick(cmd);
                        if (!String.IsNullOrEmpty(response) && response == "OK")
                        {
                            rv = true;
                        }
                        else
                        {
                            rv = false;
                        }
                    }
                    // A reply of exactly OK returns true at once. Otherwise the code checks
                    // whether the list is already present on the tester.
                    if (rv)
                    {
                        return rv;
                    }
                }

                // This fallback treats a list that already exists as success. A null list is
                // never found there.
                string[] listNames = this.GetCableIDListFolders();
                // The fallback only succeeds when the tester's list names include this list's
                // exact name.
                if (cblIdList != null && listNames != null && (listNames.Length > 0) && (Array.IndexOf(listNames,
                                                                            cblIdList.listName) >= 0))
                {
                    return true;
                }
                else
                {
                    Log.ErrMsg("Failed to write cable ids");
                }

                return rv;
            }
            finally
            {
                LockScreen(false);
                Log.EndContext();
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DoesIDListExist(CableIDList cblIdList)
        {
            // A null list or an empty name is reported as not existing, without asking the tester.
            if (cblIdList != null && !string.IsNullOrEmpty(cblIdList.listName))
            {
                string[] listNames = this.GetCableIDListFolders();
                if (listNames != null && listNames.Length > 0)
                {
                    int count = listNames.Length;
                    for (int i = 0; i < count; ++i)
                    {
                        // Names are compared with ==, so the match is exact and case-sensitive.
                        if (listNames[i] == cblIdList.listName)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        public virtual string[] GetCableIDListFolders()
        {
            string buffreply;
            List<string> list = null;
            string[] names = null;

            // The smgetlf reply is expected to be OK followed by one name.ids line per list.
            buffreply = this.SendCommand("smgetlf");
            if (!string.IsNullOrEmpty(buffreply))
            {
                // Every OK line is removed from the reply, so only the .ids entries remain to be
                // split.
                buffreply = buffreply.Replace("OK\n", "");
                list = new List<string>();

                // Names are cut at each .ids line ending. For OK\nA.ids\nB.ids\n this yields A,
                // then B, then stops when no match is left. A match at position 0 also ends the
                // loop.
                int i = buffreply.IndexOf(".ids\n");
                string name;
                if (i > 0)
                {
                    do
                    {
                        name = buffreply.Substring(0, i);
                        if (!string.IsNullOrEmpty(name))
                        {
                            list.Add(name);
                        }

                        // Five characters are skipped, which is the length of .ids plus its
                        // newline.
                        buffreply = buffreply.Substring(i + 5);

                        i = buffreply.IndexOf(".ids\n");
                    }
                    while (i > 0);
                }

                // When no names were found, null is returned rather than an empty array.
                if (list.Count > 0)
                {
                    names = new string[list.Count];
                    for (i = 0; i < list.Count; i++)
                    {
                        names[i] = list[i];
                    }
                }
            }
            // Null means either no reply from the tester or a reply with no list names.
            return names;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DeleteCableIdList(string idList)
        {
            // The .ids suffix is appended and the name is escaped inside quotes; a list named A
            // gives smrmlabels -f "A.ids".
            string cmd = "smrmlabels -f \"" + EscapeForDoubleQuotes(idList) + ".ids\"";
            string reply = this.SendCommand(cmd);
            // Any reply containing OK counts as deleted.
            if (!string.IsNullOrEmpty(reply) && reply.Contains("OK"))
            {
                return true;
            }

            // On another reply, the delete counts as failed only if the list is still on the
            // tester. A list that is absent, or a folder listing that returns null, gives true.
            string[] listNames = this.GetCableIDListFolders();
            if (listNames != null && (listNames.Length > 0) &&
                (Array.IndexOf(listNames, idList) >= 0))
            {
                return false;
            }
            return true;
        }

        #endregion Cable IDs
        #region Custom Logo

        public virtual UpdateStat UpdateCustomLogo(byte[] customLogo, [MarshalAs(UnmanagedType.U1)] bool png, string version)
        {
            // Returns Success without sending the logo to the tester.
            return UpdateStat.Success;
        }

        public virtual void RestoreDefaultLogo()
        {
        }

        #endregion Custom Logo
        #region Autopoll List

        #endregion Autopoll List

        // Retrieve the log files compressed in a zip file.  The lockScreen argument parameter is used to
        // request that the tester be locked and unlocked during the retrieval. A true value for the argument
        // indicates to lock and unlock.  A false value indicates that the screen is already locked and unlocked
        // by the caller.
        //
        public virtual byte[] RetrieveLogDataZip([MarshalAs(UnmanagedType.U1)] bool lockScreen)
        {
            byte[] zippedData = null;

            // With lockScreen false, the caller owns the lock and this method neither locks nor
            // unlocks the screen.
            if (lockScreen)
            {
                LockScreen(true);
            }

            // dmesg and sysinfo output are first written to /tmp so they can be fetched along with
            // the log files.
            SendCommand("dmesg > /tmp/dmesg.txt");
            SendCommandQuick("sysinfo > /tmp/sysinfo.txt");

            FileCopyGroup fileGroup = new FileCopyGroup();

            fileGroup.AddFile("/var/log/cicada.err");
            fileGroup.AddFile("/var/log/cicada.err.1.gz");
            fileGroup.AddFile("/var/log/cicada.err.2.gz");
            fileGroup.AddFile("/var/log/cicada.err.3.gz");
            fileGroup.AddFile("/var/log/cicada.log");
            fileGroup.AddFile("/var/log/cicada.log.1.gz");
            fileGroup.AddFile("/tmp/dmesg.txt");
            fileGroup.AddFile("/var/log/messages");
            fileGroup.AddFile("/var/log/messages.1.gz");
            fileGroup.AddFile("/var/log/cicada-security.log");
            fileGroup.AddFile("/var/log/cicada-security.log.1.gz");
            fileGroup.AddFile("/tmp/sysinfo.txt");

            // The return value of ReadFileGroup is not used; completion is checked through
            // GroupFinished below.
            ReadFileGroup(fileGroup);

            if (lockScreen)
            {
                // The screen is unlocked right after the transfer and before zipping. An
                // unfinished group returns null, but the screen has already been unlocked.
                LockScreen(false);
            }

            if (fileGroup.GroupFinished())
            {
                MemoryStream theStream = new MemoryStream();
                ZipOutputStream zipStream = new ZipOutputStream(theStream);
                // Zip64 extensions are turned off.
                zipStream.UseZip64 = UseZip64.Off;

                foreach (FileCopyInfo item in fileGroup.m_fileList)
                {
                    if (item != null)
                    {
                        byte[] data = item.m_data;
                        // Files that were missing or empty on the tester are left out of the
                        // archive.
                        if (data != null && data.Length > 0)
                        {
                            // Folder prefixes are removed so entries sit at the archive root;
                            // /var/log/cicada.err.1.gz becomes cicada.err.1.gz.
                            string entryName = item.m_path;
                            entryName = entryName.Replace("/var/log/", "");
                            entryName = entryName.Replace("/tmp/", "");
                            ZipEntry entry = new ZipEntry(entryName);
                            zipStream.PutNextEntry(entry);
                            zipStream.Write(data, 0, data.Length);
                        }
                    }
                }

                // Finish writes the archive's closing records into the memory stream before its
                // bytes are copied out.
                zipStream.Finish();
                // The stream is rewound so the whole archive is read from the start into the
                // result array.
                theStream.Seek(0, SeekOrigin.Begin);
                if (theStream.Length > 0)
                {
                    zippedData = new byte[theStream.Length];
                    theStream.Read(zippedData, 0, (int)theStream.Length);
                }

                zipStream.Close();
            }
            // Null when the file group did not finish or the archive came out empty.
            return zippedData;
        }

        public virtual string RetrieveLogDataText()
        {
            return null;
        }

        public virtual Tester RetrieveTesterInfo()
        {
            return null;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DeleteAllRecords()
        {
            return false;
        }

        public virtual int RecsCantDelete()
        {
            return 0;
        }

        public virtual int RecsCanDelete()
        {
            // Fixed values are reported here rather than counts read from the tester.
            return 1;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool PLIsSalsaNose()
        {
            return false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool PLMainOnly()
        {
            return true;
        }
        public virtual void PLSetDate(int month, int day, int year)
        {
        }

        public virtual PLCalStatus PLRunStep(PLCalStep step)
        {
            // Every calibration step reports NoNosePiece.
            return PLCalStatus.NoNosePiece;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool SendPingList(byte[] list)
        {
            return false;
        }

        public virtual byte[] RetrievePingList()
        {
            return null;
        }

        public virtual DateTime TesterCalDate()
        {
            // No calibration date is read; DateTime.MinValue is returned.
            return DateTime.MinValue;
        }

        public virtual dirEntry[] Dir(string testerPath)
        {
            // The directory listing is delegated to the base class DirList.
            return DirList(testerPath);

        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool WriteFileToTester(string pcPath, string testerPath)
        {
            // Returns false only when both paths are empty; if just one is empty, the call still
            // goes to WriteFile.
            if (string.IsNullOrEmpty(pcPath) && string.IsNullOrEmpty(testerPath))
            {
                return false;
            }
            return WriteFile(pcPath,testerPath);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool ReadFileFromTester(string testerPath, string pcPath)
        {
            // Same rule as WriteFileToTester: only two empty paths are turned away here.
            if (string.IsNullOrEmpty(pcPath) && string.IsNullOrEmpty(testerPath))
            {
                return false;
            }
            return ReadFile(testerPath, pcPath);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool DeleteFile(string testerPath)
        {
            bool b = false;
            // An empty tester path returns false without calling the base class.
            if(!string.IsNullOrEmpty(testerPath))
            {
                b = DelFile(testerPath);
            }
            return b;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Mkdir(string testerPath)
        {
            bool b = false;
            // An empty path returns false without asking the tester to create a folder.
            if(!string.IsNullOrEmpty(testerPath))
            {
                b = MkDir(testerPath);
            }
            return b;
        }


        public virtual void SetPinCode(string pin)
        {
            // The PIN is stored in a static field of CicadaCom, so it is shared by every CicadaCom
            // instance, not only this one.
            CicadaCom.m_pinCode = pin;
        }


        public virtual List<string> GetProjectNames()
        {
            string tempPath, projectName;
            // Reads master.sql the same way GetRecordCount does, but only collects non-empty
            // project names and builds no summaries.
            byte[] masterDBFile = this.ReadMemory(s_basePath + s_masterName, null);
            FileStream Fs = null;
            int i, rowCount;
            List <string> projNameList=new List<string>();

            if (masterDBFile != null && masterDBFile.Length != 0)
            {
                MasterTbl master = new MasterTbl();
                tempPath = Path.GetTempPath();
                tempPath = tempPath + s_masterName;

                // Write to a temporary location
                //
                try
                {
                    File.Delete(tempPath);
                    using (Fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write))
                    {
                        if (Fs != null)
                        {
                            Fs.Write(masterDBFile, 0, masterDBFile.Length);
                            Fs.Close();
                        }
                    }

                    SQLiteTbl.DbStat rv = master.Open(tempPath);

                    if (rv == SQLiteTbl.DbStat.NoError)
                    {
                        rowCount = master.RowCount;
                        master.MoveFirst();
                        for (i = 0; i < rowCount; i++)
                        {
                            projectName = master.name;
                            if (!string.IsNullOrEmpty(projectName))
                            {
                                projNameList.Add(projectName);
                            }
                            master.MoveNext();
                        }
                    }
                }
                catch (System.Exception e)
                {
                    Log.ExceptionMsg(e, "MantisCom GetProjectNames");
                }

                // The database is closed and the temp copy deleted even after a caught exception,
                // so an empty or partial list may be returned.
                master.Close();
                File.Delete(tempPath);
                return projNameList;
            }
            // When master.sql cannot be read, the result is an empty list, not null.
            return projNameList;
        }

        #endregion ITesterUtility

        //
        //  ITesterRegInfo
        //

        #region ITesterRegInfo
        public virtual ResultPlatform GetPlatform()
        {
            // Always reports Mantis606A, the only platform Connect accepts.
            return ResultPlatform.Mantis606A;
        }
        #endregion ITesterRegInfo
        //
        //  IImporter (continued)
        //

        #region IImporter (continued)

        private DateTime ParseSysInfoDate (string strDate)
        {
            // The string must be longer than eight characters. The first four digits are parsed as
            // the year, the next two as the month and the next two as the day; any later
            // characters are ignored.
            if(!string.IsNullOrEmpty(strDate) && strDate.Length > 8)
            {
                // int.Parse throws on non-digit text, and the DateTime constructor throws on an
                // out-of-range month or day; neither exception is caught here.
                int year = int.Parse(strDate.Substring(0,4));
                int month = int.Parse(strDate.Substring(4,2));
                int day = int.Parse(strDate.Substring(6,2));
                return new DateTime(year, month, day);
            }
            // A null or too-short string gives DateTime.MinValue.
            return DateTime.MinValue;
        }
        #endregion IImporter (continued)

        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // With disposing true, base.Dispose(true) runs from a finally block; otherwise
            // base.Dispose(false) is called directly.
            if (disposing)
            {
                try
                {
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
    }
}
