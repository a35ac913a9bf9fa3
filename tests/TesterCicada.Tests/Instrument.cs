using System;
using TesterCicada;
using TesterInterfaceBase;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TesterCicada.Tests
{
    /// <summary>
    /// The instrument stand-in (stubs/tester) answers on these two addresses.
    /// </summary>
    internal static class Instrument
    {
        public const string First = "127.0.0.2";
        public const string Second = "127.0.0.10";

        /// <summary>
        /// A plug-in with the credentials the stand-in was started with, connected as the host
        /// connects: with its own TesterConnectInfo for the address and the plug-in's platform.
        /// </summary>
        public static MantisCom Connect(string address = First)
        {
            MantisCom com = new MantisCom();
            com.SetUserCred(Environment.GetEnvironmentVariable("TESTER_USER") ?? "cicada", Environment.GetEnvironmentVariable("TESTER_PASSWORD") ?? "cicada", null, null);
            com.SetPinCode(null);
            Assert.True(com.Connect(new TesterConnectInfo { Port = address, Platform = ResultPlatform.Mantis606A }));
            return com;
        }
    }
}
