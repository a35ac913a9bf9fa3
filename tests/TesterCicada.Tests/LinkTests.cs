/*
 * Runs MantisCom's connection, shell, file, settings, cable-ID list and log calls against an
 * instrument whose files sit at its own paths on this machine. Results can therefore be checked
 * both through MantisCom and by reading those paths directly. Each test gets a fresh connection, a
 * tester-side folder under /tmp made through Mkdir, and a local temporary folder. Dispose closes
 * the connection first, then deletes both folders locally.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using TesterInterfaceBase;
using Xunit;

namespace TesterCicada.Tests
{
    /// <summary>
    /// Jobs 2, 3 and 6 to 10 through MantisCom as the host calls it, against the instrument
    /// stand-in; the instrument's files are at its own paths on this machine.
    /// </summary>
    public class LinkTests : IDisposable
    {
        private readonly MantisCom m_com = Instrument.Connect();
        // The tester's folder belongs to the instrument's account, the PC's to this process.
        private readonly string m_dir = "/tmp/cicada-test-" + Guid.NewGuid().ToString("N");
        private readonly string m_pc = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

        public LinkTests()
        {
            Assert.True(m_com.Mkdir(m_dir));
        }

        public void Dispose()
        {
            m_com.Dispose();
            Directory.Delete(m_dir, true);
            Directory.Delete(m_pc, true);
        }

        [Fact]
        public void ConnectTakesOnlyThePluginsPlatformAndReconnectsAfterClose()
        {
            using (MantisCom other = new MantisCom())
            {
                // A connect info whose platform is not the plug-in's is refused, and so is a null
                // one.
                Assert.False(other.Connect(new TesterConnectInfo { Port = Instrument.Second, Platform = ResultPlatform.Cicada }));
                Assert.False(other.Connect(null));
            }
            Assert.True(m_com.IsConnected());
            // Closing an import leaves the link up, and commands still run afterwards.
            m_com.CloseImport();
            Assert.True(m_com.IsConnected());
            Assert.Contains("C20105", m_com.SendCommand("sysinfo"));
        }

        [Fact]
        public void LockScreenSendsTheLockStateToTheInstrument()
        {
            m_com.LockScreen(true);
            m_com.LockScreen(false);
            string[] log = File.ReadAllLines("/var/log/cicada.log");
            // Locking then unlocking leaves these three lines at the end of the log, in this
            // order.
            Assert.EndsWith("uilock 1", log[log.Length - 3]);
            Assert.EndsWith("deferpowerdown", log[log.Length - 2]);
            Assert.EndsWith("uilock 0", log[log.Length - 1]);
        }

        [Fact]
        public void SendCommandGivesAllOutputAndQuickOnlyTheFirstLine()
        {
            // SendCommand returns everything the shell printed, error output included, with
            // newlines kept. SendCommandQuick returns only the first line without its newline, and
            // the later call shows none of the leftover lines.
            Assert.Equal("one\ntwo\nls: /no-such: No such file or directory\n", m_com.SendCommand("echo one; echo two; ls /no-such"));
            Assert.Equal("one", m_com.SendCommandQuick("echo one; echo two"));
            Assert.Equal("three\n", m_com.SendCommand("echo three"));
        }

        [Fact]
        public void FilesAreWrittenListedReadAndDeleted()
        {
            string pc = Path.Combine(m_pc, "local.txt");
            File.WriteAllText(pc, "first file\n");
            Assert.True(m_com.Mkdir(m_dir + "/on tester"));
            // A name holding a space and $HOME must arrive as written, neither split nor expanded.
            Assert.True(m_com.WriteFileToTester(pc, m_dir + "/on tester/a $HOME name.txt"));
            File.WriteAllText(pc, "second, longer file\n");
            Assert.True(m_com.WriteFileToTester(pc, m_dir + "/on tester/b.txt"));

            // A size of nine digits fills its column.
            using (FileStream big = File.Create(m_dir + "/on tester/c.bin"))
            {
                big.SetLength(123456789);
            }

            dirEntry[] entries = m_com.Dir(m_dir + "/on tester");
            Assert.Equal(new[] { "a $HOME name.txt", "b.txt", "c.bin" }, entries.Select(e => e.name));
            // Sizes are byte counts: "first file\n" is 11 and "second, longer file\n" is 20. The
            // nine-digit size of c.bin checks that the column is read whole. Entries come back in
            // name order.
            Assert.Equal(new[] { 11, 20, 123456789 }, entries.Select(e => e.fileSize));

            string back = Path.Combine(m_pc, "back.txt");
            Assert.True(m_com.ReadFileFromTester(m_dir + "/on tester/b.txt", back));
            Assert.Equal("second, longer file\n", File.ReadAllText(back));

            Assert.True(m_com.DeleteFile(m_dir + "/on tester/b.txt"));
            // Deleting or reading a file that is gone, or making a folder that exists, returns
            // false, and listing a missing folder gives null.
            Assert.False(m_com.DeleteFile(m_dir + "/on tester/b.txt"));
            Assert.False(m_com.ReadFileFromTester(m_dir + "/on tester/b.txt", back));
            Assert.False(m_com.Mkdir(m_dir + "/on tester"));
            Assert.Null(m_com.Dir(m_dir + "/missing"));
        }

        [Fact]
        public void PinCodePrefixGoesBeforeEveryTesterPath()
        {
            string pc = Path.Combine(m_pc, "local.txt");
            File.WriteAllText(pc, "prefixed");
            Assert.True(m_com.Mkdir(m_dir + "/pin"));
            m_com.SetPinCode(m_dir + "/pin");
            try
            {
                // With the prefix set, the tester path /x.txt lands at m_dir/pin/x.txt, both for
                // writing and for reading back.
                Assert.True(m_com.WriteFileToTester(pc, "/x.txt"));
                Assert.Equal("prefixed", File.ReadAllText(m_dir + "/pin/x.txt"));
                Assert.True(m_com.ReadFileFromTester("/x.txt", pc + ".back"));
                Assert.Equal("prefixed", File.ReadAllText(pc + ".back"));
            }
            finally
            {
                m_com.SetPinCode(null);
            }
        }

        [Fact]
        public void DisplayImageIsTheFullScreenPpm()
        {
            byte[] image = m_com.RetrieveDisplayImage();
            Assert.True(image.Length >= 921600);
            // A binary PPM header for 640 by 480 with 8-bit samples is 15 bytes, and its RGB
            // pixels take 640 × 480 × 3 = 921600 bytes after it.
            Assert.Equal("P6\n640 480\n255\n", Encoding.ASCII.GetString(image, 0, 15));
        }

        [Fact]
        public void SettingsComeBackAsTheyWereSent()
        {
            // With no settings file on the instrument, RetrieveSettings gives null, and an empty
            // block sent later is refused.
            File.Delete("/microsd_userdata/settings/shared.dat");
            Assert.Null(m_com.RetrieveSettings());

            byte[] settings = new byte[5000];
            new Random(7).NextBytes(settings);
            Assert.True(m_com.UpdateSettings(settings));
            Assert.Equal(settings, m_com.RetrieveSettings());
            Assert.False(m_com.UpdateSettings(new byte[0]));
        }

        [Fact]
        public void CableIdListsAreStoredListedAndDeleted()
        {
            foreach (string f in Directory.GetFiles("/microsd_userdata/labels"))
            {
                File.Delete(f);
            }
            // With no list files the result is null, not an empty array.
            Assert.Null(m_com.GetCableIDListFolders());

            Assert.True(m_com.UpdateCableIDList(new CableIDList { listName = "Floor 1", cableIDs = new[] { "A-01", "A-02" } }));
            Assert.True(m_com.UpdateCableIDList(new CableIDList { listName = "Riser/2", cableIDs = new[] { "R-1" } }));
            Assert.Equal("A-01\nA-02\n", File.ReadAllText("/microsd_userdata/labels/Floor 1.ids"));
            // Each list is stored as one ID per line in "<name>.ids" under labels, and the slash
            // in "Riser/2" becomes an underscore.
            Assert.Equal(new[] { "Floor 1", "Riser_2" }, m_com.GetCableIDListFolders().OrderBy(n => n));
            Assert.True(m_com.DoesIDListExist(new CableIDList { listName = "Riser_2" }));
            Assert.False(m_com.DoesIDListExist(new CableIDList { listName = "Floor 2" }));

            Assert.True(m_com.DeleteCableIdList("Floor 1"));
            Assert.Equal(new[] { "Riser_2" }, m_com.GetCableIDListFolders());
            // Deleting a list that is already gone still returns true.
            Assert.True(m_com.DeleteCableIdList("Floor 1"));
        }

        [Fact]
        public void LogBundleZipsTheLogsThatExist()
        {
            // Appending makes sure the error log exists, so it joins the bundle.
            File.AppendAllText("/var/log/cicada.err", "an error line\n");
            byte[] zip = m_com.RetrieveLogDataZip(true);

            using (ZipFile file = new ZipFile(new MemoryStream(zip)))
            {
                string[] names = file.Cast<ZipEntry>().Select(e => e.Name).ToArray();
                Assert.Equal(new[] { "cicada.err", "cicada.log", "dmesg.txt", "sysinfo.txt" }, names);
                using (StreamReader reader = new StreamReader(file.GetInputStream(file.GetEntry("sysinfo.txt"))))
                {
                    Assert.Contains("\"serial_number\":\"C20105\"", reader.ReadToEnd());
                }
                using (StreamReader reader = new StreamReader(file.GetInputStream(file.GetEntry("cicada.err"))))
                {
                    Assert.EndsWith("an error line\n", reader.ReadToEnd());
                }
            }
        }
    }
}
