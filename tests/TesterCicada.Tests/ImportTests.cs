/*
 * Builds the SQLite catalog that the importer reads, at the instrument's own paths, then drives
 * the importer through MantisCom and checks what it reports. The catalog is a master table of
 * projects, a Results table in each project directory, and one record file per result. Tests call
 * GetRecordCount, ReadImportRecInfo, QueueRecords and ReadTestRecord in that order, and a record
 * read before its key is queued gives Retry. The constructor wipes the shared projects folder, and
 * parallel runs are off for the assembly, so no test sees files another one left.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using TesterInterfaceBase;
using Xunit;

namespace TesterCicada.Tests
{
    /// <summary>
    /// Jobs 4, 5 and 14: the instrument's databases are built here, at the instrument's paths.
    /// </summary>
    public class ImportTests : IDisposable
    {
        private const string Projects = "/microsd_userdata/projects/";
        private readonly MantisCom m_com = Instrument.Connect();

        public ImportTests()
        {
            // Clearing master.sql and every project directory lets Sql's CREATE TABLE run again,
            // since it throws on a table that already exists, and it also gives the no-catalog
            // case. Each test gets a new instance, so this runs before every test.
            foreach (string dir in Directory.GetDirectories(Projects))
            {
                Directory.Delete(dir, true);
            }
            File.Delete(Projects + "master.sql");
        }

        public void Dispose()
        {
            m_com.Dispose();
        }

        private static void Sql(string path, string create, string insert, IEnumerable<object[]> rows)
        {
            using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + path))
            {
                conn.Open();
                new SQLiteCommand(create, conn).ExecuteNonQuery();
                foreach (object[] row in rows)
                {
                    SQLiteCommand cmd = new SQLiteCommand(insert, conn);
                    for (int i = 0; i < row.Length; i++)
                    {
                        cmd.Parameters.AddWithValue("@p" + i, row[i]);
                    }
                    cmd.ExecuteNonQuery();
                }
            }
        }

        private static void Master(params object[][] projects)
        {
            Sql(Projects + "master.sql", "CREATE TABLE Projects (name TEXT, dirName TEXT, lopezId TEXT, parentLopezId TEXT)",
                "INSERT INTO Projects VALUES (@p0, @p1, @p2, @p3)", projects);
        }

        /// <summary>
        /// Each result is key, seconds since 1970, name, status, length value and factor; its
        /// record file is written beside project.sql unless its name starts with "missing".
        /// </summary>
        private static void Project(string dirName, params object[][] results)
        {
            Directory.CreateDirectory(Projects + dirName);
            List<object[]> rows = new List<object[]>();
            foreach (object[] r in results)
            {
                // For the name "A-01" the file is A-01.rec holding "record A-01", so fileSize is
                // 11. That size is stored even when the file itself is not written.
                string fileName = r[2] + ".rec";
                byte[] data = System.Text.Encoding.UTF8.GetBytes("record " + r[2]);
                if (!((string)r[2]).StartsWith("missing"))
                {
                    File.WriteAllBytes(Projects + dirName + "/" + fileName, data);
                }
                // The inputs are reordered into the table's column order, with type fixed at 1.
                rows.Add(new object[] { r[0], r[1], 1, r[2], r[3], data.Length, fileName, r[4], r[5] });
            }
            Sql(Projects + dirName + "/project.sql",
                "CREATE TABLE Results (key INTEGER, timestamp INTEGER, type INTEGER, name TEXT, status INTEGER, fileSize INTEGER, fileName TEXT, lengthScaledValue INTEGER, lengthScaleFactor INTEGER)",
                "INSERT INTO Results VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)", rows);
        }

        [Fact]
        public void EveryRecordIsImportedWithItsCatalogEntry()
        {
            // The third row has an empty name and no directory is made for p3, so only the three
            // results in p1 and p2 count.
            Master(new object[] { "Campus", "p1", "L1", "" }, new object[] { "Building B", "p2", "L2", "L1" }, new object[] { "", "p3", "L3", "" });
            Project("p1", new object[] { 11L, 86400L, "A-01", 1L, 12345L, 2L }, new object[] { 12L, 0L, "A-02", 2L, -2147483647L, 0L });
            Project("p2", new object[] { 21L, 3600L, "B-01", 1L, 880L, 1L });

            IImporter importer = m_com.GetImporter();
            Assert.Equal(3, importer.GetRecordCount());
            ImportRecInfoCatalog catalog = new ImportRecInfoCatalog();
            TaskManager progress = new TaskManager();
            Assert.Equal(ImportStatus.Success, importer.ReadImportRecInfo(catalog, false, progress));
            Assert.Equal(3, progress.Progress);

            ImportRecInfo a1 = catalog.Records[0], a2 = catalog.Records[1], b1 = catalog.Records[2];
            Assert.Equal(new[] { "A-01", "A-02", "B-01" }, catalog.Records.Select(r => r.CableID));
            Assert.Equal(Instrument.First, catalog.RecordSourceName);
            // Campus has no parent id, so its records have no site. Building B's parent id L1 is
            // Campus's id, so its record reads as project Campus and site Building B.
            Assert.Equal("Campus", a1.Node606APath.Project);
            Assert.Null(a1.Node606APath.Site);
            Assert.Equal("Campus", b1.Node606APath.Project);
            Assert.Equal("Building B", b1.Node606APath.Site);
            // 86400 seconds is exactly one day, so the date is one day after the Unix epoch.
            Assert.Equal(new DateTime(1970, 1, 2), a1.TestDate);
            // The length is the scaled value over ten to the factor: 12345 with factor 2 gives
            // 123.45, and 880 with factor 1 gives 88.0. The value -2147483647 with factor 0 is
            // expected to come back qualified as NextHigher instead of None.
            Assert.Equal(123.45, a1.CableLength.Value, 6);
            Assert.Equal(MeasParam.ValueQualify.None, a1.CableLength.Qualify);
            Assert.Equal(MeasParam.ValueQualify.NextHigher, a2.CableLength.Qualify);
            Assert.Equal(88.0, b1.CableLength.Value, 6);
            // Status 1 reads as Pass and status 2 as Fail.
            Assert.Equal(TestStatus.Pass, a1.TestStatus);
            Assert.Equal(TestStatus.Fail, a2.TestStatus);
            Assert.Equal("record A-01".Length, a1.RecordSize);

            TestRecord record = null;
            // No key is queued yet, so even a catalogued record gives Retry.
            Assert.Equal(ImportStatus.Retry, importer.ReadTestRecord(ref record, b1.RecAccessKey, b1.RecordSize, null));
            Assert.True(importer.QueueRecords(catalog.Records.Select(r => r.RecAccessKey).ToArray()));
            foreach (ImportRecInfo info in catalog.Records)
            {
                Assert.Equal(ImportStatus.Success, importer.ReadTestRecord(ref record, info.RecAccessKey, info.RecordSize, null));
                // The serialized result is the record file's bytes unchanged, and the cloud
                // project id is the project name after "NAME:".
                Assert.Equal("record " + info.CableID, System.Text.Encoding.UTF8.GetString(((TestRecordMantis)record).SerializedResult));
                Assert.Equal(info.Node606APath.Project, record.GetMetaData().Project);
                Assert.Equal("NAME:" + info.Node606APath.Project, record.GetMetaData().CloudProjectID);
            }
            // record still holds the last one read, B-01, which is the only record with a site.
            Assert.Equal("Building B", record.GetMetaData().Site);
        }

        [Fact]
        public void RecordsBeyondOneQueueAreReadAfterARetry()
        {
            Master(new object[] { "Big", "big", "L9", "" });
            object[][] results = Enumerable.Range(0, 14).Select(i => new object[] { (long)i, 0L, "R" + i, 1L, 0L, 0L }).ToArray();
            Project("big", results);

            IImporter importer = m_com.GetImporter();
            Assert.Equal(14, importer.GetRecordCount());
            ImportRecInfoCatalog catalog = new ImportRecInfoCatalog();
            importer.ReadImportRecInfo(catalog, false, null);
            importer.QueueRecords(catalog.Records.Select(r => r.RecAccessKey).ToArray());
            TestRecord record = null;
            // With all fourteen queued, index 11 reads but index 12 gives Retry, so one queue
            // holds the first twelve keys. Queueing again from index 12 makes index 13 readable.
            // The size passed is 1, not the real one.
            Assert.Equal(ImportStatus.Success, importer.ReadTestRecord(ref record, catalog.Records[11].RecAccessKey, 1, null));
            Assert.Equal(ImportStatus.Retry, importer.ReadTestRecord(ref record, catalog.Records[12].RecAccessKey, 1, null));
            Assert.True(importer.QueueRecords(catalog.Records.Skip(12).Select(r => r.RecAccessKey).ToArray()));
            Assert.Equal(ImportStatus.Success, importer.ReadTestRecord(ref record, catalog.Records[13].RecAccessKey, 1, null));
        }

        [Fact]
        public void MissingRecordFileIsSkippedAndTheOthersRead()
        {
            Master(new object[] { "Campus", "p1", "L1", "" });
            // Only "here" gets a record file, so reading "missing" gives Skipped and the next read
            // still succeeds.
            Project("p1", new object[] { 1L, 0L, "missing", 1L, 0L, 0L }, new object[] { 2L, 0L, "here", 1L, 0L, 0L });

            IImporter importer = m_com.GetImporter();
            importer.GetRecordCount();
            ImportRecInfoCatalog catalog = new ImportRecInfoCatalog();
            importer.ReadImportRecInfo(catalog, false, null);
            Assert.True(importer.QueueRecords(catalog.Records.Select(r => r.RecAccessKey).ToArray()));
            TestRecord record = null;
            Assert.Equal(ImportStatus.Skipped, importer.ReadTestRecord(ref record, catalog.Records[0].RecAccessKey, 1, null));
            Assert.Equal(ImportStatus.Success, importer.ReadTestRecord(ref record, catalog.Records[1].RecAccessKey, 1, null));
        }

        [Fact]
        public void NoMasterOrAnEmptyCatalogImportsNothing()
        {
            IImporter importer = m_com.GetImporter();
            Assert.Equal(0, importer.GetRecordCount());
            Assert.Equal(ImportStatus.Fatal, importer.ReadImportRecInfo(new ImportRecInfoCatalog(), false, null));
            Assert.Empty(m_com.GetProjectNames());

            Master(new object[] { "Empty", "e", "L1", "" });
            // With no results, project.sql holds an empty Results table, which gives the same zero
            // count and Fatal status as having no master.
            Project("e");
            Assert.Equal(0, importer.GetRecordCount());
            Assert.Equal(ImportStatus.Fatal, importer.ReadImportRecInfo(new ImportRecInfoCatalog(), false, null));
        }

        [Fact]
        public void ProjectNamesAreEveryNamedRowOfMaster()
        {
            Master(new object[] { "Campus", "p1", "L1", "" }, new object[] { "", "p0", "L0", "" }, new object[] { "Building B", "p2", "L2", "L1" });
            // The row with an empty name is left out, and the rest keep master's row order.
            Assert.Equal(new[] { "Campus", "Building B" }, m_com.GetProjectNames());
        }

        [Fact]
        public void CopperLimitObjectsAreReadRowByRow()
        {
            // A new file name each run means CREATE TABLE never meets an old table. The file is
            // deleted in the finally block.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
            Sql(path, "CREATE TABLE CopperObjects (key INTEGER, type INTEGER, name TEXT, maxFreq INTEGER, object BLOB, origSize INTEGER)",
                "INSERT INTO CopperObjects VALUES (@p0, @p1, @p2, @p3, @p4, @p5)",
                new[] { new object[] { 1L, 5L, "Cat6A Channel", 500L, new byte[] { 1, 2, 3 }, 3L }, new object[] { 2L, 6L, "Cat8", 2000L, new byte[40], 64L } });
            CopperLimitsTbl tbl = new CopperLimitsTbl();
            try
            {
                Assert.Equal(SQLiteSpace.SQLiteTbl.DbStat.NoError, tbl.Open(path));
                Assert.Equal(2, tbl.RowCount);
                tbl.MoveFirst();
                Assert.Equal(new object[] { 1L, 5L, "Cat6A Channel", 500L, 3L }, new object[] { tbl.key, tbl.type, tbl.name, tbl.maxFreq, tbl.origSize });
                Assert.Equal(new byte[] { 1, 2, 3 }, tbl.@object);
                tbl.MoveNext();
                Assert.Equal(new object[] { 2L, 6L, "Cat8", 2000L, 64L }, new object[] { tbl.key, tbl.type, tbl.name, tbl.maxFreq, tbl.origSize });
                tbl.Close();
                // A path with no database behind it gives a status other than NoError.
                Assert.NotEqual(SQLiteSpace.SQLiteTbl.DbStat.NoError, new CopperLimitsTbl().Open(path + ".missing"));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
