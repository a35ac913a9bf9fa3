// Stand-in for the commercial SSH library's shell (Rebex.TerminalEmulation.Shell): each command
// really runs on the instrument over SSH.NET, and its output, standard output and error together
// as a terminal shows them, is kept until ReadAll or ReadLine takes it.
using System;
using Renci.SshNet;

namespace Rebex.TerminalEmulation
{
    public class Shell
    {
        private readonly SshClient m_client;
        private string m_output = "";

        internal Shell(SshClient client, int timeout)
        {
            m_client = client;
            Timeout = timeout;
        }

        /// <summary>
        /// Milliseconds a command may run.
        /// </summary>
        public int Timeout { get; set; }

        public void SendCommand(string command)
        {
            using (SshCommand cmd = m_client.CreateCommand("exec 2>&1\n" + command))
            {
                if (Timeout > 0)
                {
                    cmd.CommandTimeout = TimeSpan.FromMilliseconds(Timeout);
                }
                m_output += cmd.Execute();
            }
        }

        public string ReadAll()
        {
            string all = m_output;
            m_output = "";
            return all;
        }

        /// <summary>
        /// The next line without its line end; empty when no output is left.
        /// </summary>
        public string ReadLine()
        {
            int end = m_output.IndexOf('\n');
            string line = end < 0 ? m_output : m_output.Substring(0, end);
            m_output = end < 0 ? "" : m_output.Substring(end + 1);
            return line;
        }

        public void Close()
        {
            m_output = "";
        }
    }
}
