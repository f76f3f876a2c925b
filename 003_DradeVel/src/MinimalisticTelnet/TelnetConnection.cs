using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;

namespace MinimalisticTelnet
{
    /// <summary>
    /// A plain telnet client: sends command lines and returns the text received, answering the
    /// server's option negotiation (only "suppress go ahead" is agreed to).
    /// </summary>
    public class TelnetConnection
    {
        private TcpClient m_tcp;

        public TelnetConnection(string hostname, int port)
        {
            m_tcp = new TcpClient(hostname, port);
        }

        public bool IsConnected
        {
            get { return m_tcp.Connected; }
        }

        public void WriteLine(string cmd)
        {
            Write(cmd + "\n");
        }

        public void Write(string cmd)
        {
            if (!m_tcp.Connected) return;
            // IAC in the data is sent twice
            List<byte> buf = new List<byte>();
            foreach (byte b in Encoding.ASCII.GetBytes(cmd))
            {
                buf.Add(b);
                if (b == (byte)Verbs.IAC) buf.Add(b);
            }
            m_tcp.GetStream().Write(buf.ToArray(), 0, buf.Count);
        }

        /// <summary>
        /// Returns the text received so far (empty if nothing came), after answering any option
        /// negotiation in it.
        /// </summary>
        public string Read()
        {
            if (!m_tcp.Connected) return null;
            StringBuilder sb = new StringBuilder();
            while (m_tcp.Available > 0)
            {
                ParseTelnet(sb);
            }
            return sb.ToString();
        }

        private void ParseTelnet(StringBuilder sb)
        {
            NetworkStream stream = m_tcp.GetStream();
            while (m_tcp.Available > 0)
            {
                int input = stream.ReadByte();
                if (input != (int)Verbs.IAC)
                {
                    sb.Append((char)input);
                    continue;
                }
                int verb = stream.ReadByte();
                if (verb == (int)Verbs.IAC)
                {
                    // a doubled IAC is the data byte 255
                    sb.Append((char)verb);
                    continue;
                }
                if (verb != (int)Verbs.DO && verb != (int)Verbs.DONT && verb != (int)Verbs.WILL && verb != (int)Verbs.WONT)
                {
                    continue;
                }
                int option = stream.ReadByte();
                if (option == -1) break;
                // DONT and WONT need no answer; DO and WILL are agreed to for SGA only
                byte answer;
                if (verb == (int)Verbs.DO)
                {
                    answer = option == (int)Options.SGA ? (byte)Verbs.WILL : (byte)Verbs.WONT;
                }
                else if (verb == (int)Verbs.WILL)
                {
                    answer = option == (int)Options.SGA ? (byte)Verbs.DO : (byte)Verbs.DONT;
                }
                else
                {
                    continue;
                }
                stream.Write(new byte[] { (byte)Verbs.IAC, answer, (byte)option }, 0, 3);
            }
        }
    }
}
