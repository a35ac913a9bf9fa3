using System;
using TesterInterfaceBase;
using Xunit;

namespace TesterCicada.Tests
{
    public class DiscoveryTests
    {
        private static TesterConnectInfo[] Find(string root)
        {
            string saved = Environment.GetEnvironmentVariable("TESTER_IP_ROOT");
            Environment.SetEnvironmentVariable("TESTER_IP_ROOT", root);
            try
            {
                using (MantisCom com = new MantisCom())
                {
                    com.SetUserCred("cicada", "cicada", null, null);
                    return com.FindAttachedTesters();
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
        public void FindsNoneWhereNoInstrumentAnswers()
        {
            // These loopback hosts answer ping but run no SSH server.
            Assert.Null(Find("127.0.1."));
        }
    }
}
