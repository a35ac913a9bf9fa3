// Stand-in for the host program's interface assembly: the interfaces through which the host
// drives a tester plug-in, with the members that the host calls.
using System.Collections.Generic;
using TesterInterfaceBase.Communication;

namespace TesterInterfaceBase
{
    public interface ITester
    {
        bool Connect(TesterConnectInfo tester);
        void Disconnect();
        IImporter GetImporter();
        ITesterUtility GetTesterUtilities();
        void LockScreen(bool locked);
    }

    /// <summary>
    /// The host reads a tester's records in this order: GetRecordCount, ReadImportRecInfo, then
    /// for each batch of up to QueueRecSize() keys QueueRecords and ReadTestRecord per key.
    /// </summary>
    public interface IImporter
    {
        int GetRecordCount();
        ImportStatus ReadImportRecInfo(ImportRecInfoCatalog importRecCatalog, bool includeSelectInfo, TaskManager taskMgr);
        bool QueueRecords(RecordAccessKey[] recordKeys);
        ImportStatus ReadTestRecord(ref TestRecord testRec, RecordAccessKey recordKey, int recordSize, TaskManager taskMgr);
        int QueueRecSize();
        void CloseImport();
    }

    public interface ITesterUtility
    {
        string SendCommand(string cmd);
        string SendCommandQuick(string cmd);
        bool IsConnected();
        byte[] RetrieveDisplayImage();
        bool UpdateSettings(byte[] settings);
        byte[] RetrieveSettings();
        bool UpdateCableIDList(CableIDList cblIdList);
        bool DoesIDListExist(CableIDList cblIdList);
        string[] GetCableIDListFolders();
        bool DeleteCableIdList(string idList);
        byte[] RetrieveLogDataZip(bool lockScreen);
        dirEntry[] Dir(string testerPath);
        bool WriteFileToTester(string pcPath, string testerPath);
        bool ReadFileFromTester(string testerPath, string pcPath);
        bool DeleteFile(string testerPath);
        bool Mkdir(string testerPath);
        void SetPinCode(string pin);
        List<string> GetProjectNames();
    }

    public interface ITesterProjectSetup
    {
    }

    public interface ITesterRegInfo
    {
        ResultPlatform GetPlatform();
    }

    public interface IProjSetupFile
    {
        string GetProjectName();
    }

    public class OtdrWavelengthLimit
    {
    }

    public abstract class OtdrLimit
    {
        public abstract OtdrWavelengthLimit GetOtdrWavelengthLimit(int wavelength);

        public virtual void Dispose()
        {
        }
    }
}
