// Stand-in for the host program's interface assembly: the plain types of the tester link, with
// only the members that the plug-in uses.
namespace TesterInterfaceBase.Communication
{
    public enum SerialPort { None }

    public enum SerialSpeed { Default }
}

namespace TesterInterfaceBase
{
    public enum ResultPlatform { Unknown, Cicada, Mantis606A }

    public enum TesterModel { Unknown, TS3000, TS3003, TS3499, Mantis, Dragonfly, Dragonfly2 }

    /// <summary>
    /// One instrument as the finder reports it and as the host connects to it; Port holds the
    /// instrument's address.
    /// </summary>
    public class TesterConnectInfo
    {
        public string Port;
        public string Parameter;
        public string SerialNumber;
        public ResultPlatform Platform;
        public string Context;
        public TesterModel Model;
        public bool Main;
        public string SoftwareVersion;

        public string DisplayName
        {
            get { return string.IsNullOrEmpty(SerialNumber) ? Port : Model + " " + SerialNumber; }
        }
    }

    public delegate void UpdateUIProgress(int percent);

    public class dirEntry
    {
        public string name;
        public int fileSize;
    }

    public class CableIDList
    {
        public string listName;
        public string[] cableIDs;
    }

    public enum UpdateStat { Success, Failed }

    public enum LimitType { Copper, Fiber }

    public enum ImageFormat { Bmp, Png }

    public enum PLCalStep { Start }

    public enum PLCalStatus { NoNosePiece }

    public enum FiberCategory { CATEGORY_UNDEFINED }

    public class Tester
    {
    }

    public class SwUpdatePackage
    {
    }
}
