/*
 * Describes the six columns of the CopperObjects SQLite table as typed SQLiteParameter slots and
 * exposes each slot as a property. The constructor sets the slot count and table name, and SetTbl
 * fills the six slots. Each property reads or writes the Value at one fixed index, so the property
 * indexes and the SetTbl order must stay matched.
 */
using System;
using TesterInterfaceBase;
using System.Data;
using System.Data.SQLite;

namespace TesterCicada
{
    // uniquely identifies the limits table
    // class specifically contains SQLite tables for the Cicada
    public class CopperLimitsTbl : SQLiteTblKona
    {
        public long key
        {
            // The getter unboxes Value to long, so reading before a value is stored, or after a
            // value of another type was stored, throws.
            get { return (long)m_items[0].Value; }
            set { m_items[0].Value = value; }
        }

        public long type
        {
            get { return (long)m_items[1].Value; }
            set { m_items[1].Value = value; }
        }

        public string name
        {
            get { return (string)m_items[2].Value; }
            set { m_items[2].Value = value; }
        }

        public long maxFreq
        {
            get { return (long)m_items[3].Value; }
            set { m_items[3].Value = value; }
        }

        public byte[] @object
        {
            // The @ escapes the keyword so it can be used as a property name. Its slot is declared
            // Binary in SetTbl.
            get { return (byte[])m_items[4].Value; }
            set { m_items[4].Value = value; }
        }

        public long origSize
        {
            get { return (long)m_items[5].Value; }
            set { m_items[5].Value = value; }
        }


        // constructor
        public CopperLimitsTbl() : base()
        {
            // Must equal the number of slots SetTbl fills, indexes 0 to 5.
            m_itemCount = 6;
            m_tableName = "CopperObjects";
        }

        // sets the table
        protected override void SetTbl()
        {

            m_items[0] = new SQLiteParameter(DbType.Int64, "key");

            m_items[1] = new SQLiteParameter(DbType.Int64, "type");

            m_items[2] = new SQLiteParameter(DbType.AnsiString, "name");

            m_items[3] = new SQLiteParameter(DbType.Int64, "maxFreq");

            m_items[4] = new SQLiteParameter(DbType.Binary, "object");

            m_items[5] = new SQLiteParameter(DbType.Int64, "origSize");
        }

    }
}
