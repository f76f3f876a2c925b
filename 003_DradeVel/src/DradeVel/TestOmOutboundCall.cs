/*
 * Places a SIP test call through the gateway's UDP endpoint and writes a one-line result string.
 * Run builds a SipClient, binds it to a local IPv4 address, sends an INVITE with a fixed audio
 * offer and polls static flags while the library raises request and response events. The two
 * static handlers share client, inviteRequestResponse, stop, gotResponse and testCallResult with
 * Run. The wait ends when a handler sets stop, when no response has arrived after about 3 seconds,
 * or after about 30 seconds.
 */
using System;
using System.Linq;
using System.Management.Automation;
using Independentsoft.Sip;
using Independentsoft.Sip.Sdp;
using Independentsoft.Sip.Responses;
using Independentsoft.Sip.Headers;
using System.Net;
using System.Threading;
using System.Net.Sockets;
using ZendaBex;

namespace DradeVel
{
    [Cmdlet(VerbsDiagnostic.Test, "OmOutboundCall")]
    public class TestOmOutboundCall : ZenriliaCmdlet
    {
        /// <summary>
        /// Static so the static event handlers can reach them. Run resets client, stop, gotResponse
        /// and testCallResult before sending the INVITE; inviteRequestResponse is set only when
        /// Invite returns.
        /// </summary>
        private static SipClient client;
        private static RequestResponse inviteRequestResponse;
        private static bool stop;
        private static bool gotResponse;
        private static string testCallResult;

        private string _TargetNumber;
        private string _CallerNumber = "0";
        private string _LocalIp;

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 1, Mandatory = true, ValueFromPipelineByPropertyName = true, HelpMessage = "Target phone number.")]
        public string TargetNumber
        {
            get { return _TargetNumber; }
            set { _TargetNumber = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 2, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Caller number (optional).")]
        public string CallerNumber
        {
            get { return _CallerNumber; }
            set { _CallerNumber = value; }
        }

        [ValidateNotNullOrEmpty]
        [Parameter(Position = 3, Mandatory = false, ValueFromPipelineByPropertyName = true, HelpMessage = "Local IPv4-Address to bind the local SIP endpoint to. (Not optional if client has more than 1 IPv4 Address).")]
        public string LocalIp
        {
            get { return _LocalIp; }
            set { _LocalIp = value; }
        }

        public TestOmOutboundCall()
        {
        }

        public override void Run()
        {
            client = new SipClient();
            client.ReceiveRequest += new ReceiveRequestEventHandler(OnReceiveRequest);
            client.ReceiveResponse += new ReceiveResponseEventHandler(OnReceiveResponse);
            // Stays the result if the wait ends without any handler setting stop.
            testCallResult = "No Connection";


            IPAddress ipAddress;
            // Bind the local SIP-Endpoint to the provided IPv4-address.
            if (!string.IsNullOrEmpty(_LocalIp))
            {
                ipAddress = null;
                if (IPAddress.TryParse(_LocalIp, out ipAddress))
                {
                    // Port 0 leaves the port choice to the socket layer. An unparsable LocalIp is
                    // ignored, and the DNS fallback below applies.
                    client.LocalIPEndPoint = new IPEndPoint(ipAddress, 0);
                }
            }
            IPHostEntry entry;
            int entryCount;
            if (client.LocalIPEndPoint == null)
            {
                // Takes the first IPv4 address the host name resolves to; if there is none,
                // LocalIPEndPoint stays null.
                entry = Dns.GetHostEntry(Dns.GetHostName());
                for (entryCount = 0; entryCount < entry.AddressList.GetLength(0); entryCount++)
                {
                    if (entry.AddressList[entryCount].AddressFamily == AddressFamily.InterNetwork)
                    {
                        client.LocalIPEndPoint = new IPEndPoint(entry.AddressList[entryCount], 0);
                        break;
                    }
                }
            }


            client.Protocol = Independentsoft.Sip.ProtocolType.Udp;

            string ipAddressMg2000 = null;
            string portMg2000 = null;
            zenrilia.GetUdpConnection(out ipAddressMg2000, out portMg2000);
            int portMg = 5066;
            // TryParse sets portMg to 0 on failure, so the else branch repeats 5066 explicitly
            // instead of relying on the initializer.
            if (int.TryParse(portMg2000, out portMg))
            {
                client.RemoteIPEndPoint = new IPEndPoint(IPAddress.Parse(ipAddressMg2000), portMg);
            }
            else
            {
                client.RemoteIPEndPoint = new IPEndPoint(IPAddress.Parse(ipAddressMg2000), 5066);
            }
            client.Timeout = 60000;
            client.Bind();

            SessionDescription sessionDescription = new SessionDescription();
            sessionDescription.Version = 0;
            Owner owner = new Owner();
            owner.Username = "OM-SBA-Tester";
            owner.SessionID = 16264;
            owner.Version = 18299;
            owner.Address = "0.0.0.0";
            sessionDescription.Owner = owner;
            sessionDescription.Name = "SIP Call";
            Connection connection = new Connection();
            connection.Address = "0.0.0.0";
            sessionDescription.Connection = connection;

            Time time = new Time(0, 0);
            sessionDescription.Time.Add(time);

            Media media = new Media();
            media.Type = "audio";
            media.Port = 25282;
            media.TransportProtocol = "RTP/AVP";
            media.MediaFormats.Add("0");
            media.MediaFormats.Add("101");
            media.Attributes.Add("rtpmap", "0 pcmu/8000");
            media.Attributes.Add("rtpmap", "101 telephone-event/8000");
            media.Attributes.Add("fmtp", "101 0-11");
            sessionDescription.Media.Add(media);

            stop = false;
            gotResponse = false;

            // A value without a colon gets the sip: scheme. For example, TargetNumber 123 becomes
            // sip:123 and is addressed as sip:123@ followed by the remote address and port.
            if (!_CallerNumber.Contains(":"))
            {
                _CallerNumber = "sip:" + _CallerNumber;
            }
            if (!_TargetNumber.Contains(":"))
            {
                _TargetNumber = "sip:" + _TargetNumber;
            }
            // inviteRequestResponse is assigned only after Invite returns, so a failure response
            // handled earlier takes the branch that sends no ACK.
            inviteRequestResponse = client.Invite(_CallerNumber + "@" + client.LocalIPEndPoint.ToString(),
                _TargetNumber + "@" + client.RemoteIPEndPoint.ToString(),
                "sip:Testcall@" + client.LocalIPEndPoint.ToString(), sessionDescription);
            // wait up to 30s for the test call to end
            int seconds = 300;
            while (!stop && seconds-- > 0)
            {
                // seconds counts 100 ms ticks and drops below 270 after about 30 sleeps. A call
                // with no response of any kind therefore gives up after roughly 3 seconds instead
                // of 30.
                if (seconds < 270 && !gotResponse)
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // Disconnect runs on every exit from the loop, before the result is written.
            client.Disconnect();

            WriteObject(testCallResult);
        }

        /// <summary>
        /// Answers an incoming INVITE that carries an SDP body with Trying and Ringing but never
        /// accepts it. A BYE ends the test with "OK", and other requests go to AcceptRequest.
        /// </summary>
        private static void OnReceiveRequest(object sender, RequestEventArgs e)
        {
            if (e.Request.Method == SipMethod.Invite && e.Request.SessionDescription != null)
            {
                Trying trying = new Trying();
                client.SendResponse(trying, e.Request);

                Ringing ringing = new Ringing();
                client.SendResponse(ringing, e.Request);
            }
            else if (e.Request.Method == SipMethod.Bye)
            {
                OK ok = new OK();
                client.SendResponse(ok, e.Request);
                testCallResult = "OK";
                stop = true;
            }
            else
            {
                client.AcceptRequest(e.Request);
            }
        }

        /// <summary>
        /// Any response, even a provisional one, sets gotResponse and so disarms the 3-second
        /// cutoff. Only status 200 or a code of 400 and above stops the wait.
        /// </summary>
        private static void OnReceiveResponse(object sender, ResponseEventArgs e)
        {
            gotResponse = true;
            // Failure codes are acknowledged against the INVITE transaction when it is known, and
            // the status code becomes the result, for example "Response 486 received.".
            if (e.Response.StatusCode >= 400 && inviteRequestResponse != null)
            {
                client.Ack(inviteRequestResponse);
                testCallResult = string.Format("Response {0} received.", e.Response.StatusCode);
                stop = true;
            }
            else if (e.Response.StatusCode >= 400 && inviteRequestResponse == null)
            {
                testCallResult = string.Format("Response {0} received.", e.Response.StatusCode);
                stop = true;
            }
            // A 200 is acknowledged on the response itself and reported as success; other 2xx and
            // 3xx codes leave the loop running.
            if (e.Response.StatusCode == 200)
            {
                client.Ack(e.Response);
                testCallResult = "Testcall succeeded";
                stop = true;
            }
        }
    }
}
