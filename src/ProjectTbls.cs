/*
 * Describes two SQLite tables on top of SQLiteTblKona: SummaryTbl maps nine columns of "Results"
 * and MasterTbl maps four columns of "Projects". Each constructor sets the column count and the
 * table name. SetTbl fills m_items with one typed SQLiteParameter per column, and each property
 * reads or writes the Value of the parameter at a fixed index. The index a property uses must
 * therefore match that column's position in SetTbl, and the count set in the constructor must
 * match the number of parameters SetTbl fills.
 */
using System;
using System.Data.SQLite;
using TesterInterfaceBase;

namespace TesterCicada
{
    public class SummaryTbl : SQLiteTblKona
    {
        public long key
        {
            get
            {
                // The getter unboxes Value as long, so it throws if Value holds null, DBNull or a
                // boxed type other than long. The Int64 columns below behave the same way.
                return (long)m_items[0].Value;
            }
            set
            {
                m_items[0].Value = value;
            }
        }

        public long timestamp
        {
            get
            {
                return (long)m_items[1].Value;
            }
            set
            {
                m_items[1].Value = value;
            }
        }

        public long type
        {
            get
            {
                return (long)m_items[2].Value;
            }
            set
            {
                m_items[2].Value = value;
            }
        }

        public string name
        {
            get
            {
                // A null Value reads as null, but DBNull or any non-string Value makes the cast
                // throw.
                return (string)m_items[3].Value;
            }
            set
            {
                m_items[3].Value = value;
            }
        }

        public long status
        {
            get
            {
                return (long)m_items[4].Value;
            }
            set
            {
                m_items[4].Value = value;
            }
        }

        public long fileSize
        {
            get
            {
                return (long)m_items[5].Value;
            }
            set
            {
                m_items[5].Value = value;
            }
        }

        public string fileName
        {
            get
            {
                return (string)m_items[6].Value;
            }
            set
            {
                m_items[6].Value = value;
            }
        }

        public long lengthScaledValue
        {
            get
            {
                return (long)m_items[7].Value;
            }
            set
            {
                m_items[7].Value = value;
            }
        }

        public long lengthScaleFactor
        {
            get
            {
                return (long)m_items[8].Value;
            }
            set
            {
                m_items[8].Value = value;
            }
        }

        public SummaryTbl()
        {
            // Nine, matching the parameters at indexes 0 to 8 in SetTbl.
            this.m_itemCount = 9;
            this.m_tableName = "Results";
        }

        protected override void SetTbl()
        {
            // The order here fixes the index each property uses: key is 0, and so on through
            // lengthScaleFactor at 8.
            this.m_items[0] = new SQLiteParameter(System.Data.DbType.Int64, "key");
            this.m_items[1] = new SQLiteParameter(System.Data.DbType.Int64, "timestamp");
            this.m_items[2] = new SQLiteParameter(System.Data.DbType.Int64, "type");
            // Text columns use AnsiString, and the numeric columns use Int64, which matches the
            // long casts in the getters.
            this.m_items[3] = new SQLiteParameter(System.Data.DbType.AnsiString, "name");
            this.m_items[4] = new SQLiteParameter(System.Data.DbType.Int64, "status");
            this.m_items[5] = new SQLiteParameter(System.Data.DbType.Int64, "fileSize");
            this.m_items[6] = new SQLiteParameter(System.Data.DbType.AnsiString, "fileName");
            this.m_items[7] = new SQLiteParameter(System.Data.DbType.Int64, "lengthScaledValue");
            this.m_items[8] = new SQLiteParameter(System.Data.DbType.Int64, "lengthScaleFactor");
        }
    }

    public class MasterTbl : SQLiteTblKona
    {
        public string name
        {
            get
            {
                return (string)m_items[0].Value;
            }
            set
            {
                m_items[0].Value = value;
            }
        }

        public string dirName
        {
            get
            {
                return (string)m_items[1].Value;
            }
            set
            {
                m_items[1].Value = value;
            }
        }

        public string lopezId
        {
            get
            {
                return (string)m_items[2].Value;
            }
            set
            {
                m_items[2].Value = value;
            }
        }

        public string parentLopezId
        {
            get
            {
                return (string)m_items[3].Value;
            }
            set
            {
                m_items[3].Value = value;
            }
        }

        public MasterTbl()
        {
            // Four, matching the parameters at indexes 0 to 3 in SetTbl.
            this.m_itemCount = 4;
            this.m_tableName = "Projects";
        }

        protected override void SetTbl()
        {
            // Every Projects column is text. The index order here is the one the four properties
            // above use.
            this.m_items[0] = new SQLiteParameter(System.Data.DbType.AnsiString, "name");
            this.m_items[1] = new SQLiteParameter(System.Data.DbType.AnsiString, "dirName");
            this.m_items[2] = new SQLiteParameter(System.Data.DbType.AnsiString, "lopezId");
            this.m_items[3] = new SQLiteParameter(System.Data.DbType.AnsiString, "parentLopezId");
        }
    }
}
