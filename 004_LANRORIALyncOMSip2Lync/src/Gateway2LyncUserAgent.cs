using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
    using Microsoft.Rtc.Collaboration.Presence;
    // Silence Fxcop warnings of Base class dispose not called
#pragma warning disable 6503

    class Gateway2LyncUserAgent : IDisposable
    {
        #region Private fields

        private const string conversationSubject = "Priroza electronic AG";
        /// <summary>
        /// Priority string given to every Conversation this class creates: the registered-phones
        /// probe in GetRegisteredPhones and the per-call Lync-side conversation in
        /// onCallReceivedFromGateway.
        /// </summary>
        private const string conversationPriority = "Urgent";

        /// <summary>
        /// Gateway-facing endpoint. run() assigns it only after Establish and both incoming-call
        /// registrations have succeeded, so it stays null after a failed start; Dispose uses that
        /// null check to decide whether there is anything to tear down, and GetRegisteredPhones
        /// builds its probe conversations on it.
        /// </summary>
        internal ApplicationEndpoint EndpointGateway { get; set; }
        /// <summary>
        /// Maps the CallId of each bridged Lync-side call to the gateway-side AudioVideoCall it was
        /// bridged from. Entries are added once a back-to-back call is established, looked up by
        /// CallToLync_TransferReceived to find the gateway leg to self-transfer, and removed by
        /// CallFromGateway_StateChanged when that gateway leg terminates. Being static, it is
        /// shared by every instance of this class.
        /// </summary>
        public static Dictionary<string, AudioVideoCall> g_dicCallsFromGateway = new Dictionary<string, AudioVideoCall>();

        #endregion Private fields

        #region Constructor

        /// <summary>
        /// Does no setup; nothing listens for calls until run() has been called and has established
        /// the gateway endpoint.
        /// </summary>
        public Gateway2LyncUserAgent()
        {
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Tears down what run() built, in reverse: first the incoming-call handlers, then the
        /// endpoint, then the platform it runs on. If run() never got as far as assigning
        /// EndpointGateway, only a log line is written and the platform is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (EndpointGateway != null)
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent Dispose(): UnregisterForIncomingCall");

                // Unregistering before terminating means no new incoming-call callbacks can reach
                // this object while the endpoint is shutting down. The delegates passed here must
                // be the same handler methods that run() registered.
                EndpointGateway.UnregisterForIncomingCall<AudioVideoCall>(this.onCallReceivedFromGateway);
                EndpointGateway.UnregisterForIncomingCall<InstantMessagingCall>(this.onImReceivedFromGateway);

                // Both Begin/End pairs are joined immediately, so Dispose blocks until the
                // endpoint has terminated and then until the platform has shut down. The endpoint
                // must end first because it belongs to that platform.
                EndpointGateway.EndTerminate(EndpointGateway.BeginTerminate(null, EndpointGateway));
                EndpointGateway.Platform.EndShutdown(EndpointGateway.Platform.BeginShutdown(null, EndpointGateway.Platform));
            }
            else
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent Dispose(): NO EndpointGateway");
            }   
        }

        /// <summary>
        /// Starts the gateway side in four blocking steps: choose a certificate, build and start a
        /// CollaborationPlatform, build and establish an ApplicationEndpoint, then register for
        /// incoming calls. Each step runs only if the previous one produced a usable result.
        /// Expected signaling failures are logged and leave the agent inactive with EndpointGateway
        /// null; any other exception is logged and rethrown to the caller.
        /// </summary>
        public void run()
        {
            Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): start");

            X509Certificate2 certificate = null;
            // A certificate is looked up only when a friendly name is configured and
            // CryptedGateway is set; if either is missing, or GetLocalCertificate returns null,
            // the platform below is built without TLS.
            if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.CertificateFriendlyName) &&
                OMSip2LyncProgram.g_program.Settings.CryptedGateway)
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): get certificate for encrypted communication to gateway");
                certificate = Helpers.Helper.GetLocalCertificate(OMSip2LyncProgram.g_program.Settings.CertificateFriendlyName);
            }
            else
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): no encrypted communication to gateway");
            }

            ServerPlatformSettings platformSettings = null;
            // The two constructor calls differ only in the trailing certificate argument; the
            // application id, FQDN, port and GRUU are identical in both branches.
            if (certificate != null)
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing ServerPlatformSettions with certificate");

                // The platform listens on the configured trusted-application port plus one, e.g.
                // TrustedAppPort 6000 gives 6001, so it stays off the configured port itself. The
                // platform name is the ApplicationID with "Platform" appended.
                platformSettings = new ServerPlatformSettings(
                    OMSip2LyncProgram.g_program.Settings.ApplicationID + "Platform",
                    OMSip2LyncProgram.g_program.Settings.ApplicationLocalhostFqdn,
                    OMSip2LyncProgram.g_program.Settings.TrustedAppPort + 1, // Port could be OMSip2LyncProgram.g_program.Settings.TrustedAppPort, if you have spare ports don't share them with other UMS app's
                    OMSip2LyncProgram.g_program.Settings.TrustedAppComputerGRUU, certificate);

                // Set the same way in both branches: no trusted-domain mode is applied to TCP
                // connections on this platform.
                platformSettings.TrustedDomainModeForTcp = TrustedDomainMode.None;
            }
            else
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing ServerPlatformSettions without certificate");

                platformSettings = new ServerPlatformSettings(
                    OMSip2LyncProgram.g_program.Settings.ApplicationID + "Platform",
                    OMSip2LyncProgram.g_program.Settings.ApplicationLocalhostFqdn,
                    OMSip2LyncProgram.g_program.Settings.TrustedAppPort + 1, // Port could be OMSip2LyncProgram.g_program.Settings.TrustedAppPort, if you have spare ports don't share them with other UMS app's
                    OMSip2LyncProgram.g_program.Settings.TrustedAppComputerGRUU);

                platformSettings.TrustedDomainModeForTcp = TrustedDomainMode.None;
            }


            CollaborationPlatform collabPlatform = null;
            if (platformSettings != null)
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing CollaborationPlatform");

                collabPlatform = new CollaborationPlatform(platformSettings);
            }
 
            bool bPlatformStarted = false;
            if (collabPlatform != null)
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): CollaborationPlatform initialized");

                try
                {
                    //Turn off strict dispachting if the app isn't designed to handle multiple callbacks at the same time
                    collabPlatform.ConnectionManager.StrictDispatching = false;

                    Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): Startup CollaborationPlatform");
                    // BeginStartup joined straight away by EndStartup makes startup synchronous;
                    // bPlatformStarted is set only when it returns without throwing, and it gates
                    // the whole endpoint section below.
                    collabPlatform.EndStartup(collabPlatform.BeginStartup(null, null)); // Synchronous

                    bPlatformStarted = true;
                }
                catch (ProvisioningFailureException pfe)
                {
                    Helpers.Helper.WriteOutput("ProvisioningFailure Exception: " + pfe.ToString());
                    Helpers.Helper.WriteOutput("The FailureReason for the ProvisioningFailure Exception: " + pfe.FailureReason.ToString());
                    Helpers.Helper.WriteOutput(pfe);
                }
                catch (Microsoft.Rtc.Signaling.OperationFailureException ofe)
                {   
                    Helpers.Helper.WriteOutput("OperationFailure Exception: " + ofe.ToString());
                    Helpers.Helper.WriteOutput(ofe);
                }
                catch (Microsoft.Rtc.Signaling.ConnectionFailureException cfe)
                {
                    Helpers.Helper.WriteOutput("ConnectionFailure Exception: " + cfe.ToString());
                    Helpers.Helper.WriteOutput(cfe);
                }
                catch (Microsoft.Rtc.Signaling.RealTimeException rte)
                {
                    Helpers.Helper.WriteOutput("RealTimeException : " + rte.ToString());
                    Helpers.Helper.WriteOutput(rte);
                }
                catch (Exception e)
                {
                    Helpers.Helper.WriteOutput("Exception : " + e.ToString());
                    Helpers.Helper.WriteOutput(e);

                    throw e;
                }
            }
            else
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing CollaborationPlatform FAILED");
            }

            if (bPlatformStarted)
            {
                // The endpoint owner URI is fixed to the user part omsip2lync at the local FQDN;
                // the same URI is built in both branches below.
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing ApplicationEndpointSettings sip:omsip2lync@" + OMSip2LyncProgram.g_program.Settings.ApplicationLocalhostFqdn);

                ApplicationEndpointSettings appSettingsGateway;

                // With UseGatewayEndpointProxy the gateway FQDN and port are passed as the
                // endpoint's proxy host and port; otherwise only the owner URI is given.
                if (OMSip2LyncProgram.g_program.Settings.UseGatewayEndpointProxy)
                {
                    appSettingsGateway = new ApplicationEndpointSettings(
                        "sip:omsip2lync@" + OMSip2LyncProgram.g_program.Settings.ApplicationLocalhostFqdn, 
                        OMSip2LyncProgram.g_program.Settings.GatewayFqdn, 
                        OMSip2LyncProgram.g_program.Settings.GatewayPort);
                }
                else
                {
                    appSettingsGateway = new ApplicationEndpointSettings(
                        "sip:omsip2lync@" + OMSip2LyncProgram.g_program.Settings.ApplicationLocalhostFqdn);
                }
                // The endpoint does not query provisioning data, so its behaviour comes only from
                // these settings.
                appSettingsGateway.ProvisioningDataQueryDisabled = true;
                appSettingsGateway.MaxRegisterRetries = 10;
                // All the other application endpoints will just exchange INVITE and ACK messages with no need for REGISTER messages
                appSettingsGateway.UseRegistration = false;


                // Create an ApplicationEndpoint using the platform and endpoint settings
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): initializing applicationEndpointGateway");

                ApplicationEndpoint applicationEndpointGateway = new ApplicationEndpoint(collabPlatform, appSettingsGateway);
                try
                {
                    // Handlers are attached before Establish so state changes and republishing
                    // requests raised while establishing are already logged.
                    applicationEndpointGateway.ConferenceInvitationReceived += this.EndpointGateway_ConferenceInvitationReceived;
                    applicationEndpointGateway.RepublishingRequired += new EventHandler<RePublishingRequiredEventArgs>(this.EndpointGateway_RepublishingRequired);
                    applicationEndpointGateway.StateChanged += new EventHandler<LocalEndpointStateChangedEventArgs>(this.EndpointGateway_StateChanged);

                    // Synchronously invoke the Establish method by call EndEstablish which blocks until finished.
                    Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): establish applicationEndpointGateway");

                    // Blocks until the endpoint is established or Establish throws into the catch
                    // blocks below.
                    applicationEndpointGateway.EndEstablish(applicationEndpointGateway.BeginEstablish(null, null));


                    Helpers.Helper.WriteOutput("EndpointGateway established...register for incoming calls");

                    // Incoming audio/video calls are bridged or interpreted as commands; incoming
                    // IM calls are declined. Registration happens only after Establish, so no call
                    // can arrive on an endpoint that is not up yet.
                    applicationEndpointGateway.RegisterForIncomingCall<AudioVideoCall>(onCallReceivedFromGateway);
                    applicationEndpointGateway.RegisterForIncomingCall<InstantMessagingCall>(onImReceivedFromGateway);

                    // Assigned last, so the property is non-null only when every step above
                    // succeeded.
                    this.EndpointGateway = applicationEndpointGateway;
                }
                catch (AuthenticationException authExcep)
                {
                    Helpers.Helper.WriteOutput(authExcep.Message);
                    Helpers.Helper.WriteOutput(authExcep);

                }
                catch (ConnectionFailureException cfe)
                {
                    Helpers.Helper.WriteOutput(cfe.Message);
                    Helpers.Helper.WriteOutput(cfe);
                }
                catch (InvalidOperationException invalid)
                {
                    Helpers.Helper.WriteOutput(invalid.Message);
                    Helpers.Helper.WriteOutput(invalid);
                }
                catch (Exception e)
                {
                    Helpers.Helper.WriteOutput(e.Message);
                    Helpers.Helper.WriteOutput(e);

                    throw e;
                }
            }
            else
            {
                Helpers.Helper.WriteOutput("Gateway2LyncUserAgent run(): CollaborationPlatform NOT STARTED");
            }
        }

        /// <summary>
        /// Sends one probe call per distinct user gateway FQDN so each gateway can report its
        /// registered phones. Calls are started with BeginEstablish and no callback, so this method
        /// returns as soon as every probe has been submitted, without waiting for any answer. It
        /// needs EndpointGateway to have been set by run(); otherwise building the Conversation
        /// fails and the catch below logs that per user.
        /// </summary>
        internal void GetRegisteredPhones()
        {
            // FQDNs already probed in this pass; e.g. three users on gw1 and one on gw2 produce
            // exactly two probe calls.
            List<string> listSto = new List<string>();
            Helpers.Helper.WriteOutput("give me the registered phones...");

            foreach (ComputedUser usr in OMSip2LyncProgram.g_program.UserList)
            {
                // Skips null users, users without a gateway FQDN and FQDNs already probed; if the
                // global GatewayFqdn setting is empty, no probe is sent at all.
                if (usr != null && !string.IsNullOrEmpty(usr.GatewayFqdn) && 
                    !listSto.Contains(usr.GatewayFqdn) &&
                    !string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.GatewayFqdn))
                {
                    try
                    {
                        Helpers.Helper.WriteOutput("get registered phones from " + usr.GatewayFqdn);
                        
                        // Create a conversation for the call
                        ConversationSettings conversationSettings = new ConversationSettings();
                        conversationSettings.Priority = conversationPriority;
                        conversationSettings.Subject = "give me the registered phones";

                        // The probe is an audio/video call in a new conversation on the gateway
                        // endpoint, not on any user endpoint.
                        AudioVideoCall call = new AudioVideoCall(new Conversation(EndpointGateway, conversationSettings));

                        // Create call options for the Establish method. Make sure the call replaces are supported.
                        CallEstablishOptions callEstablishOptions = new CallEstablishOptions();
                        // Replaces support is advertised on this leg the same way as on the
                        // bridged legs further down.
                        callEstablishOptions.SupportsReplaces = CapabilitySupport.Supported;

                        // The f-S2L header with value true is added to every outgoing leg this
                        // class creates: here, on both sides of the self-transfer bridge and on
                        // the Lync leg of a normal bridge.
                        callEstablishOptions.Headers.Add(new SignalingHeader("f-S2L", "true"));

                        // With ConnectionContextGateway2Lync the probe is sent directly to this
                        // user's gateway host and port instead of being routed by the endpoint's
                        // default settings.
                        if (OMSip2LyncProgram.g_program.Settings.ConnectionContextGateway2Lync)
                        {
                            callEstablishOptions.ConnectionContext = new ConnectionContext(usr.GatewayFqdn, usr.GetGatewayPort());
                            Helpers.Helper.WriteOutput("GetRegisteredPhones: set CallEstablishOptions ConnectionContext(" + usr.GatewayFqdn + ":" + usr.GatewayPort + ") for CallLeg to gateway");
                        }



                        // Invoke the Establish method on the AV call instance
                        call.BeginEstablish("sip:givemetheregisteredphones@omsip2lync.lan", callEstablishOptions, null, null);

                        // Recorded only after BeginEstablish returned; if building or starting the
                        // call throws, the FQDN is not recorded and a later user on the same
                        // gateway gets another attempt.
                        listSto.Add(usr.GatewayFqdn);
                    }
                    catch (Exception ex)
                    {
                        Helpers.Helper.WriteOutput("give me the registered phones:" + ex.Message);
                        Helpers.Helper.WriteOutput(ex);
                    }
                }
            }
            // Logged once the loop ends, whether or not any probe was actually sent.
            Helpers.Helper.WriteOutput("...givemetheregisteredphones request submitted");
        }

        #endregion Methods

        #region Event handlers

        /// <summary>
        /// Every IM call from the gateway is declined with SIP status 488 (Not Acceptable Here). A
        /// failing Decline is logged and not rethrown, so the endpoint's dispatcher never sees the
        /// exception.
        /// </summary>
        void onImReceivedFromGateway(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            try
            {
                Helpers.Helper.WriteOutput("onImReceivedFromGateway: decline IM call");

                e.Call.Decline(new CallDeclineOptions(488));
            }
            catch (Exception ex)
            {
                Helpers.Helper.WriteOutput("onImReceivedFromGateway():" + ex.Message);
                Helpers.Helper.WriteOutput(ex);
            }
        }

        /// <summary>
        /// Main entry for gateway calls. The order of steps matters: dump headers, check the
        /// license, scan headers for commands and routing data, handle a Replaces request, then
        /// find the user, then either run a feature code or bridge the call. Several early exits
        /// return without accepting or declining the call, and only the bridge path answers it. The
        /// whole method runs synchronously on the callback thread, including the blocking Establish
        /// of the bridged call.
        /// </summary>
        void onCallReceivedFromGateway(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            Helpers.Helper.WriteOutput("onCallReceivedFromGateway:  ========================================");

            // Headers are copied into a list once; both the log loop and the command scan below
            // read from this copy.
            List<SignalingHeader> headerList = new List<SignalingHeader>(e.RequestData.SignalingHeaders);
            foreach (SignalingHeader head in headerList)
            {
                try
                {
                    // GetValue can throw for some headers; each failure is swallowed on its own so
                    // one bad header doesn't stop the dump or the call handling.
                    Helpers.Helper.WriteOutput(head.Name + " = " + head.GetValue());
                }
                catch { /* Ignore header value exception, if ReceiverReport says that DLSR is too old */}
            }
            // The request body is logged and also handed to DetermineSDPToUse further down.
            string sdpMessage = e.RequestData.GetMessageBodyString();
            Helpers.Helper.WriteOutput(sdpMessage);

            Helpers.Helper.WriteOutput("onCallReceivedFromGateway:  ========================================");

            // Calls are refused when a license end date is set and is before today, unless
            // LicenseFree is true. The handler returns without accepting or declining the call.
            if (Helpers.Helper.LicenseDateLimit != null && Helpers.Helper.LicenseDateLimit < DateTime.Today && Helpers.Helper.LicenseFree != true)
            {
                Helpers.Helper.WriteOutput("LICENSE EXPIRED");
                return;
            }

            // A second gate: LicenseEnabled must be true unless LicenseFree is true; a null value
            // counts as not enabled because the comparison is against true.
            if (Helpers.Helper.LicenseEnabled != true && Helpers.Helper.LicenseFree != true)
            {
                Helpers.Helper.WriteOutput("LICENSE INVALID");
                return;
            }

            Helpers.Helper.WriteOutput("-----------------------------------------\r\nCall from Gateway received! From: " + e.RemoteParticipant.Uri + ", To: " + e.RequestData.ToHeader);

            // Enumerates the same header list unchanged; no filtering is applied.
            var headers = from h in headerList select h;

            // sDiversionHeader drives the user lookup below; listHeaders collects the Diversion
            // and History-Info headers that are copied onto the outgoing Lync leg.
            string sDiversionHeader = null;
            List<SignalingHeader> listHeaders = new List<SignalingHeader>();

            // Header names are matched by the C# string switch, which is an exact, case-sensitive
            // comparison. The scan stops early at a presence command or at a USER-AGENT without
            // the expected marker, so headers after either are not examined.
            foreach (var item in headers.ToList<SignalingHeader>())
            {
                switch (item.Name)
                {
                    // A presence command is never bridged: whatever it does to presence, the call
                    // is declined at the end of this case and the handler returns.
                    case "f-presenceCommand":
                        string sPresenceCommand = item.GetValue();
                        Helpers.Helper.WriteOutput(item.Name + " = " + sPresenceCommand);

                        // The value is split on single spaces, e.g. "register 1234" gives command
                        // "register" and address "1234". With only one token, no user is looked
                        // up, but the call is still declined below.
                        string[] arPresenceCommand = sPresenceCommand.Split(new char[] { ' ' });
                        if (arPresenceCommand.Length > 1)
                        {
                            string sAddress = arPresenceCommand[1];
                            ComputedUser usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(sAddress);

                            if (usr == null)
                            {
                                Helpers.Helper.WriteOutput("onCallReceivedFromGateway: Didn't find User to associate with: " + sAddress);
                            }
                            else
                            {
                                Helpers.Helper.WriteOutput("onCallReceivedFromGateway: found user: " + usr.ToString());

                                if (usr.GetEnabled() != true)
                                {
                                    Helpers.Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                                }
                                else
                                {
                                    // "register" sets presence to Online only when the user's
                                    // current presence is Offline or Unknown, so an Away or Busy
                                    // state chosen by the user is not overwritten. The phone
                                    // offline timer is reset after every register, whether or not
                                    // anything was published.
                                    if (usr.GetModifyUserPresence() == true && usr.Presence != null && arPresenceCommand[0] == "register")
                                    {
                                        if (usr.PresenceInfo == null)
                                        {
                                            Helpers.Helper.WriteOutput("DO NOT publish presence, users presence is not yet available");
                                        }
                                        else if (usr.PresenceInfo.Availability == PresenceInfo.PresenceAvailability.Offline || usr.PresenceInfo.Availability == PresenceInfo.PresenceAvailability.Unknown)
                                        {
                                            // The second argument of PublishPresence is true for
                                            // users configured for call-only presence; the same
                                            // argument is built this way throughout this file.
                                            PresenceInfo presInf = new PresenceInfo();
                                            presInf.Availability = PresenceInfo.PresenceAvailability.Online;

                                            if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                                            {
                                                Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                                            }
                                            else
                                            {
                                                Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                                            }
                                        }
                                        else
                                        {
                                            Helpers.Helper.WriteOutput("DO NOT publish presence, user is NOT offline but " + usr.PresenceInfo.Availability.ToString());
                                        }

                                        // Reset offline timer
                                        usr.ResetPhoneOfflineTimer(false);
                                    }
                                    else if (usr.GetModifyUserPresence() == true && usr.Presence != null && arPresenceCommand[0] == "call-ended")
                                    {
                                        // "call-ended" takes the off-the-phone path and
                                        // republishes the presence saved in
                                        // PresenceInfoBeforeTelephone before the call, as the
                                        // Terminating branch of GatewayToLyncCall_StateChanged
                                        // also does.
                                        if (usr.PresenceInfo == null)
                                        {
                                            Helpers.Helper.WriteOutput("DO NOT publish presence, users presence is not yet available");
                                        }
                                        else
                                        {
                                            Helpers.Helper.WriteOutput("resetting presence for: " + usr.Id);
                                            if (usr.GetCallOnlyPresence() == true)
                                            {
                                                usr.Presence.PublishOffThePhoneCatgory();
                                            }
                                            usr.Presence.PublishOffThePhoneCatgory();
                                            // restore published presence information
                                            usr.Presence.PublishPresence(usr.PresenceInfoBeforeTelephone, usr.GetCallOnlyPresence() == true);

                                            // Cleared so the next on-the-phone transition in
                                            // GatewayToLyncCall_StateChanged takes a new snapshot
                                            // instead of reusing this one.
                                            usr.PresenceInfoBeforeTelephone = null; 
                                        }
                                    }
                                    else if (usr.GetModifyUserPresence() == true && usr.Presence != null && arPresenceCommand[0] != "register")
                                    {
                                        // Reached by any command other than "register" and
                                        // "call-ended", since both are caught by the branches
                                        // above. Only users configured for phone-only presence are
                                        // changed; they are set to Offline.
                                        if (usr.GetPhoneOnlyPresence() == true)
                                        {
                                            PresenceInfo presInf = new PresenceInfo();
                                            presInf.Availability = PresenceInfo.PresenceAvailability.Offline;

                                            // First publish null so that CallState Offhook will not modify Phone-Only presence,
                                            // secondly publish Offline for phone only orientation
                                            if (!usr.Presence.PublishPresence(null, true) || !usr.Presence.PublishPresence(presInf, true))
                                            {
                                                Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                                            }
                                            else
                                            {
                                                Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                                            }
                                        }
                                        else
                                        {
                                            Helpers.Helper.WriteOutput("NOT setting presence for: " + usr.Id);
                                        }
                                    }
                                    else
                                    {
                                        Helpers.Helper.WriteOutput("NOT setting presence for: " + usr.Id);
                                    }
                                }
                            }
                        }
                        // Declined in every case of a presence command, even when no user matched
                        // or the user is disabled; a failing Decline is only logged.
                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                        return;
                    // The User-Agent value must contain a fixed lowercase marker, compared after
                    // lowering the value. Without it, the handler returns at once and the call is
                    // neither bridged nor declined. CallToLync_TransferReceived puts the same
                    // marker into its transfer requests.
                    case "USER-AGENT":
                        if (!item.GetValue().ToLower().Contains("priroza electronic"))
                        {
                            Helpers.Helper.WriteOutput("onCallReceivedFromGateway: Gateway isn't OfficeMaster --> do nothing");
                            return;
                        }
                        break;
                    // With several Diversion headers, every one is forwarded to the Lync leg, but
                    // only the last value is kept for the user lookup.
                    case "Diversion":
                        listHeaders.Add(item);
                        sDiversionHeader = item.GetValue();
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: Diversion Header is " + sDiversionHeader);
                        break;
                    // History-Info is forwarded to the Lync leg unchanged and has no other effect
                    // here.
                    case "HISTORY-INFO":
                        listHeaders.Add(item);
                        break;
                    // These three names match the headers CallToLync_TransferReceived adds to its
                    // attended transfer; here their values are only logged.
                    case "f-transfer-to":
                        string sTransferDestination = item.GetValue();
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: TransferDestination is " + sTransferDestination);
                        break;
                    case "f-transfer-by":
                        string sTransferBy = item.GetValue();
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: TransferBy is " + sTransferBy);
                        break;
                    case "f-transfer-from":
                        string sTransferFrom = item.GetValue();
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: TransferFrom is " + sTransferFrom);
                        break;

                    default:
                        break;
                }
            }

            // DetermineSDPToUse returns a header to attach to the outgoing legs, or null; every
            // leg built below adds it only when it is non-null.
            SignalingHeader sdpToUse = Helper.DetermineSDPToUse(sdpMessage, headerList);



            // A non-null CallToBeReplaced means the gateway sent an INVITE with Replaces for a
            // call this endpoint already holds, which is how the self-transfer begun in
            // CallToLync_TransferReceived completes.
            Call callToReplace = e.CallToBeReplaced;
            if (callToReplace != null)
            {
                try
                {
                    BackToBackCall backToBackCall;

                    // Only a replaced call whose ApplicationContext is an AudioVideoCall is
                    // handled here; CallToLync_TransferReceived sets that context to the accepted
                    // transfer call. Any other context, or an exception in this block, falls
                    // through and the call is handled as a brand-new one.
                    if (callToReplace.ApplicationContext is AudioVideoCall)
                    {
                        BackToBackCallSettings customCallerProperties = new BackToBackCallSettings(e.Call);

                        // Keeps any accept options already present on the settings and only adds
                        // Replaces support, the f-S2L marker and the chosen SDP header.
                        CallAcceptOptions callAcceptOptions = customCallerProperties.CallAcceptOptions ?? new CallAcceptOptions();
                        callAcceptOptions.SupportsReplaces = CapabilitySupport.Supported;
                        callAcceptOptions.Headers.Add(new SignalingHeader("f-S2L", "true"));
                        if (sdpToUse != null)
                        {
                            callAcceptOptions.Headers.Add(sdpToUse);
                        }
                        customCallerProperties.CallAcceptOptions = callAcceptOptions;

                        // The callee side of this bridge is the Lync-side call stored in the
                        // replaced call's context, so the new gateway call is joined to the
                        // transferred Lync call instead of a new Lync call being placed.
                        BackToBackCallSettings customCalleeProperties = new BackToBackCallSettings(callToReplace.ApplicationContext as AudioVideoCall);
                        CallEstablishOptions callEstablishOptions = customCalleeProperties.CallEstablishOptions ?? new CallEstablishOptions();
                        callEstablishOptions.Headers.Add(new SignalingHeader("f-S2L", "true"));
                        if (sdpToUse != null)
                        {
                            callEstablishOptions.Headers.Add(sdpToUse);
                        }

                        customCalleeProperties.CallEstablishOptions = callEstablishOptions;

                        // Uses the same state and media-flow handlers as the normal bridge, so
                        // presence tracking in GatewayToLyncCall_StateChanged also applies to
                        // self-transfers.
                        backToBackCall = new BackToBackCall(customCallerProperties, customCalleeProperties);

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: B2B selfTransferCall created");

                        backToBackCall.StateChanged += this.GatewayToLyncCall_StateChanged;
                        backToBackCall.RemoteMediaFlowStateChanged += this.GatewayToLyncCall_RemoteMediaFlowStateChanged;

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: before Establish B2B selfTransferCall");

                        // Blocks until both legs are established. The return keeps the normal user
                        // lookup and bridge below from running for this call.
                        backToBackCall.EndEstablish(backToBackCall.BeginEstablish(null, backToBackCall));

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway: after Establish B2B selfTransferCall");
                        return;
                    }
                }
                catch (Exception ex)
                {
                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway: " + ex.Message);
                    Helpers.Helper.WriteOutput(ex);
                }
            }

            // Handlers on the gateway leg mostly log; CallFromGateway_StateChanged also removes
            // the dictionary entry when the leg ends.
            AudioVideoCall avCallFromGateway = e.Call;
            // Register for call events since the callee has no access to the caller-side Call object.
            avCallFromGateway.AudioVideoFlowConfigurationRequested += this.CallFromGateway_AudioVideoFlowConfigurationRequested;
            avCallFromGateway.CallMessageReceived += this.CallFromGateway_CallMessageReceived;
            avCallFromGateway.ConversationChanged += this.CallFromGateway_ConversationChanged;
            avCallFromGateway.Forwarded += this.CallFromGateway_Forwarded;
            avCallFromGateway.MediaTroubleshootingDataReported += this.CallFromGateway_MediaTroubleshootingDataReported;
            avCallFromGateway.ProvisionalResponseReceived += this.CallFromGateway_ProvisionalResponseReceived;
            avCallFromGateway.RemoteParticipantChanged += this.CallFromGateway_RemoteParticipantChanged;
            avCallFromGateway.RouteSetStatusChanged += this.CallFromGateway_RouteSetStatusChanged;
            avCallFromGateway.StateChanged += this.CallFromGateway_StateChanged;
            avCallFromGateway.TransferReceived += this.CallFromGateway_TransferReceived;
            avCallFromGateway.TransferStateChanged += this.CallFromGateway_TransferStateChanged;

            // Register for the call's conversation as well. These event handlers will be overridden when
            // the ConversationChanged event is fired on the caller-side Call.
            avCallFromGateway.Conversation.EscalateToConferenceRequested += this.CallFromGatewayConversation_EscalateToConferenceRequested;
            avCallFromGateway.Conversation.LobbyParticipantAttendanceChanged += this.CallFromGatewayConversation_LobbyParticipantAttendanceChanged;
            avCallFromGateway.Conversation.ParticipantPropertiesChanged += this.CallFromGatewayConversation_ParticipantPropertiesChanged;
            avCallFromGateway.Conversation.PropertiesChanged += this.CallFromGatewayConversation_PropertiesChanged;
            avCallFromGateway.Conversation.RemoteParticipantAttendanceChanged += this.CallFromGatewayConversation_RemoteParticipantAttendanceChanged;


            //Determine CalledPartyNumber
            string strCalledPartyNumber = Helpers.Helper.GetShortendAddress(e.RequestData.ToHeader.Uri);
            Helpers.Helper.WriteOutput("onCallReceivedFromGateway: called party number is: " + strCalledPartyNumber);

            // These shortened forms only label log lines; the user lookup below uses its own
            // inputs.
            string sShortendFrom = Helpers.Helper.GetShortendAddress(e.RemoteParticipant.Uri);
            string sShortendTo = Helpers.Helper.GetShortendAddress(strCalledPartyNumber);

            try
            {
                ComputedUser usr = null;

                // Lookup order: with a Diversion header, only the diverting address is tried,
                // first as shortened by GetShortendAddress and then in the form
                // WithoutLeadingZeros returns; if both miss, the handler returns. Without one, the
                // caller's display name and its WithoutLeadingZeros form are tried, then the
                // caller URI further down.
                if (!string.IsNullOrEmpty(sDiversionHeader))
                {
                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "):  trying DiversionHeader " + sDiversionHeader);

                    string sDivertTo = Helpers.Helper.GetShortendAddress(sDiversionHeader);
                    usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(sDivertTo);

                    if (usr == null)
                    {
                        string s = Helpers.Helper.WithoutLeadingZeros(sDivertTo);

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + sDivertTo + " trying " + s);

                        usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(s);

                        if (usr == null)
                        {
                            Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + s);
                            return;
                        }
                    }
                }
                else
                {
                    // The display name is used as the lookup key before the URI.
                    usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(e.RemoteParticipant.DisplayName);
                    if (usr == null)
                    {
                        // A null display name is replaced with an empty string so
                        // WithoutLeadingZeros always receives a string.
                        string s = Helpers.Helper.WithoutLeadingZeros(e.RemoteParticipant.DisplayName ?? "");

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + e.RemoteParticipant.DisplayName + ", trying " + s);

                        usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(s);

                        if (usr == null)
                        {
                            Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + s);
                        }
                    }
                }

                // Reached only from the display-name path, because a successful Diversion lookup
                // sets usr and a failed one has already returned. The caller URI is shortened and
                // tried in both forms; if both miss, the handler returns without declining.
                if (usr == null)
                {
                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + e.RemoteParticipant.DisplayName + ", trying " + e.RemoteParticipant.Uri);

                    string sShort = Helpers.Helper.GetShortendAddress(e.RemoteParticipant.Uri);

                    usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(sShort);
                    if (usr == null)
                    {
                        string s = Helpers.Helper.WithoutLeadingZeros(sShort);

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + sShort + " trying " + s);

                        usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(s);

                        if (usr == null)
                        {
                            Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): Didn't find User to associate with: " + s);
                            return;
                        }
                    }
                }

                // Should have user now!

                if (usr != null)
                {
                    // From here on usr is non-null, since every failed lookup above returned.
                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): found user: " + usr.ToString());

                    // A disabled user's calls are declined with SIP 403 (Forbidden); any Decline
                    // failure is swallowed because the handler returns immediately anyway.
                    if (usr.GetEnabled() != true)
                    {
                        Helpers.Helper.WriteOutput("USER NOT ENABLED -> decline call");

                        try
                        {
                            e.Call.Decline(new CallDeclineOptions(403));
                        }
                        catch { }

                        return;
                    }
                    else
                    {
                        // Reset offline timer if user was found and enabled
                        usr.ResetPhoneOfflineTimer(true);
                    }
                }

                // Both feature codes and bridged calls need the user's own endpoint; without it
                // the call is declined with 403 before any of them run.
                UserEndpoint usrEndpoint = usr.EndpointLync;
                if (usrEndpoint == null)
                {
                    Helpers.Helper.WriteOutput("User LyncEndpoint NOT initiated (that's REALLY REALLY BAD if this user should make calls, Service restart may be required to solve this) -> declining call");

                    try
                    {
                        e.Call.Decline(new CallDeclineOptions(403));
                    }
                    catch { }
                    
                    return;
                }

                // request PresenceAvailCalledPartyNumber ?
                if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceAvailCalledPartyNumber) &&
                    string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceAvailCalledPartyNumber, true) == 0)
                {
                    // Feature codes are checked in a fixed order and the first match wins. The six
                    // presence codes and the reset code need an exact, case-insensitive match of
                    // the whole called number; the forwarding codes below only need a matching
                    // prefix. Each presence code acts only for users allowed to change presence.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.Online;
                        // Publishing result only changes the log line; the decline below happens
                        // either way.
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        // Declining ends the feature-code call so it is never bridged to a Lync
                        // user.
                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceAwayCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceAwayCalledPartyNumber, true) == 0)
                {
                    // Same handling as the Available code, with Away as the availability
                    // published.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.Away;
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceBrbCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceBrbCalledPartyNumber, true) == 0)
                {
                    // Same handling, publishing BeRightBack.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.BeRightBack;
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceBusyCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceBusyCalledPartyNumber, true) == 0)
                {
                    // Same handling, publishing Busy.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.Busy;
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceDndCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceDndCalledPartyNumber, true) == 0)
                {
                    // Same handling, publishing DoNotDisturb.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.DoNotDisturb;
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceOfflineCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceOfflineCalledPartyNumber, true) == 0)
                {
                    // Same handling, publishing Offline.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        PresenceInfo presInf = new PresenceInfo();
                        presInf.Availability = PresenceInfo.PresenceAvailability.Offline;
                        if (!usr.Presence.PublishPresence(presInf, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Publish presence " + presInf.Availability + " for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.PresenceResetCalledPartyNumber) &&
                         string.Compare(strCalledPartyNumber, OMSip2LyncProgram.g_program.Settings.PresenceResetCalledPartyNumber, true) == 0)
                {
                    // Publishing null instead of a PresenceInfo resets the user's published
                    // presence, with the call-only flag built the same way as for the other codes.
                    if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                    {
                        if (!usr.Presence.PublishPresence(null, usr.GetCallOnlyPresence() == true))
                        {
                            Helpers.Helper.WriteOutput("Reset presence for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Reset presence for User " + usr.Id + " succeeded");
                        }

                        try
                        {
                            e.Call.Decline();
                        }
                        catch (Exception ex)
                        {
                            Helpers.Helper.WriteOutput(ex);
                        }
                    }
                }
                // disable forwarding?
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.DisableForwardCalledPartyNumber) &&
                    strCalledPartyNumber.StartsWith(OMSip2LyncProgram.g_program.Settings.DisableForwardCalledPartyNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    // Prefix match. This check runs before the plain forward code, so with a
                    // forward prefix of *21 and a disable prefix of *21#, dialling *21# disables
                    // forwarding instead of setting a forward target of #.
                    if (usr.Presence != null)
                    {
                        // Same argument layout as the forward and simultaneous-ring calls below
                        // (target, a flag, voicemail), here with a null target and no voicemail.
                        if (!usr.Presence.PublishForwarding(null, true, false))
                        {
                            Helpers.Helper.WriteOutput("UnSet forwarding for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("UnSet forwarding for User " + usr.Id + " succeeded");
                        }
                    }

                    // Unlike the presence codes, the forwarding codes decline the call even when
                    // the user has no Presence object.
                    try
                    {
                        e.Call.Decline();
                    }
                    catch (Exception ex)
                    {
                        Helpers.Helper.WriteOutput(ex);
                    }
                }
                // enable forwarding?
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumber) &&
                    strCalledPartyNumber.StartsWith(OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (usr.Presence != null)
                    {
                        // The forward target is whatever follows the prefix, e.g. prefix *21 and
                        // called number *210012345* give 0012345*.
                        string sTarget = strCalledPartyNumber.Substring(OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumber.Length);

                        // With a replacement configured, every leading zero is removed and the
                        // replacement is prefixed, e.g. 0012345* with replacement + becomes
                        // +12345*. Without a replacement the zeros are kept as dialled.
                        if (sTarget.StartsWith("0") && !string.IsNullOrWhiteSpace(OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumberReplaceLeadiongZero))
                        {
                            while (sTarget.StartsWith("0"))
                            {
                                sTarget = sTarget.Substring(1);
                            }
                            sTarget = OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumberReplaceLeadiongZero + sTarget;
                        }

                        // A trailing * selects forwarding to voicemail and is removed from the
                        // target, e.g. +12345* becomes +12345 with voicemail set; without the
                        // star, voicemail stays false.
                        bool bToVoicemail = sTarget.EndsWith("*");

                        if (bToVoicemail)
                        {
                            sTarget = sTarget.Substring(0, sTarget.Length - 1);
                        }

                        // A false second argument sets plain forwarding; the simultaneous-ring
                        // code below passes true with the same target handling.
                        if (!usr.Presence.PublishForwarding(sTarget, false, bToVoicemail))
                        {
                            Helpers.Helper.WriteOutput("Set forwarding for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Set forwarding for User " + usr.Id + " succeeded");
                        }
                    }

                    try
                    {
                        e.Call.Decline();
                    }
                    catch (Exception ex)
                    {
                        Helpers.Helper.WriteOutput(ex);
                    }
                }
                // enable simultaneous ring?
                else if (!string.IsNullOrEmpty(OMSip2LyncProgram.g_program.Settings.SimRingCalledPartyNumber) &&
                    strCalledPartyNumber.StartsWith(OMSip2LyncProgram.g_program.Settings.SimRingCalledPartyNumber, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (usr.Presence != null)
                    {
                        // Target extraction and leading-zero replacement match the forward code,
                        // including the use of the forward replacement setting.
                        string sTarget = strCalledPartyNumber.Substring(OMSip2LyncProgram.g_program.Settings.SimRingCalledPartyNumber.Length);

                        if (sTarget.StartsWith("0") && !string.IsNullOrWhiteSpace(OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumberReplaceLeadiongZero))
                        {
                            while (sTarget.StartsWith("0"))
                            {
                                sTarget = sTarget.Substring(1);
                            }
                            sTarget = OMSip2LyncProgram.g_program.Settings.ForwardCalledPartyNumberReplaceLeadiongZero + sTarget;
                        }

                        bool bToVoicemail = sTarget.EndsWith("*");

                        if (bToVoicemail)
                        {
                            sTarget = sTarget.Substring(0, sTarget.Length - 1);
                        }

                        // A true second argument distinguishes simultaneous ring from the plain
                        // forward at the forward branch above.
                        if (!usr.Presence.PublishForwarding(sTarget, true, bToVoicemail))
                        {
                            Helpers.Helper.WriteOutput("Set simultanous ring for User " + usr.Id + " failed");
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("Set simultanous ring for User " + usr.Id + " succeeded");
                        }
                    }

                    try
                    {
                        e.Call.Decline();
                    }
                    catch (Exception ex)
                    {
                        Helpers.Helper.WriteOutput(ex);
                    }
                }
                else
                {
                    // Create a conversation for the call
                    ConversationSettings conversationSettings = new ConversationSettings();
                    // An empty subject is set on the Lync-side conversation; only the priority is
                    // carried over.
                    conversationSettings.Priority = conversationPriority;
                    conversationSettings.Subject = "";

                    Conversation conversation = null;

                    // The conversation lives on the matched user's own endpoint, so the Lync leg
                    // is placed from that user.
                    conversation = new Conversation(usrEndpoint, conversationSettings);
                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): ConversationLeg to Lync created");

                    // Create a conversation and AV call instance instance using the endpoint
                    AudioVideoCall calltoLync = new AudioVideoCall(conversation);

                    // Register for call events for a callee.
                    // (This event handler will be overridden when the ConversationChanged event is fired.)
                    calltoLync.AudioVideoFlowConfigurationRequested += this.CallToLync_AudioVideoFlowConfigurationRequested;
                    calltoLync.CallMessageReceived += this.CallToLync_CallMessageReceived;
                    calltoLync.ConversationChanged += this.CallToLync_ConversationChanged;
                    calltoLync.Forwarded += this.CallToLync_Forwarded;
                    calltoLync.MediaTroubleshootingDataReported += this.CallToLync_MediaTroubleshootingDataReported;
                    calltoLync.ProvisionalResponseReceived += this.CallToLync_ProvisionalResponseReceived;
                    calltoLync.RemoteParticipantChanged += this.CallToLync_RemoteParticipantChanged;
                    calltoLync.RouteSetStatusChanged += this.CallToLync_RouteSetStatusChanged;
                    calltoLync.StateChanged += this.CallToLync_StateChanged;
                    calltoLync.TransferReceived += this.CallToLync_TransferReceived;
                    calltoLync.TransferStateChanged += this.CallToLync_TransferStateChanged;

                    // Register for events to get notifications if the call's conversation changes later, altering which features are supported.
                    //  (Application can also adjust settings in response to state changes on the conversation object itself, in case that is not done on the call object.)
                    calltoLync.Conversation.EscalateToConferenceRequested += this.CallToLyncConversation_EscalateToConferenceRequested;
                    calltoLync.Conversation.LobbyParticipantAttendanceChanged += this.CallToLyncConversation_LobbyParticipantAttendanceChanged;
                    calltoLync.Conversation.ParticipantPropertiesChanged += this.CallToLyncConversation_ParticipantPropertiesChanged;
                    calltoLync.Conversation.PropertiesChanged += this.CallToLyncConversation_PropertiesChanged;
                    calltoLync.Conversation.RemoteParticipantAttendanceChanged += this.CallToLyncConversation_RemoteParticipantAttendanceChanged;

                    Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): CallLeg to Lync created");

                    try
                    {
                        // Lync leg options carry the f-S2L marker, the chosen SDP header when
                        // there is one, Replaces support, and any Diversion or History-Info
                        // headers collected from the gateway call.
                        CallEstablishOptions callEstablishOptions = new CallEstablishOptions();
                        callEstablishOptions.Headers.Add(new SignalingHeader("f-S2L", "true"));
                        if (sdpToUse != null)
                        {
                            callEstablishOptions.Headers.Add(sdpToUse);
                        }

                        callEstablishOptions.SupportsReplaces = CapabilitySupport.Supported;

                        // add all given headers from call from gateway
                        if (listHeaders.Count > 0)
                        {
                            callEstablishOptions.Headers.AddRange(listHeaders);
                        }

                        // The gateway leg is accepted with Replaces support so the gateway can
                        // later replace it during a self-transfer.
                        CallAcceptOptions callAcceptOptions = new CallAcceptOptions();
                        callAcceptOptions.SupportsReplaces = CapabilitySupport.Supported;
                        BackToBackCallSettings customCallerProperties = new BackToBackCallSettings(e.Call);
                        customCallerProperties.CallAcceptOptions = callAcceptOptions;

                        // the destination uri, provided as a parameter, overrides the one available in CallEstablishOptions
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): create Lync BackToBackCallSettings(tel:" + strCalledPartyNumber + ")");
                        // The destination passed here overrides any in the options; e.g. a called
                        // number 1234 gives tel:1234.
                        BackToBackCallSettings customCalleeProperties = new BackToBackCallSettings(calltoLync, "tel:" + strCalledPartyNumber);

                        customCalleeProperties.CallEstablishOptions = callEstablishOptions;

                        // Create a back to back call from the individual properties of the two calls
                        BackToBackCall backToBackCall = new BackToBackCall(customCallerProperties, customCalleeProperties);

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): B2B Gateway2LyncCall created");


                        // Register for B2B call events.
                        backToBackCall.StateChanged += this.GatewayToLyncCall_StateChanged;

                        // The same two handlers are used for self-transfer bridges, so presence
                        // tracking covers both.
                        backToBackCall.RemoteMediaFlowStateChanged += this.GatewayToLyncCall_RemoteMediaFlowStateChanged;

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): before Establish B2B Gateway2LyncCall");

                        // Blocks this callback until both legs are established or establishing
                        // throws into the catch blocks below.
                        backToBackCall.EndEstablish(backToBackCall.BeginEstablish(null, backToBackCall));

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): after Establish B2B Gateway2LyncCall");

                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): The call with Remote Participant Call1: " + backToBackCall.Call1.RemoteEndpoint.Participant + " and Remote Participant Call2: " + backToBackCall.Call2.RemoteEndpoint.Participant + " is now in the established state.");

                        // The two legs hold each other's CallId as context: the gateway leg's
                        // string context is later used as the dictionary key when the leg
                        // terminates.
                        avCallFromGateway.ApplicationContext = calltoLync.CallId;
                        calltoLync.ApplicationContext = avCallFromGateway.CallId;

                        // Added only after the bridge is established, so failed bridges never
                        // enter the map. Dictionary.Add throws ArgumentException on a duplicate
                        // key, which the ArgumentException catch below logs.
                        Gateway2LyncUserAgent.g_dicCallsFromGateway.Add(calltoLync.CallId, avCallFromGateway);
                    }
                    catch (FailureResponseException fre)
                    {
                        Helpers.Helper.WriteOutput(String.Format("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): failed to begin start back-to-back call: {0}", fre.Message));
                        Helpers.Helper.WriteOutput(fre);
                    }
                    catch (OperationFailureException ofe)
                    {
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): " + ofe.Message);
                        Helpers.Helper.WriteOutput(ofe);
                    }
                    catch (RealTimeException rte)
                    {
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): " + rte.ToString());
                        Helpers.Helper.WriteOutput(rte);
                    }
                    catch (ArgumentException argEx)
                    {
                        Helpers.Helper.WriteOutput(String.Format("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): failed to begin start back-to-back call: {0}", argEx.Message));
                        Helpers.Helper.WriteOutput(argEx);
                    }
                    catch (Exception ex)
                    {
                        Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): " + ex.ToString());
                        Helpers.Helper.WriteOutput(ex);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Catches InvalidOperationException from the user lookup, presence and forwarding
                // steps; other exception types leave this handler.
                Helpers.Helper.WriteOutput("onCallReceivedFromGateway(" + sShortendFrom + " -> " + sShortendTo + "): " + ex.ToString());
                Helpers.Helper.WriteOutput(ex);
            }

        }

        private void EndpointGateway_StateChanged(object sender, LocalEndpointStateChangedEventArgs e)
        {
            // Logs every endpoint state change with its reason; no action is taken on any state.
            Helpers.Helper.WriteOutput("EndpointGateway_StateChanged because of: " + e.Reason + " previous endpointstate was:  " + e.PreviousState + " and the current state is: " + e.State);
        }

        private void EndpointGateway_RepublishingRequired(object sender, RePublishingRequiredEventArgs e)
        {
            // On a republishing request, the owner presence of the sending endpoint is refreshed
            // synchronously when the sender is a LocalEndpoint that has one; partial and full
            // requests are handled the same way.
            Helpers.Helper.WriteOutput("EndpointGateway_RepublishingRequired " + (e.PartialRepublish ? "partial" : "full"));

            LocalEndpoint localEndpoint = sender as LocalEndpoint;
            if (localEndpoint != null && localEndpoint.LocalOwnerPresence != null)
            {
                localEndpoint.LocalOwnerPresence.EndRefresh(localEndpoint.LocalOwnerPresence.BeginRefresh(null, null));
            }
        }

        private void EndpointGateway_ConferenceInvitationReceived(object sender, ConferenceInvitationReceivedEventArgs e)
        {
            // Conference invitations on the gateway endpoint are logged and otherwise left
            // unanswered here.
            Helpers.Helper.WriteOutput("EndpointGateway_ConferenceInvitationReceived");
        }

        private void CallToLync_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            // Like every call handler below, this casts the sender to Call and labels its log line
            // with the shortened original destination of that call.
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_TransferStateChanged(" + sOriginalDestination + "): The previous transfer state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        /// <summary>
        /// Starts a self-transfer when the Lync side transfers a bridged call. The transfer is
        /// accepted on the Lync leg, and the matching gateway leg from g_dicCallsFromGateway is
        /// asked to do an attended transfer to itself. When the gateway then sends an INVITE with
        /// Replaces, onCallReceivedFromGateway finds the accepted transfer call in the replaced
        /// call's context and bridges the new gateway call to it.
        /// </summary>
        private void CallToLync_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_TransferReceived(" + sOriginalDestination + "): Transferdestination: " + e.TransferDestination + " TransferredBy: " + e.TransferredBy);
            Helpers.Helper.WriteOutput("CallToLync_TransferReceived(" + sOriginalDestination + "): accepting transfercall for selftransfer");

            // Accepting returns the new Lync-side call that results from the transfer; it becomes
            // the callee leg of the later self-transfer bridge.
            AudioVideoCall transferCall = e.Accept(null);
            if (sender is AudioVideoCall)
            {
                // Attended transfer, so the gateway's new call replaces the existing gateway
                // dialog instead of being placed as a separate call.
                CallTransferOptions options = new CallTransferOptions(CallTransferType.Attended);
                // These headers carry the transfer details; their names match the f-transfer cases
                // logged in onCallReceivedFromGateway, and the USER-AGENT value contains the
                // marker that handler checks for.
                options.Headers.Add(new SignalingHeader("f-transfer-from", e.NewConversation.LocalParticipant.Uri));
                options.Headers.Add(new SignalingHeader("f-transfer-to", e.TransferDestination));
                options.Headers.Add(new SignalingHeader("f-transfer-by", e.TransferredBy));
                options.Headers.Add(new SignalingHeader("USER-AGENT", "priroza electronic"));

                try
                {
                    // The sender is the Lync leg, whose CallId is the dictionary key added after
                    // bridging; calls that were never bridged are skipped.
                    if (Gateway2LyncUserAgent.g_dicCallsFromGateway.ContainsKey((sender as AudioVideoCall).CallId))
                    {
                        AudioVideoCall avcfg = Gateway2LyncUserAgent.g_dicCallsFromGateway[(sender as AudioVideoCall).CallId];

                        transferCall.ApplicationContext = avcfg.ApplicationContext;
                        // Context swap: the transfer call takes over the gateway leg's context
                        // (the Lync leg's CallId string), and the gateway leg now points to the
                        // transfer call. onCallReceivedFromGateway reads that AudioVideoCall
                        // context, and CallFromGateway_StateChanged follows it one level down to
                        // recover the dictionary key.
                        avcfg.ApplicationContext = transferCall;

                        // Transfer avCallToLync to avCallToGateway with attended transfer so we have a CallVariableSDP at Gateway
                        // which will be changed to conf:// destination after Replaced-Dialog is established
                        avcfg.BeginTransfer(avcfg, options, new AsyncCallback(SelfTransferEnd), avcfg);
                    }
                }
                catch (Exception ex)
                {
                    Helpers.Helper.WriteOutput(ex.Message);
                    Helpers.Helper.WriteOutput(ex);
                }
            }
        }

        private void CallToLync_RouteSetStatusChanged(object sender, RouteSetStatusChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_RouteSetStatusChanged(" + sOriginalDestination + "): state : " + e.RouteSetStatus);
        }

        private void CallToLync_RemoteParticipantChanged(object sender, RemoteParticipantChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_RemoteParticipantChanged(" + sOriginalDestination + "): original participant: " + e.OriginalParticipant);
        }

        private void CallToLync_ProvisionalResponseReceived(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_ProvisionalResponseReceived(" + sOriginalDestination + "): early media: " + e.IsEarlyMedia.ToString() + " reliable: " + e.IsReliable.ToString());
        }

        private void CallToLync_MediaTroubleshootingDataReported(object sender, MediaTroubleshootingDataReportedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_MediaTroubleshootingDataReported(" + sOriginalDestination + ")");
        }

        private void CallToLync_Forwarded(object sender, CallForwardReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_Forwarded(" + sOriginalDestination + "): ForwardActionTaken: " + e.ForwardActionTaken.ToString() + " Forward destination: " + e.ForwardDestination);
        }

        private void CallToLync_ConversationChanged(object sender, ConversationChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_ConversationChanged(" + sOriginalDestination + "): The previous conversation was: " + e.PreviousConversation + " and the new conversation is: " + e.NewConversation);
        }

        private void CallToLync_CallMessageReceived(object sender, CallMessageReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_CallMessageReceived(" + sOriginalDestination + ")");
        }

        private void CallToLync_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallToLync_AudioVideoFlowConfigurationRequested(" + sOriginalDestination + "): Flow: " + e.Flow.State);

            // Subscribes to each new media flow on the Lync leg so its state changes are logged.
            e.Flow.StateChanged += this.CallToLync_Flow_StateChanged;
        }

        private void CallToLync_Flow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            AudioVideoFlow flow = sender as AudioVideoFlow;
            // The sender may be the flow itself or a Call; the call used for the log label is
            // taken from whichever it is.
            Call flowCall = flow != null ? flow.Call : sender as Call;
            string sOriginalDestination = Helper.GetShortendAddress(flowCall != null ? flowCall.OriginalDestinationUri : null);
            Helpers.Helper.WriteOutput("CallToLync_Flow_StateChanged(" + sOriginalDestination + "): from " + e.PreviousState + " to " + e.State);
        }


        private void CallToLync_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            // Logs the transition with its reason; the switch below takes no action for any state.
            Helpers.Helper.WriteOutput("CallToLync_StateChanged(" + sOriginalDestination + "):  because " + e.TransitionReason + " The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);

            switch (e.State)
            {
                case CallState.Establishing:
                case CallState.Established:
                case CallState.Transferring:
                    break;
                case CallState.Terminating:
                    break;
                case CallState.Terminated:
                    break;
            }
        }

        private void CallFromGateway_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            // Transfer state changes on the gateway leg are logged only.
            Helpers.Helper.WriteOutput("CallFromGateway_TransferStateChanged(" + sOriginalDestination + "): The previous transfer state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        /// <summary>
        /// A transfer requested on the gateway leg is accepted; the resulting call is tagged with a
        /// descriptive string as its context and gets no handlers or bridge here.
        /// </summary>
        private void CallFromGateway_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_TransferReceived(" + sOriginalDestination + "): Transferdestination: " + e.TransferDestination + " TransferredBy: " + e.TransferredBy);

            AudioVideoCall transferCall = e.Accept(null);
            transferCall.ApplicationContext = "CallFromGateway_TransferReceived(" + sOriginalDestination + "): transfercall";
        }

        private void CallFromGateway_RouteSetStatusChanged(object sender, RouteSetStatusChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_RouteSetStatusChanged(" + sOriginalDestination + "): state : " + e.RouteSetStatus);
        }

        private void CallFromGateway_RemoteParticipantChanged(object sender, RemoteParticipantChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_RemoteParticipantChanged(" + sOriginalDestination + "): original participant: " + e.OriginalParticipant);
        }

        private void CallFromGateway_ProvisionalResponseReceived(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_ProvisionalResponseReceived(" + sOriginalDestination + "): early media: " + e.IsEarlyMedia.ToString() + " reliable: " + e.IsReliable.ToString());
        }

        private void CallFromGateway_MediaTroubleshootingDataReported(object sender, MediaTroubleshootingDataReportedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_MediaTroubleshootingDataReported(" + sOriginalDestination + ")");
        }

        private void CallFromGateway_Forwarded(object sender, CallForwardReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_Forwarded(" + sOriginalDestination + "): ForwardActionTaken: " + e.ForwardActionTaken.ToString() + " Forward destination: " + e.ForwardDestination);
        }

        private void CallFromGateway_ConversationChanged(object sender, ConversationChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_ConversationChanged(" + sOriginalDestination + "): The previous conversation was: " + e.PreviousConversation + " and the new conversation is: " + e.NewConversation);
        }

        private void CallFromGateway_CallMessageReceived(object sender, CallMessageReceivedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_CallMessageReceived(" + sOriginalDestination + ")");
        }

        private void CallFromGateway_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_AudioVideoFlowConfigurationRequested(" + sOriginalDestination + "): Flow: " + e.Flow.State);
        }

        /// <summary>
        /// Logs every gateway-leg state change and, when the leg starts terminating or has
        /// terminated, removes its entry from g_dicCallsFromGateway.
        /// </summary>
        private void CallFromGateway_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            string sOriginalDestination = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helpers.Helper.WriteOutput("CallFromGateway_StateChanged(" + sOriginalDestination + "): because " + e.TransitionReason + " The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);

            switch (e.State)
            {
                case CallState.Establishing:
                case CallState.Established:
                case CallState.Transferring:
                    break;
                case CallState.Terminating:
                case CallState.Terminated:
                    // ContainsValue scans the whole map; legs that were never added after bridging
                    // are ignored. Both Terminating and Terminated reach here, so the removal runs
                    // up to twice, and the second Remove finds no key and does nothing.
                    if (Gateway2LyncUserAgent.g_dicCallsFromGateway.ContainsValue(sender as AudioVideoCall))
                    {
                        // After bridging, the context is the Lync leg's CallId string; after
                        // CallToLync_TransferReceived it is the transfer call, whose own context
                        // holds that CallId. Either way the key is recovered, e.g. context
                        // transferCall with context "abc" gives key "abc".
                        string sAppContext = (sender as AudioVideoCall).ApplicationContext as string;
                        if (sAppContext == null && (sender as AudioVideoCall).ApplicationContext is AudioVideoCall)
                        {
                            sAppContext = ((sender as AudioVideoCall).ApplicationContext as AudioVideoCall).ApplicationContext as string;
                        }

                        if (sAppContext != null)
                        {
                            // Removing by the recovered key deletes this leg's entry; if no string
                            // key is found, the entry stays in the map.
                            Gateway2LyncUserAgent.g_dicCallsFromGateway.Remove(sAppContext);
                        }
                    }
                    break;
            }

        }

        private void CallFromGatewayConversation_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            // Logs conversation state transitions on the gateway side.
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_StateChanged:  The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        private void CallFromGatewayConversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            // Logs the participant count reported for the gateway-side conversation.
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_RemoteParticipantAttendanceChanged:  ParticipantCount is: " + e.ParticipantCount);
        }

        private void CallFromGatewayConversation_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConversationProperties> e)
        {
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_PropertiesChanged");
        }

        private void CallFromGatewayConversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_ParticipantPropertiesChanged");
        }

        private void CallFromGatewayConversation_LobbyParticipantAttendanceChanged(object sender, LobbyParticipantAttendanceChangedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_LobbyParticipantAttendanceChanged");
        }

        private void CallFromGatewayConversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallFromGatewayConversation_EscalateToConferenceRequested");
        }

        private void GatewayToLyncCall_RemoteMediaFlowStateChanged(object sender, RemoteMediaFlowStateChangedEventArgs e)
        {
            // Call1 is the gateway-side leg and Call2 the Lync-side leg, in the order the settings
            // were passed to the BackToBackCall constructor.
            BackToBackCall b2bCall = sender as BackToBackCall;
            string sShortendFrom = Helpers.Helper.GetShortendAddress(b2bCall.Call1.OriginalDestinationUri);
            string sShortendTo = Helpers.Helper.GetShortendAddress(b2bCall.Call2.OriginalDestinationUri);
            Helpers.Helper.WriteOutput("GatewayToLyncCall_RemoteMediaFlowStateChanged(" + sShortendFrom + " -> " + sShortendTo + ")" +
                " The previous B2B flow state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        /// <summary>
        /// Drives on-the-phone presence from the bridged call. The user is found from the shortened
        /// original destination of the gateway leg. While the bridge is establishing or
        /// established, the pre-call presence is saved once and on-the-phone is published. When it
        /// starts terminating, the saved presence is restored. ResetPhoneOfflineTimer receives
        /// false whenever presence was handled here, and true otherwise.
        /// </summary>
        private void GatewayToLyncCall_StateChanged(object sender, BackToBackCallStateChangedEventArgs e)
        {
            BackToBackCall b2bCall = sender as BackToBackCall;
            string sShortendFrom = Helpers.Helper.GetShortendAddress(b2bCall.Call1.OriginalDestinationUri);
            string sShortendTo = Helpers.Helper.GetShortendAddress(b2bCall.Call2.OriginalDestinationUri);
            Helpers.Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + ")" +
                " The previous B2B call state was: " + e.PreviousState + " and the current state is: " + e.State);

            // Only Establishing, Established and Terminating act; Terminated and every other state
            // return through default.
            switch (e.State)
            {
                default:
                    return;
                case BackToBackCallState.Establishing:
                case BackToBackCallState.Established: // ON PHONE 

                    // An empty shortened address means the destination isn't known yet, so nothing
                    // is done for this transition.
                    if (!string.IsNullOrEmpty(sShortendFrom))
                    {
                        ComputedUser usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(sShortendFrom);
                        if (usr != null)
                        {
                            // Starts true and becomes false only when presence is published below;
                            // a disabled user or one without presence rights keeps true.
                            bool bResetPhoneOfflineTimerOnCallended = true;

                            if (usr.GetEnabled() != true)
                            {
                                Helpers.Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                            }
                            else
                            {
                                Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): user found: " + usr.ToString());

                                if (usr.GetModifyUserPresence() == true && usr.Presence != null)
                                {
                                    Helpers.Helper.WriteOutput("setting presence for: " + sShortendFrom);

                                    // The snapshot is taken only when none exists, so Establishing
                                    // followed by Established keeps the presence from before the
                                    // call instead of saving the on-the-phone state.
                                    if (usr.PresenceInfoBeforeTelephone == null)
                                    {
                                        // Stores the ObjectCopier.Clone result of the current
                                        // PresenceInfo as the presence to restore when the call
                                        // ends.
                                        usr.PresenceInfoBeforeTelephone = ObjectCopier.Clone(usr.PresenceInfo);
                                    }

                                    // The number shown is the Lync leg's original destination, or
                                    // the gateway leg's when that is null.
                                    usr.Presence.PublishOnThePhone((sender as BackToBackCall).Call2.OriginalDestinationUri ?? (sender as BackToBackCall).Call1.OriginalDestinationUri);

                                    bResetPhoneOfflineTimerOnCallended = false;
                                }
                                else
                                {
                                    Helpers.Helper.WriteOutput("NOT setting presence for: " + sShortendFrom);
                                }
                            }

                            // Called for every found user, including disabled ones, with the flag
                            // computed above.
                            usr.ResetPhoneOfflineTimer(bResetPhoneOfflineTimerOnCallended);
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): no user found for: " + sShortendFrom);
                        }
                    }
                    else
                    {
                        Helpers.Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): unknown (not yet known) B2B call destination");
                    }
                    break;
                case BackToBackCallState.Terminating: // OFF PHONE
                    // On Terminating, presence is restored only if a snapshot exists; otherwise
                    // call-only users just get the off-the-phone category.
                    if (!string.IsNullOrEmpty(sShortendFrom))
                    {
                        ComputedUser usr = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(sShortendFrom);
                        if (usr != null)
                        {
                            bool bResetPhoneOfflineTimerOnCallended = true;

                            Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): user found: " + usr.ToString());

                            if (usr.GetEnabled() != true)
                            {
                                Helpers.Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                            }
                            else
                            {
                                // Reset offline timer (fastest way to re-publish previous presence information)
                                if (usr.GetModifyUserPresence() == true && usr.Presence != null && usr.PresenceInfoBeforeTelephone != null)
                                {
                                    // Presence is restored here, so the offline timer is reset
                                    // with false, as in the on-the-phone branch.
                                    bResetPhoneOfflineTimerOnCallended = false;

                                    Helpers.Helper.WriteOutput("resetting presence for: " + sShortendFrom);
                                    if (usr.GetCallOnlyPresence() == true)
                                    {
                                        usr.Presence.PublishOffThePhoneCatgory();
                                    }

                                    usr.Presence.PublishOffThePhoneCatgory();

                                    // Republishes the snapshot taken when the call began, with the
                                    // call-only flag computed as elsewhere.
                                    usr.Presence.PublishPresence(usr.PresenceInfoBeforeTelephone, usr.GetCallOnlyPresence() == true);
 
                                    // Cleared so the next call takes a fresh snapshot in the
                                    // Established branch.
                                    usr.PresenceInfoBeforeTelephone = null;
                                }
                                else if (usr.GetModifyUserPresence() == true && usr.Presence != null && usr.PresenceInfoBeforeTelephone == null)
                                {
                                    // Without a snapshot only call-only users are changed, by
                                    // publishing the off-the-phone category; others keep whatever
                                    // is published.
                                    Helpers.Helper.WriteOutput("resetting presence for: " + sShortendFrom);
                                    if (usr.GetCallOnlyPresence() == true)
                                    {
                                        bResetPhoneOfflineTimerOnCallended = false;

                                        usr.Presence.PublishOffThePhoneCatgory();
                                    }
                                }
                                else
                                {
                                    Helpers.Helper.WriteOutput("NOT setting presence for: " + sShortendFrom);
                                }
                            }

                            // Runs for every found user, disabled or not, with false only when a
                            // presence change was made above.
                            usr.ResetPhoneOfflineTimer(bResetPhoneOfflineTimerOnCallended);
                        }
                        else
                        {
                            Helpers.Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): no user found for: " + sShortendFrom);
                        }
                    }
                    else
                    {
                        Helpers.Helper.WriteOutput("GatewayToLyncCall_StateChanged(" + sShortendFrom + " -> " + sShortendTo + "): unknown (not yet known) B2B call destination");
                    }
                    break;
            }
        }

        private void CallToLyncConversation_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            Helpers.Helper.WriteOutput("CallToLyncConversation_StateChanged  The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        private void CallToLyncConversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            // Logs the participant count reported for the Lync-side conversation.
            Helpers.Helper.WriteOutput("CallToLyncConversation_RemoteParticipantAttendanceChanged  ParticipantCount is: " + e.ParticipantCount);
        }

        private void CallToLyncConversation_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConversationProperties> e)
        {
            Helpers.Helper.WriteOutput("CallToLyncConversation_PropertiesChanged");
        }

        private void CallToLyncConversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallToLyncConversation_ParticipantPropertiesChanged");
        }

        private void CallToLyncConversation_LobbyParticipantAttendanceChanged(object sender, LobbyParticipantAttendanceChangedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallToLyncConversation_LobbyParticipantAttendanceChanged");
        }

        private void CallToLyncConversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            Helpers.Helper.WriteOutput("CallToLyncConversation_EscalateToConferenceRequested");
        }


        /// <summary>
        /// Async completion for a conference escalation: AsyncState must be the Conversation that
        /// started it, and any failure of EndEscalateToConference is logged, not rethrown.
        /// </summary>
        void ConferenceEscalated(IAsyncResult ia)
        {
            try
            {
                (ia.AsyncState as Conversation).EndEscalateToConference(ia);
            }
            catch (Exception ex)
            {
                Helpers.Helper.WriteOutput("ConferenceEscalated FAILED: " + ex.Message);
                Helpers.Helper.WriteOutput(ex);
            }
        }

        /// <summary>
        /// Completion callback for the attended self-transfer begun in CallToLync_TransferReceived;
        /// AsyncState is the gateway leg that was transferred.
        /// </summary>
        void SelfTransferEnd(IAsyncResult ar)
        {
            AudioVideoCall callToReplace = ar.AsyncState as AudioVideoCall;

            try
            {
                // Ending the transfer surfaces its result; invalid-operation and real-time
                // failures are logged, while other exception types leave the callback.
                callToReplace.EndTransfer(ar);
            }
            catch (InvalidOperationException ioex)
            {
                Helpers.Helper.WriteOutput("SelfTransferEnd: EXCEPTION " + ioex.Message);
                Helpers.Helper.WriteOutput(ioex);
            }
            catch (RealTimeException rte)
            {
                Helpers.Helper.WriteOutput("SelfTransferEnd: EXCEPTION " + rte.Message);
                Helpers.Helper.WriteOutput(rte);
            }
        }

        #endregion Event handlers

    }
}
