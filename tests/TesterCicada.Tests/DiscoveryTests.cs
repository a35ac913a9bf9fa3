/*
 * Tests instrument discovery against live hosts. Each case runs one search through Find, which
 * points it at an address prefix and optionally a known address, then checks the identities
 * returned. One prefix must give two instruments, each with its own serial number, model and main
 * flag. One must give only the known address, and the same MantisCom must still answer a command
 * afterwards. One must give null, not an empty array.
 */
using System;
using TesterInterfaceBase;
using Xunit;

namespace TesterCicada.Tests
{
    public class DiscoveryTests
    {
        /// <summary>
        /// TESTER_IP_ROOT holds the prefix only for this one search. The finally block puts back
        /// the earlier value, and a null there removes the variable, so a failing assertion cannot
        /// leak the prefix into other tests. The found callback runs before the MantisCom is
        /// disposed, which lets a test use the same object after the search.
        /// </summary>
        private static TesterConnectInfo[] Find(string root, Action<MantisCom> found = null, string knownIp = null)
        {
            string saved = Environment.GetEnvironmentVariable("TESTER_IP_ROOT");
            Environment.SetEnvironmentVariable("TESTER_IP_ROOT", root);
            try
            {
                using (MantisCom com = new MantisCom())
                {
                    com.SetUserCred("cicada", "cicada", null, null);
                    com.SetIp(knownIp);
                    TesterConnectInfo[] testers = com.FindAttachedTesters();
                    found?.Invoke(com);
                    return testers;
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("TESTER_IP_ROOT", saved);
            }
        }

        [Fact]
        public void FindsBothInstrumentsWithTheirOwnIdentity()
        {
            TesterConnectInfo[] found = Find("127.0.0.");

            Assert.Equal(2, found.Length);
            TesterConnectInfo first = Array.Find(found, t => t.Port == Instrument.First);
            TesterConnectInfo second = Array.Find(found, t => t.Port == Instrument.Second);
            Assert.Equal("C20105", first.SerialNumber);
            Assert.Equal(TesterModel.Mantis, first.Model);
            Assert.True(first.Main);
            Assert.Equal("20261104T093000", first.SoftwareVersion);
            Assert.Equal("D71302", second.SerialNumber);
            Assert.Equal(TesterModel.Dragonfly2, second.Model);
            Assert.Equal("v2", second.Context);
            Assert.False(second.Main);
        }

        [Fact]
        public void StaysConnectedToTheOnlyInstrumentFound()
        {
            // Host names with an empty label fail to resolve on this machine, so only the known
            // address answers.
            string reply = null;
            // The reply is taken inside the callback, after FindAttachedTesters returns, with no
            // Connect call of its own. A reply holding D71302's serial number therefore comes from
            // the instrument that the search found.
            TesterConnectInfo[] found = Find("unreachable..", com => reply = com.SendCommand("sysinfo"), Instrument.Second);

            Assert.Equal("D71302", Assert.Single(found).SerialNumber);
            Assert.Contains("\"serial_number\":\"D71302\"", reply);
        }

        [Fact]
        public void FindsNoneWhereNoInstrumentAnswers()
        {
            // These loopback hosts answer ping but run no SSH server.
            Assert.Null(Find("127.0.1."));
        }
    }
}
