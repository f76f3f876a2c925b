// Stand-in for the SIP side of UCMA's CollaborationPlatform: the Lync server hands calls to a trusted
// application over SIP. This listener takes SIP requests over TCP on the platform's port
// (127.0.0.1): an INVITE becomes an incoming call (CallReceivedEventArgs with the request's
// headers, body, To, remote participant and Replaces) handed to the delegate registered on the
// user endpoint whose owner URI is the To, else on the application endpoint; its Decline code, or
// 200 once its back-to-back call is established, goes back as the response. BYE ends a call and
// REFER raises TransferReceived on it, both found by Call-ID.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    internal sealed class SipIntake
    {
        // Header names UCMA hands on in upper case; others keep the spelling of the request.
        private static readonly string[] s_knownHeaders = { "VIA", "FROM", "TO", "CALL-ID", "CSEQ", "CONTACT", "MAX-FORWARDS",
            "CONTENT-TYPE", "CONTENT-LENGTH", "USER-AGENT", "ALLOW", "SUPPORTED", "REQUIRE", "HISTORY-INFO", "REPLACES",
            "RECORD-ROUTE", "ROUTE", "P-ASSERTED-IDENTITY", "REFERRED-BY", "REFER-TO", "EXPIRES" };

        private readonly CollaborationPlatform m_platform;
        private readonly TcpListener m_listener;

        internal SipIntake(CollaborationPlatform platform, int port)
        {
            m_platform = platform;
            // Plain TCP on the loopback address only, whereas a UCMA trusted application takes the
            // server's SIP traffic over mutual TLS.
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "SipIntake" }.Start();
        }

        internal void Stop()
        {
            m_listener.Stop();
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = m_listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // the listener was stopped
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    string requestLine;
                    while ((requestLine = ReadLine(stream)) != null)
                    {
                        if (requestLine.Length == 0) continue;
                        var headers = new List<SignalingHeader>();
                        string line;
                        while (!string.IsNullOrEmpty(line = ReadLine(stream)))
                        {
                            int colon = line.IndexOf(':');
                            if (colon <= 0) continue;
                            string name = line.Substring(0, colon).Trim();
                            // Compact header forms, such as i for Call-ID, are kept as written, so
                            // Value never finds them under their full names as a SIP stack would.
                            if (s_knownHeaders.Contains(name.ToUpperInvariant())) name = name.ToUpperInvariant();
                            headers.Add(new SignalingHeader(name, line.Substring(colon + 1).Trim()));
                        }
                        int length;
                        int.TryParse(Value(headers, "CONTENT-LENGTH"), out length);
                        byte[] body = new byte[length];
                        for (int read = 0; read < length; )
                        {
                            int n = stream.Read(body, read, length - read);
                            if (n <= 0) return;
                            read += n;
                        }
                        string[] parts = requestLine.Split(' ');
                        int code = Handle(parts[0], parts.Length > 1 ? parts[1] : "", headers, Encoding.UTF8.GetString(body));
                        if (code > 0)
                        {
                            byte[] response = Encoding.UTF8.GetBytes(Response(code, headers, (IPEndPoint)m_listener.LocalEndpoint));
                            stream.Write(response, 0, response.Length);
                        }
                    }
                }
                catch (Exception ex)
                {
                    CompletedAsyncResult.Log("SIP intake: " + ex.Message);
                }
            }
        }

        /// <summary>Handles one request; returns the response code, 0 for none (ACK).</summary>
        private int Handle(string method, string requestUri, List<SignalingHeader> headers, string body)
        {
            string callId = Value(headers, "CALL-ID");
            switch (method)
            {
                case "INVITE":
                    return Invite(requestUri, headers, body);
                case "ACK":
                    return 0;
                case "BYE":
                    {
                        Call call = m_platform.FindCall(callId);
                        if (call == null) return 481;
                        call.BeginTerminate(null, null);
                        return 200;
                    }
                case "REFER":
                    {
                        var call = m_platform.FindCall(callId) as AudioVideoCall;
                        if (call == null) return 481;
                        call.RaiseTransferReceived(new AudioVideoCallTransferReceivedEventArgs(Uri(Value(headers, "REFER-TO")),
                            Uri(Value(headers, "REFERRED-BY")), new Conversation(call.Conversation.Endpoint)));
                        // No NOTIFY on the transfer's progress follows this 202, though SIP has
                        // the recipient of a REFER report the outcome that way.
                        return 202;
                    }
                default:
                    return 501;
            }
        }

        private int Invite(string requestUri, List<SignalingHeader> headers, string body)
        {
            string from = Value(headers, "FROM"), to = Value(headers, "TO"), pai = Value(headers, "P-ASSERTED-IDENTITY");
            string toUri = Uri(to);
            List<LocalEndpoint> endpoints = m_platform.Endpoints.Where(ep => ep.State == LocalEndpointState.Established).ToList();
            LocalEndpoint endpoint = endpoints.OfType<UserEndpoint>().FirstOrDefault(ep => string.Equals(Uri(ep.OwnerUri), toUri, StringComparison.OrdinalIgnoreCase))
                ?? (LocalEndpoint)endpoints.OfType<ApplicationEndpoint>().FirstOrDefault();
            if (endpoint == null) return 404;

            string displayName = DisplayName(pai) ?? DisplayName(from);
            string phoneUri = Uri(pai) != null && Uri(pai).StartsWith("tel:") ? Uri(pai) : null;
            var remote = new ConversationParticipant(Uri(from), phoneUri, displayName);
            var requestData = new SipRequestData(headers, body, new FromToHeader(toUri, DisplayName(to)));
            string replaces = Value(headers, "REPLACES");
            // Only the Call-ID part of Replaces is matched; the to-tag and from-tag, which SIP
            // also requires to match the replaced dialog, are ignored.
            Call toReplace = replaces == null ? null : m_platform.FindCall(replaces.Split(';')[0].Trim());
            string transferredBy = Uri(Value(headers, "REFERRED-BY"));

            Call call = null;
            bool delivered;
            try
            {
                if (body.Contains("m=message"))
                {
                    var im = new InstantMessagingCall(new Conversation(endpoint));
                    call = Prepare(im, headers, remote);
                    delivered = endpoint.DeliverIncomingCall(new CallReceivedEventArgs<InstantMessagingCall>(im, requestData, remote, toReplace as InstantMessagingCall, transferredBy));
                }
                else
                {
                    var av = new AudioVideoCall(new Conversation(endpoint));
                    call = Prepare(av, headers, remote);
                    delivered = endpoint.DeliverIncomingCall(new CallReceivedEventArgs<AudioVideoCall>(av, requestData, remote, toReplace as AudioVideoCall, transferredBy));
                }
            }
            catch (Exception ex)
            {
                CompletedAsyncResult.Log("INVITE " + requestUri + ": the incoming-call delegate threw " + ex);
                return 500;
            }
            int code = !delivered ? 480
                : call.DeclineCode.HasValue ? call.DeclineCode.Value
                : call.State == CallState.Established ? 200
                : call.State == CallState.Terminated || call.State == CallState.Terminating ? 487
                : 408;
            CompletedAsyncResult.Log("INVITE " + requestUri + " from " + remote.Uri + " to " + toUri + " at " + endpoint.OwnerUri + ": answered " + code);
            return code;
        }

        /// <summary>An incoming call's original destination starts as its remote participant (the caller).</summary>
        private static Call Prepare(Call call, List<SignalingHeader> headers, ConversationParticipant remote)
        {
            call.CallId = Value(headers, "CALL-ID") ?? call.CallId;
            call.OriginalDestinationUri = remote.Uri;
            call.RemoteEndpoint = new ParticipantEndpoint(remote);
            call.SetState(CallState.Incoming, null);
            return call;
        }

        /// <summary>
        /// Every response carries Content-Length 0, so a 200 to an INVITE has no SDP answer.
        /// Record-Route headers are not copied into a 2xx either, though a SIP user agent answering
        /// an INVITE sends both.
        /// </summary>
        private static string Response(int code, List<SignalingHeader> headers, IPEndPoint local)
        {
            var sb = new StringBuilder("SIP/2.0 " + code + " " + Reason(code) + "\r\n");
            foreach (SignalingHeader h in headers.Where(h => h.Name == "VIA"))
            {
                sb.Append("Via: " + h.GetValue() + "\r\n");
            }
            string to = Value(headers, "TO") ?? "";
            sb.Append("From: " + Value(headers, "FROM") + "\r\n");
            sb.Append("To: " + to + (to.Contains(";tag=") ? "" : ";tag=" + Math.Abs(to.GetHashCode())) + "\r\n");
            sb.Append("Call-ID: " + Value(headers, "CALL-ID") + "\r\n");
            sb.Append("CSeq: " + Value(headers, "CSEQ") + "\r\n");
            if (code / 100 == 2)
            {
                sb.Append("Contact: <sip:" + local.Address + ":" + local.Port + ";transport=tcp>\r\n");
            }
            sb.Append("Content-Length: 0\r\n\r\n");
            return sb.ToString();
        }

        private static string Reason(int code)
        {
            switch (code)
            {
                case 200: return "OK";
                case 202: return "Accepted";
                case 403: return "Forbidden";
                case 404: return "Not Found";
                case 408: return "Request Timeout";
                case 480: return "Temporarily Unavailable";
                case 481: return "Call/Transaction Does Not Exist";
                case 487: return "Request Terminated";
                case 488: return "Not Acceptable Here";
                case 500: return "Server Internal Error";
                case 501: return "Not Implemented";
                case 603: return "Decline";
                default: return "Response";
            }
        }

        private static string Value(List<SignalingHeader> headers, string name)
        {
            SignalingHeader h = headers.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            return h == null ? null : h.GetValue();
        }

        /// <summary>The URI of a name-addr ("Name" &lt;uri&gt;;tag=..) or of a plain URI, without parameters after &gt;.</summary>
        internal static string Uri(string nameAddr)
        {
            if (string.IsNullOrEmpty(nameAddr)) return null;
            int lt = nameAddr.IndexOf('<'), gt = nameAddr.IndexOf('>');
            if (lt >= 0 && gt > lt) return nameAddr.Substring(lt + 1, gt - lt - 1).Trim();
            int semi = nameAddr.IndexOf(';');
            return (semi >= 0 ? nameAddr.Substring(0, semi) : nameAddr).Trim();
        }

        private static string DisplayName(string nameAddr)
        {
            if (string.IsNullOrEmpty(nameAddr)) return null;
            int lt = nameAddr.IndexOf('<');
            string name = lt > 0 ? nameAddr.Substring(0, lt).Trim().Trim('"') : null;
            return string.IsNullOrEmpty(name) ? null : name;
        }

        private static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)b);
            }
            return bytes.Count > 0 ? Encoding.UTF8.GetString(bytes.ToArray()) : null;
        }
    }
}
