// Stand-in for Independentsoft.Sip.SipClient: a SIP user agent (RFC 3261) over a UDP socket. It
// sends an INVITE and waits for its final response, ACKs, answers requests, and raises an event for
// every request and response that comes in.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Independentsoft.Sip.Sdp;

namespace Independentsoft.Sip
{
    public enum ProtocolType
    {
        Udp,
        Tcp
    }

    public class RequestEventArgs : EventArgs
    {
        public RequestEventArgs(Request request) { Request = request; }
        public Request Request { get; private set; }
    }

    public class ResponseEventArgs : EventArgs
    {
        public ResponseEventArgs(Response response) { Response = response; }
        public Response Response { get; private set; }
    }

    public delegate void ReceiveRequestEventHandler(object sender, RequestEventArgs e);
    public delegate void ReceiveResponseEventHandler(object sender, ResponseEventArgs e);

    public class SipClient
    {
        private static readonly Random s_random = new Random();
        private UdpClient m_socket;
        private Thread m_receiver;
        private Request m_invite;
        private Response m_inviteFinal;
        private readonly ManualResetEvent m_inviteDone = new ManualResetEvent(false);
        private readonly string m_localTag = NewToken();

        public event ReceiveRequestEventHandler ReceiveRequest;
        public event ReceiveResponseEventHandler ReceiveResponse;

        public SipClient()
        {
            Protocol = ProtocolType.Udp;
            Timeout = 30000;
        }

        public IPEndPoint LocalIPEndPoint { get; set; }
        public IPEndPoint RemoteIPEndPoint { get; set; }
        public ProtocolType Protocol { get; set; }
        /// <summary>Milliseconds Invite waits for a final response.</summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Opens the UDP socket on LocalIPEndPoint (port 0 takes a free one) and starts receiving.
        /// </summary>
        public void Bind()
        {
            // TCP is refused with NotSupportedException in this stub, although the SipClient of
            // Independentsoft.Sip also works over TCP.
            if (Protocol != ProtocolType.Udp)
                throw new NotSupportedException("only UDP");
            m_socket = new UdpClient(LocalIPEndPoint ?? new IPEndPoint(IPAddress.Any, 0));
            LocalIPEndPoint = (IPEndPoint)m_socket.Client.LocalEndPoint;
            m_receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "SipClient" };
            m_receiver.Start();
        }

        /// <summary>
        /// Sends an INVITE to RemoteIPEndPoint and waits up to Timeout for its final response.
        /// </summary>
        public RequestResponse Invite(string from, string to, string contact, SessionDescription sdp)
        {
            var invite = new Request(SipMethod.Invite, Bare(to));
            invite["Via"] = "SIP/2.0/UDP " + LocalIPEndPoint + ";branch=z9hG4bK" + NewToken() + ";rport";
            invite["Max-Forwards"] = "70";
            invite["From"] = "<" + Bare(from) + ">;tag=" + m_localTag;
            invite["To"] = "<" + Bare(to) + ">";
            invite["Call-ID"] = NewToken() + "@" + LocalIPEndPoint.Address;
            invite["CSeq"] = "1 INVITE";
            invite["Contact"] = "<" + Bare(contact) + ">";
            invite.SessionDescription = sdp;
            m_inviteFinal = null;
            m_inviteDone.Reset();
            m_invite = invite;
            Send(invite, RemoteIPEndPoint);
            m_inviteDone.WaitOne(Timeout);
            return new RequestResponse(invite, m_inviteFinal);
        }

        /// <summary>ACK for a non-2xx final response to an INVITE (same transaction).</summary>
        public void Ack(RequestResponse requestResponse)
        {
            Request invite = requestResponse.Request;
            Response final = requestResponse.Response ?? m_inviteFinal;
            var ack = new Request(SipMethod.Ack, invite.Uri);
            ack["Via"] = invite["Via"];
            ack["Max-Forwards"] = "70";
            ack["From"] = invite["From"];
            ack["To"] = final != null ? final["To"] : invite["To"];
            ack["Call-ID"] = invite["Call-ID"];
            ack["CSeq"] = CSeqNumber(invite) + " ACK";
            Send(ack, RemoteIPEndPoint);
        }

        /// <summary>ACK for a 2xx response: a new transaction to the remote target.</summary>
        public void Ack(Response response)
        {
            string contact = response["Contact"];
            var ack = new Request(SipMethod.Ack, contact != null ? Bare(contact) : Bare(response["To"]));
            ack["Via"] = "SIP/2.0/UDP " + LocalIPEndPoint + ";branch=z9hG4bK" + NewToken() + ";rport";
            ack["Max-Forwards"] = "70";
            ack["From"] = response["From"];
            ack["To"] = response["To"];
            ack["Call-ID"] = response["Call-ID"];
            ack["CSeq"] = CSeqNumber(response) + " ACK";
            Send(ack, RemoteIPEndPoint);
        }

        /// <summary>Sends response as the answer to request, back to where request came from.</summary>
        public void SendResponse(Response response, Request request)
        {
            response.Remove("Via");
            foreach (Headers.Header h in request.Headers)
                if (String.Equals(h.Name, "Via", StringComparison.OrdinalIgnoreCase))
                    response.Headers.Add(new Headers.Header("Via", h.Value));
            response["From"] = request["From"];
            string toHeader = request["To"];
            if (toHeader != null && toHeader.IndexOf(";tag=", StringComparison.OrdinalIgnoreCase) < 0 && response.StatusCode > 100)
                toHeader += ";tag=" + m_localTag;
            response["To"] = toHeader;
            response["Call-ID"] = request["Call-ID"];
            response["CSeq"] = request["CSeq"];
            if (request.Method == SipMethod.Invite && response.StatusCode > 100 && response.StatusCode < 300)
                response["Contact"] = "<sip:" + LocalIPEndPoint + ">";
            Send(response, request.Source ?? RemoteIPEndPoint);
        }

        /// <summary>Answers a request with 200 OK.</summary>
        public void AcceptRequest(Request request)
        {
            SendResponse(new Responses.OK(), request);
        }

        /// <summary>Closes the socket.</summary>
        public void Disconnect()
        {
            if (m_socket != null)
            {
                m_socket.Close();
                m_socket = null;
            }
            m_inviteDone.Set();
        }

        private void Send(Message message, IPEndPoint to)
        {
            byte[] data = Encoding.UTF8.GetBytes(message.ToString());
            m_socket.Send(data, data.Length, to);
        }

        private void ReceiveLoop()
        {
            UdpClient socket = m_socket;
            while (true)
            {
                Message message;
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try
                {
                    byte[] data = socket.Receive(ref from);
                    if (m_socket != socket)
                        return;
                    if (data.Length == 0)
                        continue;
                    message = Message.Parse(Encoding.UTF8.GetString(data));
                }
                catch (SocketException)
                {
                    return;
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (FormatException)
                {
                    continue;
                }
                message.Source = from;
                var response = message as Response;
                if (response != null)
                {
                    bool inviteFinal = m_invite != null && response.StatusCode >= 200
                        && response["Call-ID"] == m_invite["Call-ID"] && response["CSeq"] != null && response["CSeq"].EndsWith("INVITE");
                    if (inviteFinal && response.StatusCode >= 300)
                        Ack(new RequestResponse(m_invite, response));
                    ReceiveResponse?.Invoke(this, new ResponseEventArgs(response));
                    if (inviteFinal && m_inviteFinal == null)
                    {
                        m_inviteFinal = response;
                        m_inviteDone.Set();
                    }
                }
                else if (((Request)message).Method != SipMethod.Ack)
                {
                    ReceiveRequest?.Invoke(this, new RequestEventArgs((Request)message));
                }
            }
        }

        private static string CSeqNumber(Message message)
        {
            string cseq = message["CSeq"] ?? "1";
            return cseq.Split(' ')[0];
        }

        /// <summary>The URI of a name-addr ("Name &lt;sip:x&gt;;tag=y" gives "sip:x").</summary>
        private static string Bare(string address)
        {
            int lt = address.IndexOf('<');
            int gt = address.IndexOf('>');
            if (lt >= 0 && gt > lt)
                return address.Substring(lt + 1, gt - lt - 1);
            int semi = address.IndexOf(';');
            return semi >= 0 ? address.Substring(0, semi) : address;
        }

        private static string NewToken()
        {
            lock (s_random)
                return s_random.Next().ToString("x8") + s_random.Next().ToString("x8");
        }
    }
}
