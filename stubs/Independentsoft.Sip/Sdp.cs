// Stand-in for Independentsoft.Sip.Sdp: an SDP session description (RFC 4566) with the fields
// Test-OmOutboundCall sets, written out as SDP text and read back from a message body.
using System;
using System.Collections.Generic;
using System.Text;

namespace Independentsoft.Sip.Sdp
{
    public class Owner
    {
        public string Username { get; set; }
        public long SessionID { get; set; }
        public long Version { get; set; }
        public string Address { get; set; }
    }

    public class Connection
    {
        public string Address { get; set; }
    }

    public class Time
    {
        public Time(long start, long stop)
        {
            Start = start;
            Stop = stop;
        }

        public long Start { get; private set; }
        public long Stop { get; private set; }
    }

    public class Attribute
    {
        public Attribute(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class AttributeList : List<Attribute>
    {
        public void Add(string name, string value)
        {
            Add(new Attribute(name, value));
        }
    }

    public class Media
    {
        public Media()
        {
            MediaFormats = new List<string>();
            Attributes = new AttributeList();
        }

        public string Type { get; set; }
        public int Port { get; set; }
        public string TransportProtocol { get; set; }
        public List<string> MediaFormats { get; private set; }
        public AttributeList Attributes { get; private set; }
    }

    /// <summary>
    /// A session description: v=, o=, s=, c=, t= and m= lines with their a= attributes.
    /// </summary>
    public class SessionDescription
    {
        public SessionDescription()
        {
            Time = new List<Time>();
            Media = new List<Media>();
        }

        public int Version { get; set; }
        public Owner Owner { get; set; }
        public string Name { get; set; }
        public Connection Connection { get; set; }
        public List<Time> Time { get; private set; }
        public List<Media> Media { get; private set; }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append("v=").Append(Version).Append("\r\n");
            if (Owner != null)
                sb.AppendFormat("o={0} {1} {2} IN IP4 {3}\r\n", Owner.Username, Owner.SessionID, Owner.Version, Owner.Address);
            sb.Append("s=").Append(Name ?? "-").Append("\r\n");
            if (Connection != null)
                sb.AppendFormat("c=IN IP4 {0}\r\n", Connection.Address);
            foreach (Time t in Time)
                sb.AppendFormat("t={0} {1}\r\n", t.Start, t.Stop);
            foreach (Media m in Media)
            {
                sb.AppendFormat("m={0} {1} {2} {3}\r\n", m.Type, m.Port, m.TransportProtocol, String.Join(" ", m.MediaFormats));
                foreach (Attribute a in m.Attributes)
                    sb.Append("a=").Append(a.Name).Append(a.Value == null ? "" : ":" + a.Value).Append("\r\n");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads SDP text; lines it does not know are skipped.
        /// </summary>
        public static SessionDescription Parse(string text)
        {
            var sd = new SessionDescription();
            Media media = null;
            foreach (string raw in text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (raw.Length < 2 || raw[1] != '=')
                    continue;
                string value = raw.Substring(2);
                string[] f = value.Split(' ');
                switch (raw[0])
                {
                    case 'v':
                        sd.Version = int.Parse(value);
                        break;
                    case 'o':
                        if (f.Length >= 6)
                            sd.Owner = new Owner { Username = f[0], SessionID = long.Parse(f[1]), Version = long.Parse(f[2]), Address = f[5] };
                        break;
                    case 's':
                        sd.Name = value;
                        break;
                    case 'c':
                        if (f.Length >= 3)
                            sd.Connection = new Connection { Address = f[2] };
                        break;
                    case 't':
                        if (f.Length >= 2)
                            sd.Time.Add(new Time(long.Parse(f[0]), long.Parse(f[1])));
                        break;
                    case 'm':
                        if (f.Length >= 3)
                        {
                            media = new Media { Type = f[0], Port = int.Parse(f[1].Split('/')[0]), TransportProtocol = f[2] };
                            for (int i = 3; i < f.Length; i++)
                                media.MediaFormats.Add(f[i]);
                            sd.Media.Add(media);
                        }
                        break;
                    case 'a':
                        if (media != null)
                        {
                            int colon = value.IndexOf(':');
                            if (colon < 0)
                                media.Attributes.Add(value, null);
                            else
                                media.Attributes.Add(value.Substring(0, colon), value.Substring(colon + 1));
                        }
                        break;
                }
            }
            return sd;
        }
    }
}
