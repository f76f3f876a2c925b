// Stand-in for Jscape.Ssh (SshSession, Ssh, SshParameters and the connect events): an interactive
// shell on a PTY over SSH.NET. Jscape always connects to port 22; here the port comes from the
// environment variable JSCAPE_SSH_PORT (default 22), so that a stand-in box can listen elsewhere.
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Jscape.Ssh
{
    /// <summary>
    /// Host, user and password of an SSH login, and the port from JSCAPE_SSH_PORT.
    /// </summary>
    public class SshParameters
    {
        public SshParameters(string host, string user, string password)
        {
            Host = host;
            User = user;
            Password = password;
            string port = Environment.GetEnvironmentVariable("JSCAPE_SSH_PORT");
            Port = String.IsNullOrEmpty(port) ? 22 : int.Parse(port);
        }

        public string Host { get; private set; }
        public string User { get; private set; }
        public string Password { get; private set; }
        public int Port { get; private set; }

        internal ConnectionInfo ToConnectionInfo(long timeoutMs)
        {
            var keyboard = new KeyboardInteractiveAuthenticationMethod(User);
            keyboard.AuthenticationPrompt += (s, e) =>
            {
                foreach (var prompt in e.Prompts)
                    prompt.Response = Password;
            };
            var info = new ConnectionInfo(Host, Port, User, new PasswordAuthenticationMethod(User, Password), keyboard);
            if (timeoutMs > 0)
                info.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            return info;
        }
    }

    public class SshException : Exception
    {
        public SshException(string message) : base(message) { }
        public SshException(string message, Exception inner) : base(message, inner) { }
    }

    public class SshConnectedEventArgs : EventArgs
    {
        public SshConnectedEventArgs(string host) { Host = host; }
        public string Host { get; private set; }
    }

    public class SshDisconnectedEventArgs : EventArgs
    {
        public SshDisconnectedEventArgs(string host) { Host = host; }
        public string Host { get; private set; }
    }

    /// <summary>
    /// The SSH connection under a session: its state and connect/disconnect events.
    /// </summary>
    public class Ssh
    {
        public delegate void SshConnectedEventHandler(object sender, SshConnectedEventArgs args);
        public delegate void SshDisconnectedEventHandler(object sender, SshDisconnectedEventArgs args);

        public event SshConnectedEventHandler SshConnectedEvent;
        public event SshDisconnectedEventHandler SshDisconnectedEvent;

        internal SshClient Client;

        public bool Connected
        {
            get { return Client != null && Client.IsConnected; }
        }

        internal void RaiseConnected(string host)
        {
            SshConnectedEvent?.Invoke(this, new SshConnectedEventArgs(host));
        }

        internal void RaiseDisconnected(string host)
        {
            SshDisconnectedEvent?.Invoke(this, new SshDisconnectedEventArgs(host));
        }
    }

    /// <summary>
    /// An interactive shell session. Send writes a command line and returns what the terminal
    /// shows up to the next shell prompt: the echoed command line, the output and the prompt line,
    /// separated by CRLF as a PTY sends them.
    /// </summary>
    public class SshSession
    {
        private readonly SshParameters m_parameters;
        private ShellStream m_shell;
        // How long Send waits for the prompt after a command.
        private static readonly TimeSpan s_commandTimeout = TimeSpan.FromSeconds(60);

        public SshSession(string host, string user, string password)
        {
            m_parameters = new SshParameters(host, user, password);
            Ssh = new Ssh();
            ShellPrompt = "#";
            CommandTerminator = "\r\n";
        }

        public Ssh Ssh { get; private set; }
        public string LicenseKey { get; set; }
        public string ShellPrompt { get; set; }
        public string CommandTerminator { get; set; }
        public Stream DebugStream { get; set; }

        /// <summary>
        /// Logs in, opens a shell on a PTY and waits for its first prompt.
        /// </summary>
        public void Connect(long timeoutMs)
        {
            Disconnect();
            try
            {
                var client = new SshClient(m_parameters.ToConnectionInfo(timeoutMs));
                Ssh.Client = client;
                client.Connect();
                // A wide dumb terminal: no line wrapping and no escape sequences in the echo.
                m_shell = client.CreateShellStream("dumb", 4096, 24, 0, 0, 65536);
                if (ReadToPrompt(TimeSpan.FromMilliseconds(timeoutMs > 0 ? timeoutMs : 5000)) == null)
                    throw new SshException("shell prompt '" + ShellPrompt + "' not received");
            }
            catch (SshException)
            {
                Disconnect();
                throw;
            }
            catch (Exception e)
            {
                Disconnect();
                throw new SshException(e.Message, e);
            }
            Ssh.RaiseConnected(m_parameters.Host);
        }

        public void Disconnect()
        {
            bool wasConnected = Ssh.Connected;
            if (m_shell != null)
            {
                m_shell.Dispose();
                m_shell = null;
            }
            if (Ssh.Client != null)
            {
                try { Ssh.Client.Disconnect(); } catch (Exception) { }
                Ssh.Client.Dispose();
                Ssh.Client = null;
            }
            if (wasConnected)
                Ssh.RaiseDisconnected(m_parameters.Host);
        }

        public string Send(string command)
        {
            if (m_shell == null || !Ssh.Connected)
                throw new SshException("not connected");
            // Whatever the shell sent since the last prompt does not belong to this command.
            m_shell.Read();
            // A terminal ends a line with one Enter; CR and LF would each end a line on a PTY,
            // so only the first character of the terminator is sent.
            string terminator = String.IsNullOrEmpty(CommandTerminator) ? "\r" : CommandTerminator.Substring(0, 1);
            m_shell.Write(command + terminator);
            m_shell.Flush();
            string reply = ReadToPrompt(s_commandTimeout);
            if (reply == null)
                throw new SshException("shell prompt '" + ShellPrompt + "' not received");
            return reply;
        }

        /// <summary>
        /// Reads until the text received ends in the shell prompt (and blanks); null on timeout.
        /// </summary>
        private string ReadToPrompt(TimeSpan timeout)
        {
            var prompt = new Regex(Regex.Escape(ShellPrompt) + @"[ \t]*\z");
            return m_shell.Expect(prompt, timeout);
        }
    }
}
