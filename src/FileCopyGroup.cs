/*
 * Tracks a set of file copies so the caller can ask whether all of them are done. AddFile creates
 * the list on first use. GroupFinished scans the FileCopyInfo entries and checks their m_done
 * flags.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TesterCicada
{
    public class FileCopyGroup
    {
        public List<FileCopyInfo> m_fileList;

        /// <summary>
        /// The same path can be added more than once, and each call appends a new entry.
        /// </summary>
        public void AddFile(string path)
        {
            if (m_fileList == null)
            {
                m_fileList = new List<FileCopyInfo>();
            }
            m_fileList.Add(new FileCopyInfo(path));
        }

        /// <summary>
        /// The U1 marshalling sends the bool as a single byte when it is returned across interop. A
        /// group with no files counts as finished, and the scan stops at the first entry that is
        /// not done.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public bool GroupFinished()
        {
            if (m_fileList == null)
                return true;

            List<FileCopyInfo>.Enumerator iter = m_fileList.GetEnumerator();
            while (iter.MoveNext())
            {
                if (!iter.Current.m_done)
                    return false;
            }
            return true;
        }
    }
}
