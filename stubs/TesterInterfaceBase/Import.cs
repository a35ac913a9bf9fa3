// Stand-in for the host program's interface assembly: the import catalog and test record types,
// with only the members that the plug-in uses.
using System;
using System.Collections.Generic;

namespace TesterInterfaceBase
{
    public enum ImportStatus { Success, Retry, Skipped, Fatal }

    public enum RecordSourceType { Tester, File }

    public enum TestStatus { Unknown, Pass, Fail, Warning }

    public static class EnumConverter
    {
        /// <summary>
        /// The instrument's status code: 1 pass, 2 fail, 3 warning; anything else is unknown.
        /// </summary>
        public static TestStatus Status(int status)
        {
            return Enum.IsDefined(typeof(TestStatus), status) ? (TestStatus)status : TestStatus.Unknown;
        }
    }

    public static class LwDataDate
    {
        public static readonly DateTime Default1970 = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    public class MeasParam
    {
        public enum ValueQualify { None, NextHigher }

        public double Value;
        public int Precision;
        public ValueQualify Qualify;
    }

    public class RecordAccessKey
    {
        public RecordAccessKey(int index)
        {
            RecordIndex = index;
        }

        public int RecordIndex { get; private set; }
    }

    public class NodePath
    {
        public string Root;
        public string Project;
        public string Site;
    }

    public class ImportRecInfo
    {
        public ResultPlatform Platform;
        public int RecordSize;
        public string CableID;
        public NodePath Node606APath = new NodePath();
        public DateTime TestDate;
        public MeasParam CableLength;
        public TestStatus TestStatus;
        public RecordAccessKey RecAccessKey;
    }

    public class ImportRecInfoCatalog
    {
        public string RecordSourceName;
        public readonly List<ImportRecInfo> Records = new List<ImportRecInfo>();

        public void AddImportRecInfo(ImportRecInfo info)
        {
            Records.Add(info);
        }
    }

    public class TaskManager
    {
        public int Progress;

        public void IncrementProgress()
        {
            Progress++;
        }
    }

    public class RecordMetaData
    {
        public string Project;
        public string Site;
        public string RawCableID;
        public string CloudProjectID;
        public string CloudResultID;
        public DateTime TestDate;
        public DateTime ModifiedDateOnCloud;
    }

    public class TestRecord
    {
        private readonly RecordMetaData m_metaData = new RecordMetaData();

        public RecordMetaData GetMetaData()
        {
            return m_metaData;
        }
    }

    public class TestRecordMantis : TestRecord
    {
        public byte[] SerializedResult;
    }
}
