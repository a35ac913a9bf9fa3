/*
 * Holds one summary row per imported item: project, site, id, type, status, time, length, file
 * name, size and key. The constructor copies its ten arguments into the matching public fields one
 * by one.
 */
using System;

// Tables for imports
namespace TesterCicada
{
    public class CicadaSum
    {
        public string project;
        public string site;
        public string id;
        public int type;
        public int status;
        public Int64 timet;
        public double lengthM;
        public string fileName;
        public Int64 fileSize;
        public Int64 key;

        /// <summary>
        /// The site parameter hides the field of the same name, so this.site is needed. key has the
        /// same Int64 type as the keys gathered in ImportKeyList.
        /// </summary>
        public CicadaSum(string proj, string site, string _id, int _type, int stat, Int64 tt, double lenM, string fName, Int64 fSize, Int64 key)
        {
            this.project = proj;
            this.site = site;
            this.id = _id;
            this.type = _type;
            this.status = stat;
            this.timet = tt;
            this.lengthM = lenM;
            this.fileName = fName;
            this.fileSize = fSize;
            this.key = key;
        }
    }

}
