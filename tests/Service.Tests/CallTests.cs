/*
 * Runs the service program in the test process and drives it with raw SIP requests over TCP. The
 * constructor resets the static licence and default-user state, picks a free port, builds the
 * program with two users and sets it as the global program. Each test then adjusts settings before
 * calling Start. Start registers the test as a trace listener first, so every trace line the
 * program writes lands in m_trace, where Traced filters it. Assertions check response codes,
 * traced outgoing legs and presence publications, or the users' presence state. Dispose removes
 * the listener and disposes the program.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using LANRORIA.Lync.OMSip2Lync;
using LANRORIA.Lync.OMSip2Lync.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// The service's call jobs: the program is started as Main starts it (behind the licence check,
    /// whose values each test sets), and calls reach it as SIP requests over TCP on the platform's
    /// port; published presence, routing and outgoing legs are read from the platform's trace.
    /// </summary>
    [Collection("service")]
    public class CallTests : TraceListener
    {
        /// <summary>
        /// A minimal SDP offer with a single audio stream. Offers without an audio stream get 488
        /// in the tests below.
        /// </summary>
        const string Sdp = "v=0\r\nc=IN IP4 127.0.0.1\r\nm=audio 4000 RTP/AVP 0\r\n";
        /// <summary>
        /// Requests carrying this User-Agent header are the calls the tests send as coming from the
        /// gateway.
        /// </summary>
        const string Gateway = "User-Agent: Priroza electronic OfficeMaster";
        /// <summary>
        /// The listener can be called from other threads while Traced reads, so both lock this
        /// list.
        /// </summary>
        readonly List<string> m_trace = new List<string>();
        readonly OMSip2LyncProgram m_program;
        readonly ComputedUser m_alice, m_bob;

        public CallTests()
        {
            ServiceSetup.Ensure();
            // These statics outlive a test, so each test starts with no default user, no free
            // licence, an enabled licence and a date limit 30 days ahead.
            DefaultUser.GlobalDefaultUserSettings = null;
            Helper.LicenseFree = null;
            Helper.LicenseEnabled = true;
            Helper.LicenseDateLimit = DateTime.Today.AddDays(30);
            // Send connects to TrustedAppPort + 1, so that is the port found free here. The
            // listener is stopped again before the program starts.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Settings.Default.TrustedAppPort = ((IPEndPoint)free.LocalEndpoint).Port - 1; // the platform takes the port after it
            free.Stop();
            m_program = new OMSip2LyncProgram(Settings.Default);
            OMSip2LyncProgram.g_program = m_program;
            m_alice = new ComputedUser(new User { Id = "1", Uri = "sip:alice@example.test", FromAddress = "tel:301234", ForwardAddress = "tel:+49301234" });
            // Bob is disabled, so calls from his phone are refused with 403 below.
            m_bob = new ComputedUser(new User { Id = "2", Uri = "sip:bob@example.test", FromAddress = "tel:555", ForwardAddress = "tel:555", Enabled = "False" });
            m_program.UserList.Add(m_alice);
            m_program.UserList.Add(m_bob);
        }

        void Start()
        {
            // The listener goes in before the program starts, so start-up trace lines such as the
            // registered-phone queries are captured.
            Trace.Listeners.Add(this);
            m_program.Start();
        }

        protected override void Dispose(bool disposing)
        {
            Trace.Listeners.Remove(this);
            m_program.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Write is stored through WriteLine, so each call becomes its own entry, and Traced
        /// matches within a single entry.
        /// </summary>
        public override void Write(string message) { WriteLine(message); }
        public override void WriteLine(string message) { lock (m_trace) { m_trace.Add(message); } }

        /// <summary>The trace lines containing all the parts, each line once.</summary>
        List<string> Traced(params string[] parts)
        {
            // A line matches only if it contains every part. Tests assert the number of matches,
            // for example Single for exactly one outgoing leg.
            lock (m_trace) { return m_trace.Where(l => parts.All(l.Contains)).ToList(); }
        }

        /// <summary>Sends one SIP request to the service and returns the response code.</summary>
        static int Send(string method, string requestUri, string from, string to, string callId, string body, params string[] headers)
        {
            // Builds a minimal request: a Via over TCP, a From with a fixed tag, To, Call-ID, CSeq
            // 1, the extra headers, and a Content-Length counted in UTF-8 bytes of the body.
            var sb = new StringBuilder(method + " " + requestUri + " SIP/2.0\r\nVia: SIP/2.0/TCP 127.0.0.1;branch=z9hG4bK1\r\n");
            sb.Append("From: " + from + ";tag=1\r\nTo: " + to + "\r\nCall-ID: " + callId + "\r\nCSeq: 1 " + method + "\r\n");
            foreach (string h in headers) sb.Append(h + "\r\n");
            sb.Append("Content-Length: " + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
            using (var client = new TcpClient("127.0.0.1", Settings.Default.TrustedAppPort + 1))
            {
                NetworkStream s = client.GetStream();
                byte[] request = Encoding.UTF8.GetBytes(sb.ToString());
                s.Write(request, 0, request.Length);
                var reader = new StreamReader(s);
                // Only the first response line is read. "SIP/2.0 200 OK" splits on spaces, and its
                // second part, 200, is returned.
                return int.Parse(reader.ReadLine().Split(' ')[1]);
            }
        }

        /// <summary>A call from the gateway (from the phone with that display name) to a number.</summary>
        static int FromGateway(string displayName, string number, string callId = null, params string[] headers)
        {
            // The display name doubles as the user part of the From URI at gateway.test, and the
            // number is the user of the request URI at localhost. A null call id gets a new GUID,
            // and the gateway User-Agent always comes first among the extra headers.
            return Send("INVITE", "sip:" + number + "@localhost", "\"" + displayName + "\" <sip:" + displayName + "@gateway.test>",
                "<sip:" + number + "@localhost>", callId ?? Guid.NewGuid().ToString(), Sdp, new[] { Gateway }.Concat(headers).ToArray());
        }

        [Fact]
        public void GatewayCallIsBridgedFromTheCallersLyncEndpoint()
        {
            Start();

            // The first call comes from alice's phone. The second comes from an unknown phone but
            // carries a Diversion from hers. Bob's 555 is refused because he is disabled. The
            // fourth has no display name, and it is still placed from alice's endpoint.
            Assert.Equal(200, FromGateway("0301234", "4930777", "g1"));
            Assert.Equal(200, FromGateway("9999", "4930778", null, "Diversion: <sip:0301234@gateway.test>;reason=unconditional"));
            Assert.Equal(403, FromGateway("555", "4930779"));
            Assert.Equal(200, Send("INVITE", "sip:4930780@localhost", "<sip:0301234@gateway.test>", "<sip:4930780@localhost>", "g4", Sdp, Gateway));

            // Each bridged call must trace exactly one outgoing leg from alice. The first carries
            // f-S2L, the second keeps its Diversion header, and the refused call traces none.
            Assert.Single(Traced("outgoing call from sip:alice@example.test to tel:4930777", "f-S2L: true"));
            Assert.Single(Traced("outgoing call from sip:alice@example.test to tel:4930778", "Diversion: <sip:0301234@gateway.test>"));
            Assert.Empty(Traced("to tel:4930779"));
            Assert.Single(Traced("outgoing call from sip:alice@example.test to tel:4930780"));
            // Calls from the gateway stay in a static dictionary, which the check searches by
            // Call-ID.
            Assert.Contains(Gateway2LyncUserAgent.g_dicCallsFromGateway.Values, c => c.CallId == "g1");
        }

        [Fact]
        public void UserStoredWithAddressCodesIsFoundByTheFullAddresses()
        {
            DefaultUser.GlobalDefaultUserSettings = new DefaultUser { UriPrefix = "sip:", UriPostfix = "@example.test", FromAddressPrefix = "tel:+4930", ForwardAddressPrefix = "tel:+4930" };
            m_program.UserList.Add(new ComputedUser(new User { Id = "4", Uri = "<prefix>4711<postfix>", FromAddress = "<prefix>4711<postfix>", ForwardAddress = "<prefix>4711" }));
            Start();

            Assert.Equal(200, Send("INVITE", "sip:4711@example.test", "<sip:carol@example.test>", "<sip:4711@example.test>", "a1", Sdp));
            Assert.Equal(200, FromGateway("+49304711", "4930777"));

            Assert.Single(Traced("outgoing call from sip:carol@example.test to tel:+49304711"));
            Assert.Single(Traced("outgoing call from sip:4711@example.test to tel:4930777"));
        }

        [Fact]
        public void LicenceRefusesCallsWhenExpiredOrDisabledButNotWhenFree()
        {
            // With neither enabled flag nor date limit set and QueryLicense finding none, calls
            // get 408. The next steps check an expired date, then a disabled licence in both
            // directions. Last, they check that LicenseFree lets a call through even with an
            // expired date.
            Helper.LicenseEnabled = null;
            Helper.LicenseDateLimit = null;
            m_program.QueryLicense(); // as the start asks the gateway: no licence here
            Start();
            Assert.Equal(408, FromGateway("0301234", "4930000"));
            Helper.LicenseEnabled = true;

            Helper.LicenseDateLimit = DateTime.Today.AddDays(-1);
            Assert.Equal(408, FromGateway("0301234", "4930001"));
            Helper.LicenseDateLimit = null;
            Helper.LicenseEnabled = false;
            Assert.Equal(408, FromGateway("0301234", "4930002"));
            Assert.Equal(408, Send("INVITE", "sip:alice@example.test", "<sip:carol@example.test>", "<sip:alice@example.test>", "l3", Sdp));
            Helper.LicenseDateLimit = DateTime.Today.AddDays(-1);
            Helper.LicenseFree = true;
            Assert.Equal(200, FromGateway("0301234", "4930004"));

            // Refused calls must never reach the outgoing stage; only the free-licence call does.
            Assert.Empty(Traced("to tel:4930000"));
            Assert.Empty(Traced("to tel:4930001"));
            Assert.Empty(Traced("to tel:4930002"));
            Assert.Empty(Traced("outgoing call from sip:carol@example.test"));
            Assert.Single(Traced("outgoing call from sip:alice@example.test to tel:4930004"));
        }

        [Fact]
        public void PresenceCodesPublishTheUsersPresenceThenDecline()
        {
            Start();
            // Each code from *11 to *16 is answered with 603 and publishes the user state number
            // paired with it here, which the latest publish line must end with. *10 then leads to
            // the machine state update, a deletion of the user state, and alice offline.
            var codes = new Dictionary<string, string> { { "*11", "3500" }, { "*12", "15500" }, { "*13", "12500" }, { "*14", "6500" }, { "*15", "9500" }, { "*16", "18500" } };

            foreach (var code in codes)
            {
                Assert.Equal(603, FromGateway("0301234", code.Key));
                Assert.EndsWith("userState(" + code.Value + ")", Traced("publish presence of sip:alice@example.test").Last());
            }
            Assert.Equal(603, FromGateway("0301234", "*10"));

            Assert.Single(Traced("update presence state of sip:alice@example.test: machineState(6000, RemoteManagedPhone)"));
            Assert.Single(Traced("delete user presence state of sip:alice@example.test"));
            Assert.Equal(PresenceInfo.PresenceAvailability.Offline, m_alice.PresenceInfo.Availability);
        }

        [Fact]
        public void ForwardingCodesPublishTheRouting()
        {
            Start();

            // These four codes each publish one Routing entry, in the order they were sent, with
            // the flags and targets asserted below.
            Assert.Equal(603, FromGateway("0301234", "*2100301999"));
            Assert.Equal(603, FromGateway("0301234", "*22555"));
            Assert.Equal(603, FromGateway("0301234", "*21*"));
            Assert.Equal(603, FromGateway("0301234", "*20"));

            List<string> routing = Traced("publish presence of sip:alice@example.test: Routing(");
            Assert.Equal(4, routing.Count);
            Assert.Contains("Routing(forwarding=True, toTargets=True, forwardTo=sip:+49301999@example.test;user=phone, simRing=False []", routing[0]);
            Assert.Contains("forwarding=False, toTargets=False, forwardTo=, simRing=True [sip:555@example.test;user=phone]", routing[1]);
            Assert.Contains("Routing(forwarding=True, toTargets=True, forwardTo=, simRing=False []", routing[2]);
            Assert.Contains("Routing(forwarding=False, toTargets=True, forwardTo=, simRing=False []", routing[3]);
        }

        [Fact]
        public void PresenceCommandsAndThePhoneOfflineTimerFollowTheRegistration()
        {
            // PhoneOnlyPresence ties alice's presence to her phone. With an offline timer of 1,
            // her Online state drops back to Offline within the two-second wait below.
            m_alice.PhoneOnlyPresence = "True";
            m_alice.PhoneOfflineTimer = "1";
            Start();

            // Presence commands arrive as INVITEs to omsip2lync with an f-presenceCommand header
            // naming the action and the phone. Each is declined with 603 after it takes effect.
            Assert.Equal(603, FromGateway("x", "omsip2lync", null, "f-presenceCommand: register tel:301234"));
            Assert.Equal(PresenceInfo.PresenceAvailability.Online, m_alice.PresenceInfo.Availability);
            Thread.Sleep(2000);
            Assert.Equal(PresenceInfo.PresenceAvailability.Offline, m_alice.PresenceInfo.Availability);

            m_alice.PhoneOfflineTimer = "0";
            FromGateway("x", "omsip2lync", null, "f-presenceCommand: register tel:301234");
            // call-ended restores the availability saved here (Away) and then clears the saved
            // state.
            m_alice.PresenceInfoBeforeTelephone = new PresenceInfo { Availability = PresenceInfo.PresenceAvailability.Away };
            Assert.Equal(603, FromGateway("x", "omsip2lync", null, "f-presenceCommand: call-ended tel:301234"));
            Assert.Equal(PresenceInfo.PresenceAvailability.Away, m_alice.PresenceInfo.Availability);
            Assert.Null(m_alice.PresenceInfoBeforeTelephone);

            Assert.Equal(603, FromGateway("x", "omsip2lync", null, "f-presenceCommand: unregister tel:301234"));
            Assert.Equal(PresenceInfo.PresenceAvailability.Offline, m_alice.PresenceInfo.Availability);
        }

        [Fact]
        public void CallFromThePhoneOfAnOfflineUserPublishesHerOnline()
        {
            m_alice.PhoneOnlyPresence = "True";
            Start();
            // A phone-only user starts Offline. A call from her phone and its BYE leave her
            // Online.
            Assert.Equal(PresenceInfo.PresenceAvailability.Offline, m_alice.PresenceInfo.Availability);

            Assert.Equal(200, FromGateway("0301234", "4930777", "o1"));
            Assert.Equal(200, Send("BYE", "sip:4930777@localhost", "<sip:0301234@gateway.test>", "<sip:4930777@localhost>", "o1", ""));

            Assert.Equal(PresenceInfo.PresenceAvailability.Online, m_alice.PresenceInfo.Availability);
        }

        /// <summary>A call from Lync to alice; the other headers as given.</summary>
        static int FromLync(string callId, string body, params string[] headers)
        {
            return Send("INVITE", "sip:alice@example.test", "\"Carol\" <sip:carol@example.test>", "<sip:alice@example.test>", callId, body, headers);
        }

        [Fact]
        public void LyncCallIsBridgedToTheUsersForwardAddress()
        {
            Start();

            // An offer with only video is refused with 488. A call retargeted by forwarding gets
            // 408 while ForwardRetargetedForwardingCall is False. When it is True, the call is
            // bridged and its HISTORY-INFO header is carried onto the outgoing leg.
            Assert.Equal(200, FromLync("l1", Sdp));
            Assert.Equal(488, FromLync("l2", "v=0\r\nm=video 4000 RTP/AVP 0\r\n"));
            m_alice.ForwardRetargetedForwardingCall = "False";
            Assert.Equal(408, FromLync("l3", Sdp, "HISTORY-INFO: <sip:dave@example.test>;ms-retarget-reason=forwarding"));
            m_alice.ForwardRetargetedForwardingCall = "True";
            Assert.Equal(200, FromLync("l4", Sdp, "HISTORY-INFO: <sip:dave@example.test>;ms-retarget-reason=forwarding"));

            // l1 and l4 both reach alice's forward address, and only l4 carries HISTORY-INFO.
            Assert.Equal(2, Traced("outgoing call from sip:carol@example.test to tel:+49301234", "f-S2L: true").Count);
            Assert.Single(Traced("to tel:+49301234", "HISTORY-INFO: <sip:dave@example.test>;ms-retarget-reason=forwarding"));
        }

        [Fact]
        public void GatewayLegAnsweredByAnotherUserAgentIsEnded()
        {
            Start();
            Assert.Equal(200, FromLync("f1", Sdp));
            AudioVideoCall toGateway = Lync2GatewayUserAgent.g_dicCallsToGateway["f1"];

            // Establishing the gateway leg with a foreign User-Agent makes the service end it and
            // drop it from g_dicCallsToGateway. A later BYE for f1 therefore finds no call and
            // gets 481.
            toGateway.SetState(CallState.Established, new CallMessageData(new[] { new SignalingHeader("USER-AGENT", "OtherPBX 1.0") }, ""));

            Assert.Equal(CallState.Terminated, toGateway.State);
            Assert.False(Lync2GatewayUserAgent.g_dicCallsToGateway.ContainsKey("f1"));
            Assert.Equal(481, Send("BYE", "sip:alice@example.test", "<sip:carol@example.test>", "<sip:alice@example.test>", "f1", ""));
        }

        [Fact]
        public void OnThePhonePresenceDuringACallIsRestoredAfterwards()
        {
            Start();
            // *15 sets alice's user state to 9500. During a call, the publish shows 6500 with
            // on-the-phone and availability DoNotDisturb. After the BYE, 9500 comes back and the
            // saved state is cleared. The same holds for p2 from her phone, sent with user 301234.
            FromGateway("0301234", "*15");

            Assert.Equal(200, FromLync("p1", Sdp));
            Assert.EndsWith("userState(6500, on-the-phone[0-0])", Traced("publish presence of sip:alice@example.test").Last());
            Assert.Equal(PresenceInfo.PresenceAvailability.DoNotDisturb, m_alice.PresenceInfo.Availability);

            Assert.Equal(200, Send("BYE", "sip:alice@example.test", "<sip:carol@example.test>", "<sip:alice@example.test>", "p1", ""));
            Assert.EndsWith("userState(9500)", Traced("publish presence of sip:alice@example.test").Last());
            Assert.Null(m_alice.PresenceInfoBeforeTelephone);

            Assert.Equal(200, FromGateway("301234", "4930777", "p2"));
            Assert.EndsWith("userState(6500, on-the-phone[0-0])", Traced("publish presence of sip:alice@example.test").Last());
            Assert.Equal(200, Send("BYE", "sip:4930777@localhost", "<sip:301234@gateway.test>", "<sip:4930777@localhost>", "p2", ""));
            Assert.EndsWith("userState(9500)", Traced("publish presence of sip:alice@example.test").Last());
        }

        [Fact]
        public void ReferIsAcceptedAndTheReplacingCallIsBridgedToTheTransferTarget()
        {
            Start();
            FromGateway("0301234", "4930777", "t1");
            // The REFER names the dictionary key of the leg towards Lync as its Call-ID, not the
            // gateway's t1.
            string toLync = Gateway2LyncUserAgent.g_dicCallsFromGateway.Single(kv => kv.Value.CallId == "t1").Key;

            Assert.Equal(202, Send("REFER", "sip:alice@example.test", "<sip:4930777@example.test>", "<sip:alice@example.test>", toLync, "",
                "Refer-To: <sip:eve@example.test>", "Referred-By: <sip:alice@example.test>"));
            // The transfer is traced with f-transfer-to and f-transfer-by. The INVITE that
            // replaces t1 is then placed from alice to the transfer target eve.
            Assert.Single(Traced("transfer of call t1 onto call t1", "f-transfer-to: sip:eve@example.test", "f-transfer-by: sip:alice@example.test"));

            Assert.Equal(200, FromGateway("0301234", "4930777", "t2", "Replaces: t1;to-tag=1;from-tag=2"));
            Assert.Single(Traced("outgoing call from sip:alice@example.test to sip:eve@example.test"));

            // In the other direction, the REFER uses the Call-ID of the leg the service opened
            // towards the gateway, read from g_dicCallsToGateway.
            Assert.Equal(200, FromLync("t3", Sdp));
            string toGateway = Lync2GatewayUserAgent.g_dicCallsToGateway["t3"].CallId;
            Assert.Equal(202, Send("REFER", "sip:alice@example.test", "<sip:carol@example.test>", "<sip:alice@example.test>", "t3", "",
                "Refer-To: <sip:frank@example.test>", "Referred-By: <sip:carol@example.test>"));
            Assert.Single(Traced("transfer of call " + toGateway + " onto call " + toGateway, "f-transfer-to: sip:frank@example.test"));
        }

        [Fact]
        public void ImCallsAreDeclinedAndTheStartAsksEachGatewayOnceForItsRegisteredPhones()
        {
            // Alice and carol share gw1.test and bob uses gw2.test. The start must query each
            // distinct gateway once, giving two queries in all.
            m_alice.RegisterForIMCall = "True";
            m_alice.GatewayFqdn = "gw1.test";
            m_bob.GatewayFqdn = "gw2.test";
            m_program.UserList.Add(new ComputedUser(new User { Id = "3", Uri = "sip:carol@example.test", GatewayFqdn = "gw1.test" }));
            Start();
            const string im = "v=0\r\nm=message 5060 sip null\r\n";

            // An offer with only a message stream is declined with 488 from either side.
            Assert.Equal(488, Send("INVITE", "sip:x@localhost", "<sip:0301234@gateway.test>", "<sip:x@localhost>", "i1", im, Gateway));
            Assert.Equal(488, FromLync("i2", im));

            Assert.Equal(2, Traced("to sip:givemetheregisteredphones@omsip2lync.lan").Count);
            Assert.Single(Traced("to sip:givemetheregisteredphones@omsip2lync.lan", "via gw1.test:"));
            Assert.Single(Traced("to sip:givemetheregisteredphones@omsip2lync.lan", "via gw2.test:"));
        }

        [Fact]
        public void ChangedUsersFileRestartsTheUsers()
        {
            // Without the users file, the start runs a single user agent. The new file with two
            // users must be picked up by the watcher, which replaces the user list and terminates
            // alice's old endpoint.
            File.Delete(Path.Combine(ServiceSetup.DataPath, "omsip2lync.usersettings.xml"));
            Start();
            Assert.Single(m_program.UserAgents);

            File.WriteAllText(Path.Combine(ServiceSetup.DataPath, "omsip2lync.usersettings.xml"),
                "<ArrayOfUser><User><Id>4</Id><Uri>sip:dan@example.test</Uri></User><User><Id>5</Id><Uri>sip:eve@example.test</Uri></User></ArrayOfUser>");
            // Each loop waits up to five seconds for two agents. The second loop covers a restart
            // that a duplicate change event could start during the pause.
            for (int i = 0; i < 50 && m_program.UserAgents.Count != 2; i++) Thread.Sleep(100);
            Thread.Sleep(1000); // the watcher may report one write twice
            for (int i = 0; i < 50 && m_program.UserAgents.Count != 2; i++) Thread.Sleep(100);

            Assert.Equal(new[] { "4", "5" }, m_program.UserList.Select(u => u.Id));
            Assert.Equal(2, m_program.UserAgents.Count);
            Assert.Equal(LocalEndpointState.Terminated, m_alice.EndpointLync.State);
        }
    }
}
