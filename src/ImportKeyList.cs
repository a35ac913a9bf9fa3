/*
 * Gathers Int64 keys for a single folder, in the order they are added. Duplicates are kept. The
 * constructor always creates the list.
 */
using System;
using System.Collections.Generic;

namespace TesterCicada
{
    public class ImportKeyList
    {
        private string m_folder;
        private List<Int64> m_importKeys;

        public ImportKeyList(string folder)
        {
            m_folder = folder;
            m_importKeys = new List<Int64>();
        }

        public void Add(Int64 key)
        {
            if (m_importKeys != null)
            {
                m_importKeys.Add(key);
            }
        }

        public string Folder()
        {
            return m_folder;
        }

        /// <summary>
        /// This returns the live list rather than a copy, so any change the caller makes also
        /// changes this object.
        /// </summary>
        public List<Int64> GetKeys()
        {
            return m_importKeys;
        }
    }
}
