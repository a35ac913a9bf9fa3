// Stand-in for the host program's SQLite table classes (SQLiteSpace.SQLiteTbl and
// TesterInterfaceBase.SQLiteTblKona): a derived class names its table and its columns as
// parameters; Open reads every row with System.Data.SQLite and MoveFirst/MoveNext put the
// current row into the parameters' values.
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace SQLiteSpace
{
    public abstract class SQLiteTbl
    {
        public enum DbStat { NoError, OpenError, ReadError }

        protected SQLiteParameter[] m_items;
        protected int m_itemCount;
        protected string m_tableName;
        private List<object[]> m_rows;
        private int m_current;

        protected abstract void SetTbl();

        public int RowCount
        {
            get { return m_rows != null ? m_rows.Count : 0; }
        }

        public DbStat Open(string path)
        {
            m_items = new SQLiteParameter[m_itemCount];
            SetTbl();
            m_rows = new List<object[]>();
            try
            {
                using (SQLiteConnection conn = new SQLiteConnection("Data Source=" + path + ";Read Only=True"))
                {
                    conn.Open();
                    string[] columns = new string[m_itemCount];
                    for (int i = 0; i < m_itemCount; i++)
                    {
                        columns[i] = "\"" + m_items[i].SourceColumn + "\"";
                    }
                    using (SQLiteCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = "SELECT " + string.Join(", ", columns) + " FROM \"" + m_tableName + "\"";
                        using (SQLiteDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                object[] row = new object[m_itemCount];
                                for (int i = 0; i < m_itemCount; i++)
                                {
                                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                }
                                m_rows.Add(row);
                            }
                        }
                    }
                }
            }
            catch (SQLiteException e)
            {
                TesterInterfaceBase.Log.ErrMsg(e.Message, m_tableName);
                return DbStat.ReadError;
            }
            MoveFirst();
            return DbStat.NoError;
        }

        public void MoveFirst()
        {
            m_current = 0;
            Load();
        }

        public void MoveNext()
        {
            m_current++;
            Load();
        }

        private void Load()
        {
            if (m_rows != null && m_current < m_rows.Count)
            {
                for (int i = 0; i < m_itemCount; i++)
                {
                    m_items[i].Value = m_rows[m_current][i];
                }
            }
        }

        public void Close()
        {
            m_rows = null;
        }
    }
}

namespace TesterInterfaceBase
{
    public abstract class SQLiteTblKona : SQLiteSpace.SQLiteTbl
    {
    }
}
