/*
 * Holds the state of one file copy, which FileCopyGroup checks through m_done. The constructor
 * leaves m_asyncResult at its default of null.
 */
using System;
using System.IO;

namespace TesterCicada
{
    public class FileCopyInfo
    {
        public string m_path;
        public byte[] m_data;
        public MemoryStream m_stream;
        public IAsyncResult m_asyncResult;
        public bool m_done;

        public FileCopyInfo(string path)
        {
            m_path = path;
            m_data = null;
            m_stream = null;
            m_done = false;
        }
    }
}
