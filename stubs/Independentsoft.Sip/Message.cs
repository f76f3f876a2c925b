// Stand-in for the message classes of Independentsoft.Sip (Request, Response, SipMethod,
// RequestResponse, Headers.Header) and Independentsoft.Sip.Responses (Trying, Ringing, OK): SIP
// messages (RFC 3261) as text on the wire and back.
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Independentsoft.Sip.Headers;
using Independentsoft.Sip.Sdp;

namespace Independentsoft.Sip.Headers
{
    public class Header
    {
        public Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }
    }
}

namespace Independentsoft.Sip
{
    public enum SipMethod
    {
        Invite,
        Ack,
        Bye,
        Cancel,
        Options,
        Register,
        Info,
        Notify,
        Other
    }

    /// <summary>
    /// Start line, headers and body of a SIP message.
    /// </summary>
    public abstract class Message
    {
        private static readonly Dictionary<string, string> s_compact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "v", "Via" }, { "f", "From" }, { "t", "To" }, { "i", "Call-ID" }, { "m", "Contact" }, { "l", "Content-Length" }, { "c", "Content-Type" }
        };

        protected Message()
        {
            Headers = new List<Header>();
        }

        public List<Header> Headers { get; private set; }
        public string Body { get; set; }

        /// <summary>The address the message came from (received messages only).</summary>
        public IPEndPoint Source { get; internal set; }

        public SessionDescription SessionDescription
        {
            get
            {
                string type = this["Content-Type"];
                if (String.IsNullOrEmpty(Body) || type == null || !type.StartsWith("application/sdp", StringComparison.OrdinalIgnoreCase))
                    return null;
                return SessionDescription.Parse(Body);
            }
            set
            {
                Remove("Content-Type");
                if (value == null)
                {
                    Body = null;
                    return;
                }
                Headers.Add(new Header("Content-Type", "application/sdp"));
                Body = value.ToString();
            }
        }

        /// <summary>The first header of this name, or null.</summary>
        public string this[string name]
        {
            get
            {
                foreach (Header h in Headers)
                    if (String.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase))
                        return h.Value;
                return null;
            }
            set
            {
                Remove(name);
                if (value != null)
                    Headers.Add(new Header(name, value));
            }
        }

        public void Remove(string name)
        {
            Headers.RemoveAll(h => String.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        protected abstract string StartLine();

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(StartLine()).Append("\r\n");
            foreach (Header h in Headers)
                if (!String.Equals(h.Name, "Content-Length", StringComparison.OrdinalIgnoreCase))
                    sb.Append(h.Name).Append(": ").Append(h.Value).Append("\r\n");
            string body = Body ?? "";
            sb.Append("Content-Length: ").Append(Encoding.UTF8.GetByteCount(body)).Append("\r\n\r\n");
            sb.Append(body);
            return sb.ToString();
        }

        /// <summary>Reads a request or a response from its text.</summary>
        public static Message Parse(string text)
        {
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = end < 0 ? text : text.Substring(0, end);
            string body = end < 0 ? "" : text.Substring(end + 4);
            string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] start = lines[0].Split(new[] { ' ' }, 3);
            Message message;
            if (start[0].StartsWith("SIP/", StringComparison.Ordinal))
                message = new Response(int.Parse(start[1]), start.Length > 2 ? start[2] : "");
            else
                message = new Request(ToMethod(start[0]), start.Length > 1 ? start[1] : "") { MethodName = start[0] };
            for (int i = 1; i < lines.Length; i++)
            {
                int colon = lines[i].IndexOf(':');
                if (colon <= 0)
                    continue;
                string name = lines[i].Substring(0, colon).Trim();
                string mapped;
                if (s_compact.TryGetValue(name, out mapped))
                    name = mapped;
                message.Headers.Add(new Header(name, lines[i].Substring(colon + 1).Trim()));
            }
            message.Body = body;
            return message;
        }

        internal static SipMethod ToMethod(string name)
        {
            SipMethod method;
            return Enum.TryParse(name, true, out method) ? method : SipMethod.Other;
        }
    }

    public class Request : Message
    {
        public Request(SipMethod method, string uri)
        {
            Method = method;
            MethodName = method.ToString().ToUpperInvariant();
            Uri = uri;
        }

        public SipMethod Method { get; private set; }
        internal string MethodName { get; set; }
        public string Uri { get; set; }

        protected override string StartLine()
        {
            return MethodName + " " + Uri + " SIP/2.0";
        }
    }

    public class Response : Message
    {
        public Response(int statusCode, string reasonPhrase)
        {
            StatusCode = statusCode;
            ReasonPhrase = reasonPhrase;
        }

        public int StatusCode { get; private set; }
        public string ReasonPhrase { get; private set; }

        protected override string StartLine()
        {
            return "SIP/2.0 " + StatusCode + " " + ReasonPhrase;
        }
    }

    /// <summary>
    /// A request and the final response it got (null when none came in time).
    /// </summary>
    public class RequestResponse
    {
        public RequestResponse(Request request, Response response)
        {
            Request = request;
            Response = response;
        }

        public Request Request { get; private set; }
        public Response Response { get; internal set; }
    }
}

namespace Independentsoft.Sip.Responses
{
    public class Trying : Response
    {
        public Trying() : base(100, "Trying") { }
    }

    public class Ringing : Response
    {
        public Ringing() : base(180, "Ringing") { }
    }

    public class OK : Response
    {
        public OK() : base(200, "OK") { }
    }
}
