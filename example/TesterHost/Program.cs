// The example host: does the host program's part and no more. It creates the plug-in, gives it
// the credentials (TESTER_USER / TESTER_PASSWORD) and, for commands that take an address,
// connects with a TesterConnectInfo for that address and the plug-in's platform, then runs one
// job per command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using TesterCicada;
using TesterInterfaceBase;

namespace TesterHost
{
    /// <summary>
    /// Runs one command per process. Main checks the arguments and maps the result to an exit code,
    /// and Run sends each command to a handler. Only the commands that take an instrument address
    /// create a MantisCom and connect before calling into the tester utilities.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Printed when there are no arguments, when an argument is missing, and when the command
        /// name is unknown.
        /// </summary>
        private const string Usage = @"usage: TesterHost COMMAND [ARGS]
  find [IP]                     discover instruments (IP: a known address, pinged first)
  lock IP on|off                lock or unlock the screen
  cmd IP TEXT | quick IP TEXT   run an instrument command (quick: first line)
  dir IP PATH | rm IP PATH | mkdir IP PATH
  put IP PCFILE PATH | get IP PATH PCFILE
  image IP FILE                 screen capture
  settings-put IP FILE | settings-get IP FILE
  ids IP | ids-put IP NAME FILE | ids-has IP NAME | ids-rm IP NAME
  logs IP ZIPFILE               log bundle
  records IP OUTDIR | projects IP
  copper DBFILE
  setups [TYPE=VALUE...]        e.g. SETUP_ENUM_AFG_TYPE=3 SETUP_COMMENT=text
  fiberlimit NAME METHOD WL...
  project NAME
  pin
TESTER_PIN_PREFIX, when set, is given to SetPinCode before every file command.";

        /// <summary>
        /// Exit codes are 0 when the command succeeds, 1 when it fails and 2 for a usage error.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            try
            {
                // A missing argument shows up as an IndexOutOfRangeException at a[1], a[2] or a[3]
                // and ends as usage with code 2. For example, "lock IP" with no on/off fails at
                // a[2].
                return Run(args) ? 0 : 1;
            }
            catch (IndexOutOfRangeException)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
        }

        private static bool Run(string[] a)
        {
            // These commands work offline, so they are handled before any MantisCom is created or
            // connected.
            switch (a[0])
            {
                case "copper": return Copper(a[1]);
                case "setups": return Setups(a);
                case "fiberlimit": return FiberLimit(a);
                case "project": return ProjectName(a[1]);
                case "pin":
                    Console.WriteLine("result: " + PinCodeDialogWrapper.ShowPinDialog());
                    Console.WriteLine("verified: " + PinCodeDialogWrapper.IsPinVerified());
                    return true;
            }
            // The connection object is disposed when the command finishes, whatever the result.
            using (MantisCom com = new MantisCom())
            {
                // An unset TESTER_USER or TESTER_PASSWORD is passed as null.
                com.SetUserCred(Environment.GetEnvironmentVariable("TESTER_USER"), Environment.GetEnvironmentVariable("TESTER_PASSWORD"), null, null);
                if (a[0] == "find")
                {
                    // Without an address, SetIp receives null and the search is left to
                    // FindAttachedTesters.
                    com.SetIp(a.Length > 1 ? a[1] : null);
                    return Find(com);
                }
                ITester tester = com;
                // The address given on the command line is used as the connection Port.
                if (!tester.Connect(new TesterConnectInfo { Port = a[1], Platform = com.GetPlatform() }))
                {
                    Console.WriteLine("not connected to " + a[1]);
                    return false;
                }
                ITesterUtility util = tester.GetTesterUtilities();
                // Called on every connection, before any command. An unset TESTER_PIN_PREFIX
                // passes null.
                util.SetPinCode(Environment.GetEnvironmentVariable("TESTER_PIN_PREFIX"));
                switch (a[0])
                {
                    case "lock":
                        // Only the exact word "on" locks the screen. Any other word unlocks it.
                        tester.LockScreen(a[2] == "on");
                        return Print("connected", util.IsConnected());
                    case "cmd": return Print(util.SendCommand(a[2]));
                    case "quick": return Print(util.SendCommandQuick(a[2]));
                    case "dir":
                        dirEntry[] entries = util.Dir(a[2]);
                        // A null listing prints nothing. The command then reports false, while an
                        // empty array still counts as success.
                        foreach (dirEntry e in entries ?? new dirEntry[0])
                        {
                            Console.WriteLine("{0,10} {1}", e.fileSize, e.name);
                        }
                        return Print("entries", entries != null);
                    case "put": return Print("written", util.WriteFileToTester(a[2], a[3]));
                    case "get": return Print("read", util.ReadFileFromTester(a[2], a[3]));
                    case "rm": return Print("deleted", util.DeleteFile(a[2]));
                    case "mkdir": return Print("created", util.Mkdir(a[2]));
                    case "image": return Save(util.RetrieveDisplayImage(), a[2]);
                    case "settings-put": return Print("updated", util.UpdateSettings(File.ReadAllBytes(a[2])));
                    case "settings-get": return Save(util.RetrieveSettings(), a[2]);
                    case "ids":
                        string[] lists = util.GetCableIDListFolders();
                        foreach (string name in lists ?? new string[0])
                        {
                            Console.WriteLine(name);
                        }
                        // As with dir, success means the list came back non-null, even if it is
                        // empty.
                        return Print("lists", lists != null);
                    case "ids-put":
                        // Each line of the file becomes one cable ID in the list.
                        return Print("updated", util.UpdateCableIDList(new CableIDList { listName = a[2], cableIDs = File.ReadAllLines(a[3]) }));
                    case "ids-has": return Print("exists", util.DoesIDListExist(new CableIDList { listName = a[2] }));
                    case "ids-rm": return Print("deleted", util.DeleteCableIdList(a[2]));
                    // The argument true is passed on unchanged to RetrieveLogDataZip.
                    case "logs": return Save(util.RetrieveLogDataZip(true), a[2]);
                    case "records": return Records(tester.GetImporter(), a[2]);
                    case "projects":
                        List<string> names = util.GetProjectNames();
                        names.ForEach(Console.WriteLine);
                        // An empty project list counts as failure.
                        return names.Count > 0;
                }
                // An unknown command reaches here only after connecting. It prints the usage but
                // returns false, which gives exit code 1 rather than 2.
                Console.Error.WriteLine(Usage);
                return false;
            }
        }

        private static bool Find(MantisCom com)
        {
            TesterConnectInfo[] found = com.FindAttachedTesters();
            // Only a null result counts as failure. An empty array prints no instruments and still
            // returns true.
            if (found == null)
            {
                Console.WriteLine("no instrument found");
                return false;
            }
            foreach (TesterConnectInfo t in found)
            {
                Console.WriteLine("{0}  serial {1}  model {2}  {3}  software {4}  main {5}", t.Port, t.SerialNumber, t.Model, t.Context, t.SoftwareVersion, t.Main);
            }
            Console.WriteLine("stays connected to: " + com.GetSerialNumber());
            return true;
        }

        private static bool Print(string text)
        {
            // A null reply prints "(no reply)" and returns false. Otherwise a trailing newline is
            // added only if the reply lacks one.
            Console.Write(text == null ? "(no reply)\n" : text.EndsWith("\n") ? text : text + "\n");
            return text != null;
        }

        private static bool Print(string what, bool ok)
        {
            Console.WriteLine(what + ": " + ok);
            return ok;
        }

        /// <summary>
        /// A null buffer writes no file. Otherwise the file at path is created or overwritten.
        /// </summary>
        private static bool Save(byte[] data, string path)
        {
            if (data == null)
            {
                Console.WriteLine("nothing received");
                return false;
            }
            File.WriteAllBytes(path, data);
            Console.WriteLine("{0} bytes written to {1}", data.Length, path);
            return true;
        }

        /// <summary>
        /// Reads every record as the host does: the catalog, then batches of QueueRecSize() keys,
        /// queued again from the record that asked for a retry.
        /// </summary>
        private static bool Records(IImporter importer, string outDir)
        {
            Console.WriteLine("records: " + importer.GetRecordCount());
            ImportRecInfoCatalog catalog = new ImportRecInfoCatalog();
            ImportStatus status = importer.ReadImportRecInfo(catalog, false, null);
            Console.WriteLine("catalog: " + status + " from " + catalog.RecordSourceName);
            Directory.CreateDirectory(outDir);
            // next indexes the catalog record being read. retries counts consecutive Retry
            // results, and the loop ends after 3 in a row or when every record has been read.
            int next = 0, retries = 0;
            while (next < catalog.Records.Count && retries < 3)
            {
                // Each batch is capped at the records still remaining. For example, 10 records
                // with a QueueRecSize of 4 give batches of 4, 4 and 2.
                int count = Math.Min(importer.QueueRecSize(), catalog.Records.Count - next);
                importer.QueueRecords(catalog.Records.GetRange(next, count).ConvertAll(r => r.RecAccessKey).ToArray());
                for (int end = next + count; next < end; next++)
                {
                    ImportRecInfo info = catalog.Records[next];
                    TestRecord record = null;
                    status = importer.ReadTestRecord(ref record, info.RecAccessKey, info.RecordSize, null);
                    // On Retry, next still points at the record that asked for it, so the next
                    // batch is queued again starting from that record.
                    if (status == ImportStatus.Retry)
                    {
                        retries++;
                        break;
                    }
                    // Any other status resets the counter, so only 3 Retry results in a row stop
                    // the loop.
                    retries = 0;
                    // A ">" before the length marks a NextHigher length qualifier.
                    Console.WriteLine("{0} | {1} | {2} | {3:u} | {4}{5} m | {6} | {7} bytes | {8}", info.Node606APath.Project, info.Node606APath.Site, info.CableID,
                        info.TestDate, info.CableLength.Qualify == MeasParam.ValueQualify.NextHigher ? ">" : "", info.CableLength.Value, info.TestStatus, info.RecordSize, status);
                    // Only TestRecordMantis results are saved, each to a file named from its
                    // catalog index and cable ID.
                    if (record is TestRecordMantis mantis)
                    {
                        File.WriteAllBytes(Path.Combine(outDir, next + "_" + info.CableID), mantis.SerializedResult);
                    }
                }
            }
            importer.CloseImport();
            // status holds the last record status, or the catalog status when no record was read.
            // Only Fatal makes the command fail.
            return status != ImportStatus.Fatal;
        }

        private static bool Copper(string dbFile)
        {
            CopperLimitsTbl tbl = new CopperLimitsTbl();
            if (tbl.Open(dbFile) != SQLiteSpace.SQLiteTbl.DbStat.NoError)
            {
                Console.WriteLine("cannot read " + dbFile);
                return false;
            }
            // MoveNext runs after each row is printed, so RowCount rows are shown starting from
            // the current row after Open.
            for (int i = 0; i < tbl.RowCount; i++, tbl.MoveNext())
            {
                // A null object column prints as 0 bytes.
                Console.WriteLine("{0} | type {1} | {2} | maxFreq {3} | object {4} bytes | origSize {5}", tbl.key, tbl.type, tbl.name, tbl.maxFreq, tbl.@object?.Length ?? 0, tbl.origSize);
            }
            tbl.Close();
            return true;
        }

        private static bool Setups(string[] a)
        {
            using (CicadaSetups setups = new CicadaSetups())
            {
                setups.Open();
                for (int i = 1; i < a.Length; i++)
                {
                    // Splits at the first '=' only, so a value may itself contain '='.
                    string[] pair = a[i].Split(new[] { '=' }, 2);
                    // An unknown setup name makes Enum.Parse throw.
                    SetupType type = (SetupType)Enum.Parse(typeof(SetupType), pair[0]);
                    // String-format setups take the text at index 0. Every other setup is parsed
                    // as an integer choice, as with SETUP_COMMENT=text and SETUP_ENUM_AFG_TYPE=3
                    // in the usage.
                    if (Array.Exists(setups.GetSetupInfo(), s => s.Type == type && s.Format == SetupItemFormat.SETUP_FORMAT_STRING))
                    {
                        setups.SetSettingString(type, 0, pair[1]);
                    }
                    else
                    {
                        setups.SetSettingEnum(type, int.Parse(pair[1]));
                    }
                }
                // After the assignments, every setup is printed with its current value, read
                // according to its format.
                foreach (SetupTypeInfo info in setups.GetSetupInfo())
                {
                    object value = info.Format == SetupItemFormat.SETUP_FORMAT_STRING ? (object)setups.GetSettingString(info.Type, 0) : setups.GetSettingEnum(info.Type);
                    // Setups without choices print no bracketed list.
                    int[] choices = setups.GetEnumArray(info.Type);
                    Console.WriteLine("{0} ({1}, has type {2}){3}: {4}", info.Type, info.Format, setups.HasType(info.Type),
                        choices == null ? "" : " of [" + string.Join(",", choices) + "]", value);
                }
                setups.Close();
            }
            return true;
        }

        /// <summary>
        /// Builds a native fibre limit as the native caller does, in unmanaged memory.
        /// </summary>
        private static unsafe bool FiberLimit(string[] a)
        {
            // The structure is allocated in unmanaged memory and zero-initialised before any field
            // is set.
            Cicada.FiberLimit* limit = (Cicada.FiberLimit*)Marshal.AllocHGlobal(sizeof(Cicada.FiberLimit));
            *limit = new Cicada.FiberLimit();
            byte[] name = Encoding.UTF8.GetBytes(a[1]);
            fixed (byte* text = name)
            {
                // The UTF-8 bytes are pinned only while they are copied into the native name.
                NativeString.Assign(&limit->Name, (sbyte*)text, (uint)name.Length);
            }
            // Method 2 is what makes IsLossLength report true below.
            limit->Method = int.Parse(a[2]);
            int count = a.Length - 3;
            // With no wavelengths, one element is still allocated, but ValuesEnd equals Values, so
            // the wrapper builds no views.
            limit->Values = (Cicada.FiberLimitValues*)Marshal.AllocHGlobal(Math.Max(1, count) * sizeof(Cicada.FiberLimitValues));
            limit->ValuesEnd = limit->Values + count;
            for (int i = 0; i < count; i++)
            {
                limit->Values[i].Wavelength = int.Parse(a[3 + i]);
            }
            using (MantisFiberLimit wrapper = new MantisFiberLimit(limit))
            {
                Console.WriteLine("name: " + wrapper.GetName());
                Console.WriteLine("loss/length: " + wrapper.IsLossLength());
                Console.WriteLine("wavelengths: " + wrapper.GetWavelengthCount());
                for (int i = 0; i < wrapper.GetWavelengthCount(); i++)
                {
                    Console.WriteLine("  [{0}] {1} nm", i, wrapper.GetWavelenghtLimit(i).Wavelength());
                }
                // Probes four fixed wavelengths, and only those given on the command line match.
                // Given 850 and 1300, the lookups for 1310 and 1550 print "none".
                foreach (int wl in new[] { 850, 1300, 1310, 1550 })
                {
                    MantisWavelengthLimit wlLimit = (MantisWavelengthLimit)wrapper.GetOtdrWavelengthLimit(wl);
                    Console.WriteLine("limit for {0} nm: {1}", wl, wlLimit == null ? "none" : wlLimit.Wavelength() + " nm");
                }
            }
            // The wrapper is disposed first because its views point into the values array that is
            // released here.
            NativeModule.DestroyFiberLimit(limit);
            NativeModule.delete(limit, (uint)sizeof(Cicada.FiberLimit));
            return true;
        }

        private static unsafe bool ProjectName(string name)
        {
            // As in FiberLimit, the core is allocated in unmanaged memory and zero-initialised
            // before its name is set.
            Project.Core* core = (Project.Core*)Marshal.AllocHGlobal(sizeof(Project.Core));
            *core = new Project.Core();
            byte[] text = Encoding.UTF8.GetBytes(name);
            fixed (byte* p = text)
            {
                NativeString.Assign(&core->Name, (sbyte*)p, (uint)text.Length);
            }
            Console.WriteLine("project name: " + new MantisProject(core).GetProjectName());
            // The name storage is released before the core that contains it is freed.
            NativeString.Free(&core->Name);
            NativeModule.delete(core, (uint)sizeof(Project.Core));
            return true;
        }
    }
}
