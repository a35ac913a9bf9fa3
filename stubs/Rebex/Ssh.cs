// Stand-in for the commercial SSH library (Rebex.Net): only the members that the plug-in calls,
// handing on to SSH.NET. A session is one SSH.NET connection for commands plus, once a copy is
// asked for, one SCP connection that every Scp bound to the session shares.
using System;
using System.IO;
using System.Text;
using Renci.SshNet;

namespace Rebex.Net
{
    public class SshConnectionState
    {
        public bool Connected { get; internal set; }
    }

    public class SshSession
    {
        internal ConnectionInfo Info;
        internal SshClient Client;
        private ScpClient m_copier;

        public bool Connected
        {
            get { return Client != null && Client.IsConnected; }
        }

        internal ScpClient Copier(int timeout)
        {
            if (m_copier == null || !m_copier.IsConnected)
            {
                if (m_copier != null)
                {
                    m_copier.Dispose();
                }
                m_copier = new ScpClient(Info);
                m_copier.Connect();
            }
            if (timeout > 0)
            {
                m_copier.OperationTimeout = TimeSpan.FromMilliseconds(timeout);
            }
            return m_copier;
        }

        internal void Disconnect()
        {
            if (m_copier != null)
            {
                m_copier.Dispose();
                m_copier = null;
            }
            if (Client != null)
            {
                Client.Dispose();
            }
        }
    }

    public class Ssh
    {
        private string m_host;
        private int m_port;

        public SshSession Session { get; private set; }

        /// <summary>
        /// Milliseconds for connecting and for each command.
        /// </summary>
        public int Timeout { get; set; } = 60000;

        /// <summary>
        /// Host and port are only stored here, and nothing is contacted until Login or
        /// LoginWithKey. An unreachable host therefore fails at login, unlike Rebex, where Connect
        /// itself opens the connection to the server.
        /// </summary>
        public void Connect(string host, int port)
        {
            m_host = host;
            m_port = port;
        }

        public void Login(string userName, string password)
        {
            Open(new ConnectionInfo(m_host, m_port, userName, new PasswordAuthenticationMethod(userName, password)));
        }

        /// <summary>
        /// Logs in with a private key given as the text of an OpenSSH or PEM key file.
        /// </summary>
        public void LoginWithKey(string userName, string privateKey)
        {
            PrivateKeyFile key = new PrivateKeyFile(new MemoryStream(Encoding.ASCII.GetBytes(privateKey)));
            Open(new ConnectionInfo(m_host, m_port, userName, new PrivateKeyAuthenticationMethod(userName, key)));
        }

        private void Open(ConnectionInfo info)
        {
            info.Timeout = TimeSpan.FromMilliseconds(Timeout);
            SshSession session = new SshSession();
            session.Info = info;
            session.Client = new SshClient(info);
            session.Client.Connect();
            Session = session;
        }

        public SshConnectionState GetConnectionState()
        {
            SshConnectionState state = new SshConnectionState();
            if (Session != null && Session.Connected)
            {
                // A keep-alive makes a dead link show as disconnected.
                try
                {
                    Session.Client.SendKeepAlive();
                    state.Connected = Session.Connected;
                }
                catch (Exception)
                {
                }
            }
            return state;
        }

        public TerminalEmulation.Shell StartShell()
        {
            return new TerminalEmulation.Shell(Session.Client, Timeout);
        }

        public void Disconnect()
        {
            if (Session != null)
            {
                Session.Disconnect();
            }
        }
    }

    public class ScpException : Exception
    {
        public ScpException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    public class ScpTransferProgressEventArgs : EventArgs
    {
        public long BytesTransferred { get; internal set; }
        public bool Finished { get; internal set; }
    }

    public class Scp
    {
        public SshSession Session { get; private set; }
        public int Timeout { get; set; }
        public Encoding Encoding { get; set; }

        public event EventHandler<ScpTransferProgressEventArgs> TransferProgress;

        public void Bind(SshSession session)
        {
            Session = session;
        }

        public void GetFile(string remotePath, Stream output)
        {
            Transfer(copier => copier.Download(remotePath, output));
        }

        public void PutFile(Stream input, string remotePath)
        {
            Transfer(copier => copier.Upload(input, remotePath));
        }

        private void Transfer(Action<ScpClient> copy)
        {
            ScpClient copier = Session.Copier(Timeout);
            EventHandler<Renci.SshNet.Common.ScpDownloadEventArgs> down = (s, e) => Report(e.Downloaded, e.Downloaded == e.Size);
            EventHandler<Renci.SshNet.Common.ScpUploadEventArgs> up = (s, e) => Report(e.Uploaded, e.Uploaded == e.Size);
            copier.Downloading += down;
            copier.Uploading += up;
            try
            {
                copy(copier);
            }
            catch (Renci.SshNet.Common.ScpException e)
            {
                throw new ScpException(e.Message, e);
            }
            finally
            {
                copier.Downloading -= down;
                copier.Uploading -= up;
            }
        }

        private void Report(long bytes, bool finished)
        {
            TransferProgress?.Invoke(this, new ScpTransferProgressEventArgs { BytesTransferred = bytes, Finished = finished });
        }
    }
}
