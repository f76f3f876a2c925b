/*
 * Bridges audio calls that reach a Lync user's endpoint to a gateway endpoint by pairing two UCMA
 * call legs in a back-to-back call. run finds or creates the configured user and registers
 * onCallReceivedFromLync on that user's Lync endpoint, plus an IM handler that only declines.
 * onCallReceivedFromLync filters the INVITE, checks licence flags and reads transfer and
 * History-Info headers. It then handles a self-transfer that replaces an existing leg, or it finds
 * the user, applies the retarget rules, impersonates the caller on a new gateway conversation and
 * blocks until the back-to-back call is established. The static g_dicCallsToGateway links each
 * Lync leg's CallId to its gateway leg. It is filled after establish, read by
 * CallFromLync_TransferReceived to start an attended self-transfer, and emptied when the gateway
 * leg terminates. LyncToGateway_StateChanged publishes on-the-phone presence while a call is up
 * and restores the saved presence when it ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;
using LANRORIA.Lync.OMSip2Lync.Helpers;

namespace LANRORIA.Lync.OMSip2Lync
{
    /// <summary>
    /// Holds one Lync user id plus the shared platform and gateway endpoint; every call it bridges
    /// gets its own conversation and legs, so one instance serves any number of concurrent calls
    /// for that user.
    /// </summary>
    internal class Lync2GatewayUserAgent : IDisposable
    {        
        /// <summary>
        /// Maps the CallId of the Lync-side leg (callLeg1) to the gateway-side leg (callLeg2),
        /// shared by every instance of this class; all reads and writes lock on the dictionary
        /// itself because UCMA raises the events that touch it on its own threads. A second Add
        /// with the same CallId throws ArgumentException, which the ArgumentException catch in
        /// onCallReceivedFromLync logs.
        /// </summary>
        public static Dictionary<string,AudioVideoCall> g_dicCallsToGateway
            = new Dictionary<string,AudioVideoCall>();
   
        /// <summary>
        /// Set once in the constructor and never reassigned; each gateway-side Conversation is
        /// created on it, so all outgoing gateway INVITEs leave from this endpoint.
        /// </summary>
        ApplicationEndpoint
            m_endpointLegGateway;

        /// <summary>
        /// Only used by run, to get the user's Lync endpoint on which incoming calls are
        /// registered.
        /// </summary>
        private CollaborationPlatform PlatformLync { get; set; }
        const string conversationSubject = "Priroza electronic AG";
        const string conversationPriority = "Urgent";

       
        /// <summary>
        /// Read-only access to the gateway endpoint; onCallReceivedFromLync casts it to
        /// LocalEndpoint to build the gateway conversation.
        /// </summary>
        internal ApplicationEndpoint EndpointGateway
        {
            get
            {
                return m_endpointLegGateway;
            }
        }

        /// <summary>
        /// Id of the user this agent serves; run uses it both to look the user up and, when
        /// missing, to build a ComputedUser.
        /// </summary>
        string UserId { get; set; }

        /// <summary>
        /// Checks run in order: an empty or null id, or the literal "0", raises
        /// ArgumentOutOfRangeException before the null checks on platform and endpoint are reached.
        /// For example, UserId "0" with a null platform reports the id, not the platform.
        /// </summary>
        public Lync2GatewayUserAgent(string UserId, CollaborationPlatform platLync, ApplicationEndpoint endpGateway) 
        {
            if (string.IsNullOrEmpty(UserId) || UserId == "0")
            {
                throw new ArgumentOutOfRangeException("Id", string.Format("Id='{0}' is invalid", UserId));
            }
            if (platLync == null) throw new ArgumentNullException("PlatformLync", "Platform must not be null");
            if (endpGateway == null) throw new ArgumentNullException("EnpointGateway", "Endpoint must not be null");
            
            this.UserId = UserId;
            m_endpointLegGateway = endpGateway;
            PlatformLync = platLync;
        }

        public void Dispose()
        {
          
        }
        
        /// <summary>
        /// Must be called after construction for this agent to receive anything; until then no
        /// handler is registered and calls to the user are not bridged by this object.
        /// </summary>
        public void run()
        {            
            Helper.WriteOutput("Lync2GatewayUserAgent: run()");

            // find the user we are responsible for
            var user = OMSip2LyncProgram.g_program.UserList.FindUserById(UserId);
            // A user missing from the list is created from the id and added, so later FindUserById
            // calls for the same id return this instance instead of making another.
            if (user == null) // this user does not exist
            {
                user = new ComputedUser(UserId);
                if (user != null)
                {
                    Helper.WriteOutput("Lync2GatewayUserAgent run: User=" + user.ToString());
                    OMSip2LyncProgram.g_program.UserList.Add(user);
                }
            }

            // and register for any incoming calls from Lync
            var endpointFromLync = user.GetEndpointLync(PlatformLync);
            // When the user yields no Lync endpoint, nothing is registered and the method just
            // returns; audio calls to that user are then never seen here.
            if (endpointFromLync != null)
            {
                Helper.WriteOutput("Lync2GatewayUserAgent run: Register for incoming calls");
                endpointFromLync.RegisterForIncomingCall<AudioVideoCall>(new IncomingCallDelegate<AudioVideoCall>(onCallReceivedFromLync));
                // IM calls are only taken when the user's flag is set, and onImReceivedFromLync
                // then declines each one, so the flag decides whether this agent answers IM at
                // all.
                if (user.bRegisterForIMCall)
                    endpointFromLync.RegisterForIncomingCall<InstantMessagingCall>(new IncomingCallDelegate<InstantMessagingCall>(onImReceivedFromLync));
            }
            
        }
        
        /// <summary>
        /// Rejects every incoming IM call with SIP 488 (Not Acceptable Here); a failure while
        /// declining is logged and swallowed so the event handler never throws back into UCMA.
        /// </summary>
        void onImReceivedFromLync(object sender, CallReceivedEventArgs<InstantMessagingCall> e)
        {
            // decline the IM call
            try
            {
                // Logging comes before the decline so the attempt appears in the log even when
                // Decline throws.
                Helper.WriteOutput("onImReceivedFromLync: decline incoming IM call");
                e.Call.Decline(new CallDeclineOptions(488));
            }
            catch (Exception ex)
            {
                Helper.WriteOutput("onImReceivedFromLync():" + ex.Message);
                Helper.WriteOutput(ex);
            }
            
        }


        /// <summary>
        /// Entry point for every audio/video INVITE on the user's Lync endpoint. Order of checks:
        /// SDP must contain an audio line, the licence must hold, headers are parsed, a
        /// self-transfer is bridged and returns, otherwise the user is found by up to five lookups,
        /// retarget rules may stop the call, and a new gateway leg is created and joined with the
        /// incoming leg. Each early return leaves the incoming call unanswered by this method.
        /// </summary>
        void onCallReceivedFromLync(object sender, CallReceivedEventArgs<AudioVideoCall> e)
        {
            // received a call from Lync which should be routed to the gateway

            // check if call contains an m=audio in SDP
            Helper.WriteOutput("onCallReceivedFromLync:  ========================================");
            // The headers are copied into a list because they are walked twice, for the dump and
            // for the routing switch, and then passed to Helper.DetermineSDPToUse.
            List<SignalingHeader> reqHeaders = new List<SignalingHeader>(e.RequestData.SignalingHeaders);
            foreach (SignalingHeader hdr in reqHeaders)
            {
                // GetValue can throw for some headers; the empty catch only keeps the dump going
                // so one unreadable header does not stop the call handling.
                try
                {
                    Helper.WriteOutput(hdr.Name + " = " + hdr.GetValue());
                }
                catch
                {
                }
            }
            // The body is the caller's SDP offer; it is logged whole and then searched as plain
            // text.
            string sMessageBody = e.RequestData.GetMessageBodyString();
            Helper.WriteOutput(sMessageBody);
            Helper.WriteOutput("onCallReceivedFromLync:  ========================================");
            // A plain substring test on the whole body: an offer with only "m=applicationsharing"
            // or only "m=video" is declined with 488, while any body holding "m=audio" anywhere
            // passes.
            if (!sMessageBody.Contains("m=audio"))
            {
                try
                {
                    Helper.WriteOutput("onCallReceivedFromLync: decline incoming AV call, because it does NOT contain an m=audio in SDP. Might be some other Invite type, maybe applicationsharing");
                    e.Call.Decline(new CallDeclineOptions(488));
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput("onCallReceivedFromLync():" + ex.Message);
                    Helper.WriteOutput(ex);
                }

                // Nothing has been wired to the call at this point, so returning after the decline
                // leaves no handlers or dictionary entries behind.
                return;
            }

            // check for license

            if (Helper.LicenseDateLimit != null && Helper.LicenseDateLimit < DateTime.Today && Helper.LicenseFree != true)
            {
                // Reached when the limit date is set and already before today and the free flag is
                // not true; the method returns without declining, so the caller is left waiting.
                // Example: limit set to yesterday with LicenseFree false stops here, while the
                // same date with LicenseFree true continues.
                Helper.WriteOutput("LICENSE EXPIRED");
                return;
            }
            // Second licence gate: anything other than true in LicenseEnabled stops the call
            // unless LicenseFree is true; again the call is neither accepted nor declined.
            if ((Helper.LicenseEnabled != true)
                && Helper.LicenseFree != true)
            {
                Helper.WriteOutput("LICENSE INVALID");
                return;
            }

            // find the user we are responsible for - either use the Contact or the To: who is still unknown at this point

            string strTransferBy = null;
            // These three come from the custom f-transfer-* headers that
            // CallFromLync_TransferReceived puts on the self-transfer; in this method they are
            // only written to the log.
            string strTransferTo = null;
            string strTransferFrom = null;
            // Set when any History-Info header carries a retarget reason; with several such
            // headers the values parsed from the last one win, because each match overwrites the
            // source URI and reason.
            bool bRetargetedCall = false;
            string retargetcallSourceSipUri = null;
            string retargetCallReason = null;
            // Counts every History-Info header seen, matching or not.
            int countedHistoryInfoValues = 0;
           
            // Diversion and History-Info headers are kept so they can be copied unchanged onto the
            // INVITE towards the gateway.
            List<SignalingHeader> headersToReplaceUnknown = new List<SignalingHeader>();

            // determine routing to use
            

            foreach (SignalingHeader hdr in reqHeaders)
            {
                // Header names are compared with exact, case-sensitive string labels, so a header
                // only takes a branch when its Name is spelled exactly as in the case label.
                switch (hdr.Name)
                {
                    case "USER-AGENT":
                        {
                            string val = hdr.GetValue();
                            Helper.WriteOutput("onCallReceivedFromLync: USER-AGENT=" + val);
                        }
                        break;
                    case "f-transfer-to":
                        strTransferTo = hdr.GetValue();
                        Helper.WriteOutput("onCallReceivedFromLync: TransferDestination is " + strTransferTo);
                        break;
                    case "f-transfer-by":
                        strTransferBy = hdr.GetValue();
                        Helper.WriteOutput("onCallReceivedFromLync: TransferBy is " + strTransferBy);
                        break;
                    case "f-transfer-from":
                        strTransferFrom = hdr.GetValue();
                        Helper.WriteOutput("onCallReceivedFromLync: TransferFrom is " + strTransferFrom);
                        break;
                    case "Diversion":
                        headersToReplaceUnknown.Add(hdr);
                        break;

                    //https://docs.microsoft.com/en-us/lync/persistent-chat-server/understanding-persistent-chat-server-sip
                    case "HISTORY-INFO":
                        headersToReplaceUnknown.Add(hdr);
                        countedHistoryInfoValues++;
                        {
                            var specHistoryInfo = hdr.GetValue();
                            Helper.WriteOutput("onCallReceivedFromLync: HISTORY-INFO found " + specHistoryInfo);
                            if (specHistoryInfo.ToLower().Contains("ms-retarget-reason"))
                            {
                                bRetargetedCall = true;
                                var hi_attributes = specHistoryInfo.Split(';');
                                for (int hi_i = 0; hi_i < hi_attributes.Length; hi_i++)
                                {
                                    string hi_att = hi_attributes[hi_i];
                                    if (hi_att.Contains("sip:"))
                                    {
                                        // Any later part that also contains "sip:" overwrites this
                                        // value, so the last SIP-bearing part of the header
                                        // becomes the source URI.
                                        retargetcallSourceSipUri = hi_att.Replace("<", "").Replace(">", "").Replace("\"", "").Replace("'", "").Trim();
                                    }
                                    else if(hi_att.StartsWith("ms-retarget-reason="))
                                    {
                                        // Takes everything after the first '='; for
                                        // "ms-retarget-reason=team-call" that is "team-call", the
                                        // literal compared in the retarget checks below.
                                        retargetCallReason = hi_att.Substring(hi_att.IndexOf("=") + 1);
                                    }
                                }
                            }
                        }
                        break;
                    default:
                        break;
                }
            }

            // The returned header, when it is not null, is added to the options of every leg built
            // below, in both the self-transfer and the normal path.
            SignalingHeader routingHeaderFromLync = Helper.DetermineSDPToUse(sMessageBody, reqHeaders);


            // selftransfer
            try
            {
                // An INVITE that replaces a call whose ApplicationContext is an AudioVideoCall is
                // the second half of a self-transfer: CallFromLync_TransferReceived stored the
                // accepted transfer call on the gateway leg's context. A string context does not
                // match here and is instead forwarded as a REPLACES header in the normal path.
                if (e.CallToBeReplaced != null && e.CallToBeReplaced.ApplicationContext is AudioVideoCall)
                {
                    Helper.WriteOutput("onCallReceivedFromLync: processing transfer request by " + e.TransferredBy);

                    // first create the two legs of the B2B call
                    // set the correct ip and port on the settings

                    // call from Lync
                    var AVC1Settings = new BackToBackCallSettings(e.CallToBeReplaced);
                    // Existing establish options from the settings are kept when present, so only
                    // the extra headers are added to them.
                    var AVC1EstablishOptions = AVC1Settings.CallEstablishOptions;
                    if (AVC1EstablishOptions == null)
                        AVC1EstablishOptions = new CallEstablishOptions();
                    // The same marker header and routing header are put on both legs so each side
                    // of the bridged self-transfer carries them.
                    AVC1EstablishOptions.Headers.Add(new SignalingHeader("f-S2L", "true")); // prevents line remote id to be taken into account for forwarding calculations in norrotro
                    if (routingHeaderFromLync != null)
                        AVC1EstablishOptions.Headers.Add(routingHeaderFromLync);

                    AVC1Settings.CallEstablishOptions = AVC1EstablishOptions;


                    // call to gateway
                    var AVC2Settings = new BackToBackCallSettings(e.CallToBeReplaced.ApplicationContext as AudioVideoCall);
                    var AVC2EstablishOptions = AVC2Settings.CallEstablishOptions;
                    if (AVC2EstablishOptions == null)
                        AVC2EstablishOptions = new CallEstablishOptions();

                    AVC2EstablishOptions.Headers.Add(new SignalingHeader("f-S2L", "true")); // prevents line remote id to be taken into account for forwarding calculations in norrotro
                    if (routingHeaderFromLync != null)
                        AVC2EstablishOptions.Headers.Add(routingHeaderFromLync);

                    AVC2Settings.CallEstablishOptions = AVC2EstablishOptions;

                    // Joins the replaced gateway leg with the accepted transfer call; the new
                    // incoming e.Call takes no part in this bridge.
                    var selfTransferCall = new BackToBackCall(AVC1Settings, AVC2Settings);
                    Helper.WriteOutput("onCallReceivedFromLync: B2B selfTransferCall created");

                    // attach state change event handlers to track the B2B call state
                    selfTransferCall.StateChanged += LyncToGateway_StateChanged;
                    // The same B2B handlers as the normal path are used, so presence is set and
                    // reset for self-transferred calls too.
                    selfTransferCall.RemoteMediaFlowStateChanged += LyncToGateway_RemoteMediaFlowStateChanged;

                    // start the call
                    Helper.WriteOutput("onCallReceivedFromLync: before Establish B2B selfTransferCall");
                    // EndEstablish(BeginEstablish(...)) blocks this event thread until the bridge
                    // is up or fails; a failure lands in the catch below, which only logs, so
                    // execution then falls through into the normal bridging path with e.Call.
                    selfTransferCall.EndEstablish(selfTransferCall.BeginEstablish(null, selfTransferCall));
                    Helper.WriteOutput("onCallReceivedFromLync: after Establish B2B selfTransferCall");
                    // After a successful self-transfer the incoming e.Call gets none of the
                    // per-leg handlers below and no dictionary entry.
                    return;
                }
            }
            catch (Exception ex)
            {
                Helper.WriteOutput("onCallReceivedFromLync: " + ex.Message);
                Helper.WriteOutput(ex);
            }


            // Lync part of the call leg
            var callLeg1 = e.Call;
            // Most of these handlers only log; CallFromLync_AudioVideoFlowConfigurationRequested
            // also hooks the flow's state changes, and CallFromLync_TransferReceived drives
            // self-transfer.
            callLeg1.AudioVideoFlowConfigurationRequested += new EventHandler<AudioVideoFlowConfigurationRequestedEventArgs>(CallFromLync_AudioVideoFlowConfigurationRequested);
            callLeg1.CallMessageReceived += new EventHandler<CallMessageReceivedEventArgs>(CallFromLync_CallMessageReceived);
            callLeg1.ConversationChanged += new EventHandler<ConversationChangedEventArgs>(CallFromLync_ConversationChanged);
            callLeg1.Forwarded += new EventHandler<CallForwardReceivedEventArgs>(CallFromLync_Forwarded);
            callLeg1.MediaTroubleshootingDataReported += new EventHandler<MediaTroubleshootingDataReportedEventArgs>(CallFromLync_MediaTroubleshootingDataReported);
            callLeg1.ProvisionalResponseReceived += new EventHandler<CallProvisionalResponseReceivedEventArgs>(CallFromLync_ProvisionalResponseReceived);
            callLeg1.RemoteParticipantChanged += new EventHandler<RemoteParticipantChangedEventArgs>(CallFromLync_RemoteParticipantChanged);
            callLeg1.RouteSetStatusChanged += new EventHandler<RouteSetStatusChangedEventArgs>(CallFromLync_RouteSetStatusChanged);
            callLeg1.StateChanged += new EventHandler<CallStateChangedEventArgs>(CallFromLync_StateChanged);
            callLeg1.TransferReceived += new EventHandler<AudioVideoCallTransferReceivedEventArgs>(CallFromLync_TransferReceived);
            callLeg1.TransferStateChanged += new EventHandler<TransferStateChangedEventArgs>(CallFromLync_TransferStateChanged);
            callLeg1.Conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(CallFromLyncConversation_EscalateToConferenceRequested);
            callLeg1.Conversation.LobbyParticipantAttendanceChanged += new EventHandler<LobbyParticipantAttendanceChangedEventArgs>(CallFromLyncConversation_LobbyParticipantAttendanceChanged);
            callLeg1.Conversation.ParticipantPropertiesChanged += new EventHandler<ParticipantPropertiesChangedEventArgs>(CallFromLyncConversation_ParticipantPropertiesChanged);
            callLeg1.Conversation.PropertiesChanged += new EventHandler<PropertiesChangedEventArgs<ConversationProperties>>(CallFromLyncConversation_PropertiesChanged);
            callLeg1.Conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(CallFromLyncConversation_RemoteParticipantAttendanceChanged);


            Helper.WriteOutput ("-------------------------------------------------\r\nCall from Lync received! From: " + e.RemoteParticipant.Uri + ", To: " + e.RequestData.ToHeader.ToString());
            // destinationName and calledParty are built from the same To URI; the first labels log
            // lines, the second is used for user lookup.
            string sourceName = Helper.GetShortendAddress(e.RemoteParticipant.Uri);
            string destinationName = Helper.GetShortendAddress(e.RequestData.ToHeader.Uri);
            string calledParty = Helper.GetShortendAddress(e.RequestData.ToHeader.Uri);
            Helper.WriteOutput("onCallReceivedFromLync: called party number is: " + calledParty);

            // This try only catches InvalidOperationException; the inner try around establishing
            // catches everything, so this handler covers the lookups, conversation creation and
            // impersonation.
            try
            {
                // Lookup order, stopping at the first hit: endpoint owner URI, shortened called
                // party, that value without leading zeros, full To URI, then the To URI without
                // leading zeros.
                var user = OMSip2LyncProgram.g_program.UserList.FindUserByUri(((sender as UserEndpoint).OwnerUri));
                if (user == null)
                {
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): Didn't find User to associate with: " + (sender as UserEndpoint).EndpointUri + ", trying " + calledParty);
                    user = OMSip2LyncProgram.g_program.UserList.FindUserByAddress (calledParty);
                    if (user == null)
                    {
                        var calledPartyWithoutLeadingZeros = Helper.WithoutLeadingZeros(calledParty);
                        Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): Didn't find User to associate with: " + calledParty + ", trying " + calledPartyWithoutLeadingZeros);
                        user = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(calledPartyWithoutLeadingZeros);
                        if (user == null)
                        {
                            Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): Didn't find User to associate with: " + calledPartyWithoutLeadingZeros + ", trying " + e.RequestData.ToHeader.Uri);
                            user = OMSip2LyncProgram.g_program.UserList.FindUserByUri(e.RequestData.ToHeader.Uri);
                            if (user == null)
                            {
                                calledPartyWithoutLeadingZeros = Helper.WithoutLeadingZeros(e.RequestData.ToHeader.Uri);
                                Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): Didn't find User to associate with: " + e.RequestData.ToHeader.Uri + " trying " + calledPartyWithoutLeadingZeros);
                                user = OMSip2LyncProgram.g_program.UserList.FindUserByUri(calledPartyWithoutLeadingZeros);
                                if (user == null)
                                {
                                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): Didn't find User to associate with: " + calledPartyWithoutLeadingZeros);                                    
                                    // When all five lookups fail, the method returns without
                                    // declining the call.
                                    return;
                                }
                            }
                        }
                     
                    }
                }

                // user is always non-null here, since every failed lookup path has already
                // returned.
                if (user != null)
                {
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): found user: " + user.ToString());

                    // A disabled user stops the call before any gateway leg exists.
                    if (user.GetEnabled() != true)
                    {
                        Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                        return;
                    }

                    // A retargeted call whose source URI equals the user's URI, ignoring case, is
                    // treated as a normal call. Otherwise each of the reasons "team-call",
                    // "delegation" and "forwarding" needs its own user flag to be true; any other
                    // reason string passes. Example: reason "team-call" with
                    // GetForwardRetargetedTeamCall false returns here.
                    if (bRetargetedCall)
                    {
                        // if source is the exact same as the called party, where the call originates from, the call "from itself", so normal treatment is ok
                        // if not, check destination administrative settings
                        // note that contact card setting is usr.GetForwardRetargetedCalls() but does not work correctly if source is not forwarded but response group
                        if (String.Compare(user.Uri, retargetcallSourceSipUri, true) == 0)
                        {
                            Helper.WriteOutput("Retarget reason is " + retargetCallReason + ", but retargeted call source is the same as calledparty " + user.Uri + "=" + retargetcallSourceSipUri + " -> do everything the usual way");
                        } 
                        else
                         {
                            if (user.GetForwardRetargetedTeamCall() != true && retargetCallReason == "team-call")
                            {
                                Helper.WriteOutput("USER has forwarding of retargeted calls because of team call NOT ENABLED -> do nothing");
                                return;
                            }
                            if (user.GetForwardRetargetedDelegationCall() != true && retargetCallReason == "delegation")
                            {
                                Helper.WriteOutput("USER has forwarding of retargeted calls because of delegation NOT ENABLED -> do nothing");
                                return;
                            }
                            if (user.GetForwardRetargetedForwardingCall() != true && retargetCallReason == "forwarding")
                            {
                                Helper.WriteOutput("USER has forwarding of retargeted calls because of forwarding NOT ENABLED -> do nothing");
                                return;
                            }

                        }
                    }
                   
                }
              
             
                        
                
                // calls are setup with client-to-client through links -- user agent will be replaced later
                // so do not set ConversationSettings AutoCreateLinkedExperience!!!. causes failures            
                ConversationSettings convSettingsLeg2 = new ConversationSettings();
                // The gateway conversation uses the "Urgent" priority constant and an empty
                // subject.
                convSettingsLeg2.Priority = conversationPriority;
                convSettingsLeg2.Subject = "";
          
                // gateway part of the call leg
                Conversation convLeg2 = new Conversation(this.EndpointGateway as LocalEndpoint, convSettingsLeg2);
                Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): ConversationLeg to gateway created");
                      
                // Impersonation choice: when the forward target is a tel: URI and the caller has a
                // phone URI, that phone URI becomes the caller identity, e.g. "tel:+456". A tel:
                // forward target without a caller phone URI, and any non-tel target with a SIP
                // caller, use the caller URI plus phone URI. A non-tel target with a tel: caller
                // URI uses that URI alone.
                if (user.ForwardAddress != null
                    && user.ForwardAddress.StartsWith("tel:")
                    )
                {
                    if (! string.IsNullOrEmpty(e.RemoteParticipant.PhoneUri))
                    {
                        convLeg2.Impersonate(e.RemoteParticipant.PhoneUri, null, e.RemoteParticipant.DisplayName);
                        Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): ConversationLeg to gateway impersonate: " + e.RemoteParticipant.PhoneUri + " " + e.RemoteParticipant.DisplayName);
                    }
                    else
                    {
                        convLeg2.Impersonate(e.RemoteParticipant.Uri, e.RemoteParticipant.PhoneUri, e.RemoteParticipant.DisplayName);
                        Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): ConversationLeg to gateway impersonate: " + e.RemoteParticipant.Uri + " " + e.RemoteParticipant.PhoneUri + " " + e.RemoteParticipant.DisplayName);
                    }
                }
                else if(e.RemoteParticipant.Uri.StartsWith("tel:"))
                {
                    convLeg2.Impersonate(e.RemoteParticipant.Uri, null, e.RemoteParticipant.DisplayName);
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): ConversationLeg to gateway impersonate: " + e.RemoteParticipant.Uri  + " " + e.RemoteParticipant.DisplayName);
                        
                }
                else
                {
                    convLeg2.Impersonate(e.RemoteParticipant.Uri, e.RemoteParticipant.PhoneUri, e.RemoteParticipant.DisplayName);
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): ConversationLeg to gateway impersonate: " + e.RemoteParticipant.Uri + " " + e.RemoteParticipant.PhoneUri + " " + e.RemoteParticipant.DisplayName);
                }
               

                // callLeg2 is only created here; the back-to-back call sends its INVITE when it is
                // established below.
                AudioVideoCall callLeg2 = new AudioVideoCall(convLeg2);
                // These handlers mirror the Lync-side set; CallToGateway_StateChanged also checks
                // the gateway's USER-AGENT and clears the dictionary entry on termination.
                callLeg2.AudioVideoFlowConfigurationRequested += new EventHandler<AudioVideoFlowConfigurationRequestedEventArgs>(CallToGateway_AudioVideoFlowConfigurationRequested);
                callLeg2.CallMessageReceived += new EventHandler<CallMessageReceivedEventArgs>(CallToGateway_CallMessageReceived);
                callLeg2.ConversationChanged += new EventHandler<ConversationChangedEventArgs>(CallToGateway_ConversationChanged);
                callLeg2.Forwarded += new EventHandler<CallForwardReceivedEventArgs>(CallToGateway_Forwarded);
                callLeg2.MediaTroubleshootingDataReported += new EventHandler<MediaTroubleshootingDataReportedEventArgs>(CallToGateway_MediaTroubleshootingDataReported);
                callLeg2.ProvisionalResponseReceived += new EventHandler<CallProvisionalResponseReceivedEventArgs>(CallToGateway_ProvisionalResponseReceived);
                callLeg2.RemoteParticipantChanged += new EventHandler<RemoteParticipantChangedEventArgs>(CallToGateway_RemoteParticipantChanged);
                callLeg2.RouteSetStatusChanged += new EventHandler<RouteSetStatusChangedEventArgs>(CallToGateway_RouteSetStatusChanged);
                callLeg2.StateChanged += new EventHandler<CallStateChangedEventArgs>(CallToGateway_StateChanged);
                callLeg2.TransferReceived += new EventHandler<AudioVideoCallTransferReceivedEventArgs>(CallToGateway_TransferReceived);
                callLeg2.TransferStateChanged += new EventHandler<TransferStateChangedEventArgs>(CallToGateway_TransferStateChanged);
                callLeg2.Conversation.EscalateToConferenceRequested += new EventHandler<EscalateToConferenceRequestedEventArgs>(CallToGatewayConversation_EscalateToConferenceRequested);
                callLeg2.Conversation.LobbyParticipantAttendanceChanged += new EventHandler<LobbyParticipantAttendanceChangedEventArgs>(CallToGatewayConversation_LobbyParticipantAttendanceChanged);
                callLeg2.Conversation.ParticipantPropertiesChanged += new EventHandler<ParticipantPropertiesChangedEventArgs>(CallToGatewayConversation_ParticipantPropertiesChanged);
                callLeg2.Conversation.PropertiesChanged += new EventHandler<PropertiesChangedEventArgs<ConversationProperties>>(CallToGatewayConversation_PropertiesChanged);
                callLeg2.Conversation.RemoteParticipantAttendanceChanged += new EventHandler<ParticipantAttendanceChangedEventArgs>(CallToGatewayConversation_RemoteParticipantAttendanceChanged);
                
                Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): CallLeg to gateway created");
                // Start the call leg.  This will acutally send the INVITE and start the media flow.
                
              

                try
                {
                    // build the telephone number or routing data

                    var establishOptions2 = new CallEstablishOptions();
                    // Advertising Replaces support lets a later INVITE replace this gateway leg,
                    // which the self-transfer path depends on.
                    establishOptions2.SupportsReplaces = CapabilitySupport.Supported;
                    // A string ApplicationContext on the replaced call is sent as the REPLACES
                    // value. In this file the strings stored there are the partner leg's CallId,
                    // written just after establish or in CallFromLync_TransferReceived, or the
                    // label set in CallToGateway_TransferReceived.
                    if (e.CallToBeReplaced != null && e.CallToBeReplaced.ApplicationContext is string)
                    {
                        establishOptions2.Headers.Add(new SignalingHeader("REPLACES", e.CallToBeReplaced.ApplicationContext as string));
                    }

                    // Only when the global setting is on is the gateway leg pinned to the user's
                    // gateway host and port; otherwise UCMA routes the INVITE itself.
                    if (OMSip2LyncProgram.g_program.Settings.ConnectionContextLync2Gateway == true)
                    {
                        establishOptions2.ConnectionContext = new ConnectionContext(user.GatewayFqdn, user.GetGatewayPort());
                        Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): set CallEstablishOptions ConnectionContext(" + user.GatewayFqdn + ":" + user.GetGatewayPort() + ") for CallLeg to gateway");

                    }
                    // Adds the early-progress header only for users that have it switched off; the
                    // header is not sent otherwise.
                    if (user.GetDeactivateEarlyProgress() == true)
                    {
                        establishOptions2.Headers.Add(new SignalingHeader("f-earlyProgress", "false"));
                        Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): set CallEstablishOptions(f-earlyProgress=false) for CallLeg to gateway");
                    }
                    // The same marker header goes on the establish options here and on the accept
                    // options of the Lync leg below, so both legs carry it.
                    establishOptions2.Headers.Add(new SignalingHeader("f-S2L", "true")); // prevents line remote id to be taken into account for forwarding calculations in norrotro
                    if (routingHeaderFromLync != null)
                        establishOptions2.Headers.Add(routingHeaderFromLync);
                  
                    
                    // to set the call-info headers as the original ones to have right information in team calls for multiline etc.
                    // has no impact, PBX still reads X-S4B-Call-Info
                    if (headersToReplaceUnknown.Count > 0) establishOptions2.Headers.AddRange(headersToReplaceUnknown);
                    // then establish it
                    
                    var acceptOptions1 = new CallAcceptOptions();
                    // The accept options are applied when the back-to-back call answers the
                    // incoming Lync leg.
                    acceptOptions1.Headers.Add(new SignalingHeader("f-S2L", "true")); // prevents line remote id to be taken into account for forwarding calculations in norrotro
                    if (routingHeaderFromLync != null)
                        acceptOptions1.Headers.Add(routingHeaderFromLync);


                    acceptOptions1.SupportsReplaces = CapabilitySupport.Supported;

                    // The Lync leg is given as an incoming call, so the back-to-back call accepts
                    // it with acceptOptions1.
                    var callLeg1Settings = new BackToBackCallSettings(callLeg1);
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): create Gateway BackToBackCallSettings(" + user.ForwardAddress + ")");
                    callLeg1Settings.CallAcceptOptions = acceptOptions1;

                  

                    // The gateway leg is dialled at user.ForwardAddress, the same value whose tel:
                    // prefix chose the impersonation above.
                    var callLeg2Settings = new BackToBackCallSettings(callLeg2, user.ForwardAddress);
                    callLeg2Settings.CallEstablishOptions = establishOptions2;
                 

                    // Call1 is the Lync leg and Call2 the gateway leg; LyncToGateway_StateChanged
                    // depends on this order to find the user from Call2's destination.
                    var backToBackCall = new BackToBackCall(callLeg1Settings, callLeg2Settings);
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): B2B Lync2GatewayCall created");

                    // attach state change event handlers to track the B2B call state
                    backToBackCall.StateChanged += LyncToGateway_StateChanged;
                    backToBackCall.RemoteMediaFlowStateChanged += LyncToGateway_RemoteMediaFlowStateChanged;

                    // start the call
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): before Establish B2B Lync2GatewayCall");
                    // Blocks this event thread until both legs are connected or establish fails; a
                    // failure jumps to the catches below, so the call ids and dictionary entry are
                    // only stored for bridges that came up.
                    backToBackCall.EndEstablish (backToBackCall.BeginEstablish(null, backToBackCall));
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): after Establish B2B Lync2GatewayCall");
                  

                    // store the call-id of the external leg (CallLeg2) so that it can be replaced if this call
                    // is returned to the application on a later transfer attempt
                    callLeg2.ApplicationContext = callLeg1.CallId;
                    callLeg1.ApplicationContext = callLeg2.CallId;

                    // to identify the call for selftransfer
                    lock (g_dicCallsToGateway) g_dicCallsToGateway.Add(callLeg1.CallId, callLeg2);
                   
                    // Called with true after a successful bridge; the B2B state handler calls it
                    // again with its own flag as the call moves on.
                    user.ResetPhoneOfflineTimer(true);             
                }
                catch (FailureResponseException ex)
                {
                    // The catches run from the most specific UCMA types to RealTimeException,
                    // their base, then ArgumentException and Exception, because C# rejects a catch
                    // placed after one for its base type; each only logs and returns.
                    Helper.WriteOutput(string.Format("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): failed to begin start back-to-back call: {0}", ex.Message));
                    Helper.WriteOutput(ex);
                    return;
                }
                catch (OperationFailureException ex)
                {
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): " + ex.Message);
                    Helper.WriteOutput(ex);
                    return;
                }
                catch (RealTimeException ex)
                {
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): " + ex.ToString());
                    Helper.WriteOutput(ex);
                    return;

                }
                catch (ArgumentException ex)
                {
                    Helper.WriteOutput(string.Format("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): failed to begin start back-to-back call: {0}", ex.Message));
                    Helper.WriteOutput(ex);
                    return;
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): " + ex.ToString());
                    Helper.WriteOutput(ex);
                    return;
                }
                
                
            }
            catch (InvalidOperationException ex)
            {
                // Catches InvalidOperationException from the lookups, conversation creation and
                // impersonation; any other exception type from that code leaves this handler.
                Helper.WriteOutput("onCallReceivedFromLync(" + sourceName + " -> " + destinationName + "): " + ex.ToString());
                Helper.WriteOutput(ex);
                return;
            }
            
        }

        /// <summary>
        /// Logs transfer progress of the Lync leg; sender is the call that raised the event.
        /// </summary>
        void CallFromLync_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_TransferStateChanged(" + sourceName + "): The previous transfer state was: " + e.PreviousState + " and the current state is: " + e.State);
        }


        /// <summary>
        /// Accepts any transfer the Lync side sends on its leg, then tries an attended
        /// self-transfer of the matching gateway leg. The new INVITE with Replaces comes back to
        /// onCallReceivedFromLync, whose self-transfer branch bridges the gateway leg to the
        /// accepted transfer call. When no gateway leg is stored for this CallId, the transfer is
        /// accepted but nothing more happens.
        /// </summary>
        void CallFromLync_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_TransferReceived(" + sourceName + "): Transferdestination: " + e.TransferDestination + " TransferredBy: " + e.TransferredBy);
            Helper.WriteOutput("CallFromLync_TransferReceived(" + sourceName + "): accepting transfercall for selftransfer");
            // The transfer is accepted before the dictionary lookup, so it is accepted even when
            // no self-transfer follows.
            var transfercall = e.Accept(null);
            if (sender is AudioVideoCall)
            {
                // start the selftransfer
                var selftransferOptions = new CallTransferOptions(CallTransferType.Attended);

                // make the leg ask if it is necessary to selftransfer               
                selftransferOptions.Headers.Add(new SignalingHeader("f-transfer-from", e.NewConversation.LocalParticipant.Uri));
                // These headers come back on the replacing INVITE and are read by the header
                // switch in onCallReceivedFromLync.
                selftransferOptions.Headers.Add(new SignalingHeader("f-transfer-to", e.TransferDestination));
                selftransferOptions.Headers.Add(new SignalingHeader("f-transfer-by", e.TransferredBy));
                // The value holds the same text that CallToGateway_StateChanged looks for in a
                // USER-AGENT header, lower-cased.
                selftransferOptions.Headers.Add(new SignalingHeader("USER-AGENT", "priroza electronic"));

                try
                {
                    AudioVideoCall newSenderCallToGateway = null;
                    lock (g_dicCallsToGateway)
                    {
                        // The dictionary is keyed by the Lync leg's CallId, and sender is that
                        // Lync leg, so a hit yields the gateway leg bridged to it.
                        if (g_dicCallsToGateway.ContainsKey((sender as AudioVideoCall).CallId))
                            newSenderCallToGateway = g_dicCallsToGateway[(sender as AudioVideoCall).CallId];
                    }
                    if (newSenderCallToGateway != null)
                    {
                        // Context swap: the transfer call takes the Lync leg's CallId, which was
                        // on the gateway leg, and the gateway leg now points to the transfer call.
                        // onCallReceivedFromLync then sees an AudioVideoCall context, and
                        // CallToGateway_StateChanged can still reach the CallId through the
                        // transfer call.
                        transfercall.ApplicationContext = newSenderCallToGateway.ApplicationContext;
                        newSenderCallToGateway.ApplicationContext = transfercall;
                        // The gateway leg transfers onto itself in attended mode; SelfTransferEnd
                        // gets the leg back as AsyncState to complete the operation.
                        newSenderCallToGateway.BeginTransfer(newSenderCallToGateway, selftransferOptions, new AsyncCallback(SelfTransferEnd), newSenderCallToGateway);
                    }
                }
                catch (Exception ex)
                {
                    Helper.WriteOutput(ex.Message);
                    Helper.WriteOutput(ex);
                }

            }

        }

        /// <summary>
        /// Completes the transfer begun in CallFromLync_TransferReceived; only
        /// InvalidOperationException and RealTimeException are caught and logged, so any other
        /// exception type escapes on the callback thread.
        /// </summary>
        void SelfTransferEnd(IAsyncResult ar)
        {
            AudioVideoCall localCallLeg = ar.AsyncState as AudioVideoCall;
            try
            {
                // Complete the transfer.
                localCallLeg.EndTransfer(ar);
            }
            catch (InvalidOperationException ex)
            {
                Helper.WriteOutput("SelfTransferEnd: EXCEPTION " + ex.Message);
                Helper.WriteOutput(ex);
            }
            catch (RealTimeException ex)
            {
                Helper.WriteOutput("SelfTransferEnd: EXCEPTION " + ex.Message);
                Helper.WriteOutput(ex);
            }

        }

        /// <summary>
        /// Logs the route-set status of the Lync leg, labelled with its shortened original
        /// destination.
        /// </summary>
        void CallFromLync_RouteSetStatusChanged(object sender, RouteSetStatusChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_RouteSetStatusChanged(" + sourceName + "): state : " + e.RouteSetStatus);            
        }

        /// <summary>
        /// Logs the participant the Lync leg had before the change.
        /// </summary>
        void CallFromLync_RemoteParticipantChanged(object sender, RemoteParticipantChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_RemoteParticipantChanged(" + sourceName + "): original participant: " + e.OriginalParticipant);          
        }

        /// <summary>
        /// Logs whether a provisional response on the Lync leg carried early media and came
        /// reliably.
        /// </summary>
        void CallFromLync_ProvisionalResponseReceived(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_ProvisionalResponseReceived(" + sourceName + "): early media: " + e.IsEarlyMedia.ToString() + " reliable: " + e.IsReliable.ToString());
        }

        /// <summary>
        /// Only logs that troubleshooting data arrived; the data itself is not read.
        /// </summary>
        void CallFromLync_MediaTroubleshootingDataReported(object sender, MediaTroubleshootingDataReportedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_MediaTroubleshootingDataReported(" + sourceName + ")");
        }

        /// <summary>
        /// Logs the action taken on a forward of the Lync leg and its destination.
        /// </summary>
        void CallFromLync_Forwarded(object sender, CallForwardReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_Forwarded(" + sourceName + "): ForwardActionTaken: " + e.ForwardActionTaken.ToString() + " Forward destination: " + e.ForwardDestination);            
        }

        /// <summary>
        /// Logs both conversations when the Lync leg moves to another conversation.
        /// </summary>
        void CallFromLync_ConversationChanged(object sender, ConversationChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_ConversationChanged(" + sourceName + "): The previous conversation was: " + e.PreviousConversation + " and the new conversation is: " + e.NewConversation);
        }

        /// <summary>
        /// Only logs that a message arrived on the Lync leg.
        /// </summary>
        void CallFromLync_CallMessageReceived(object sender, CallMessageReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_CallMessageReceived(" + sourceName + ")");
        }

        /// <summary>
        /// Raised when the Lync leg's media flow is being set up; it only logs the flow state and
        /// subscribes to its later state changes.
        /// </summary>
        void CallFromLync_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_AudioVideoFlowConfigurationRequested(" + sourceName + "): Flow: " + e.Flow.State);

            // Watch for flow state changes.
            e.Flow.StateChanged += new EventHandler<MediaFlowStateChangedEventArgs>(CallFromLync_Flow_StateChanged);            
        }

        /// <summary>
        /// sender is the flow, so the label is taken from the flow's call.
        /// </summary>
        void CallFromLync_Flow_StateChanged(object sender, MediaFlowStateChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as AudioVideoFlow).Call.OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_Flow_StateChanged(" + sourceName + "): from " + e.PreviousState + " to " + e.State);
        }

        /// <summary>
        /// Logs each state change of the Lync leg together with its transition reason.
        /// </summary>
        void CallFromLync_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallFromLync_StateChanged(" + sourceName + "): " + "  because " + e.TransitionReason + " The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        void CallFromLyncConversation_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            Helper.WriteOutput("CallFromLyncConversation_StateChanged: " + "The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
            
        }

        /// <summary>
        /// Logs the participant count when attendance in the Lync conversation changes.
        /// </summary>
        void CallFromLyncConversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            Helper.WriteOutput("CallFromLyncConversation_RemoteParticipantAttendanceChanged: " + " ParticipantCount is: " + e.ParticipantCount);
        }

        /// <summary>
        /// The conversation-level handlers below only log that the event happened.
        /// </summary>
        void CallFromLyncConversation_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConversationProperties> e)
        {
            Helper.WriteOutput("CallFromLyncConversation_PropertiesChanged");
        }

        void CallFromLyncConversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
        {
            Helper.WriteOutput("CallFromLyncConversation_ParticipantPropertiesChanged");
        }

        void CallFromLyncConversation_LobbyParticipantAttendanceChanged(object sender, LobbyParticipantAttendanceChangedEventArgs e)
        {
            Helper.WriteOutput("CallFromLyncConversation_LobbyParticipantAttendanceChanged");
        }

        void CallFromLyncConversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            Helper.WriteOutput("CallFromLyncConversation_EscalateToConferenceRequested");
        }

        /// <summary>
        /// Logs transfer progress of the gateway leg.
        /// </summary>
        void CallToGateway_TransferStateChanged(object sender, TransferStateChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_TransferStateChanged(" + sourceName + "): The previous transfer state was: " + e.PreviousState + " and the current state is: " + e.State);
        }


        /// <summary>
        /// Accepts any transfer the gateway sends on its leg and tags the new call with a log label
        /// as its ApplicationContext; no self-transfer is started from this side.
        /// </summary>
        void CallToGateway_TransferReceived(object sender, AudioVideoCallTransferReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_TransferReceived(" + sourceName + "): Transferdestination: " + e.TransferDestination + " TransferredBy: " + e.TransferredBy);
            var transfercall = e.Accept(null);
            // Because this context is a string, an INVITE that later replaces this call goes
            // through the normal path, which sends this text as the REPLACES header value.
            transfercall.ApplicationContext = "CallToGateway_TransferReceived(" + sourceName + "): transfercall";
        }

        /// <summary>
        /// Logs the route-set status of the gateway leg.
        /// </summary>
        void CallToGateway_RouteSetStatusChanged(object sender, RouteSetStatusChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_RouteSetStatusChanged(" + sourceName + "): state : " + e.RouteSetStatus);
        }

        /// <summary>
        /// Logs the participant the gateway leg had before the change.
        /// </summary>
        void CallToGateway_RemoteParticipantChanged(object sender, RemoteParticipantChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_RemoteParticipantChanged(" + sourceName + "): original participant: " + e.OriginalParticipant);
        }

        /// <summary>
        /// Logs early-media and reliability flags of provisional responses from the gateway.
        /// </summary>
        void CallToGateway_ProvisionalResponseReceived(object sender, CallProvisionalResponseReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_ProvisionalResponseReceived(" + sourceName + "): early media: " + e.IsEarlyMedia.ToString() + " reliable: " + e.IsReliable.ToString());
        }

        /// <summary>
        /// Only logs that troubleshooting data arrived on the gateway leg.
        /// </summary>
        void CallToGateway_MediaTroubleshootingDataReported(object sender, MediaTroubleshootingDataReportedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_MediaTroubleshootingDataReported(" + sourceName + ")");
        }

        /// <summary>
        /// Logs forwards received on the gateway leg.
        /// </summary>
        void CallToGateway_Forwarded(object sender, CallForwardReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_Forwarded(" + sourceName + "): ForwardActionTaken: " + e.ForwardActionTaken.ToString() + " Forward destination: " + e.ForwardDestination);            
        }

        /// <summary>
        /// Logs conversation changes of the gateway leg.
        /// </summary>
        void CallToGateway_ConversationChanged(object sender, ConversationChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_ConversationChanged(" + sourceName + "): The previous conversation was: " + e.PreviousConversation + " and the new conversation is: " + e.NewConversation);
        }

        /// <summary>
        /// Only logs that a message arrived on the gateway leg.
        /// </summary>
        void CallToGateway_CallMessageReceived(object sender, CallMessageReceivedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_CallMessageReceived(" + sourceName + ")");
        }

        /// <summary>
        /// Same as the Lync-side version, but the flow handler is a lambda that captures
        /// sourceName, so the label is computed once here and not recomputed on each state change.
        /// </summary>
        void CallToGateway_AudioVideoFlowConfigurationRequested(object sender, AudioVideoFlowConfigurationRequestedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_AudioVideoFlowConfigurationRequested(" + sourceName + "): Flow: " + e.Flow.State);

            // Watch for flow state changes.
            e.Flow.StateChanged += (flowsender, floweventargs) => {
                Helper.WriteOutput("CallToGateway_FlowStateChanged(" + sourceName + "): from " + floweventargs.PreviousState + " to " + floweventargs.State);
            };
        }

        /// <summary>
        /// Besides logging, this checks the gateway on any state change that carries message data,
        /// and removes the dictionary entry once the gateway leg terminates.
        /// </summary>
        void CallToGateway_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            string sourceName = Helper.GetShortendAddress((sender as Call).OriginalDestinationUri);
            Helper.WriteOutput("CallToGateway_StateChanged(" + sourceName + "): " + "  because " + e.TransitionReason + " The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
           
            if (e.MessageData != null)
            {
                // Only headers named exactly "USER-AGENT" are kept, so the loop below only sees
                // that name.
                var userAgents = e.MessageData.SignalingHeaders.Where(h => h.Name == "USER-AGENT").ToList();
                // A response with message data but no USER-AGENT header ends the gateway leg at
                // once; the return also skips the dictionary cleanup for this event.
                if (userAgents.Count == 0)
                {
                    // gateway should have a user agent, we will kick it...
                    Helper.WriteOutput("Gateway isn't OfficeMaster --> do nothing");
                    (sender as Call).EndTerminate((sender as Call).BeginTerminate(null, sender));
                    return;
                }
                foreach (SignalingHeader hdr in userAgents)
                {
                    switch (hdr.Name)
                    {
                        case "USER-AGENT":
                            // The header value is lower-cased before the test, so case in the
                            // gateway's user agent does not matter. Example: "SomePBX/1.0" lacks
                            // the text and the leg is ended synchronously.
                            if (!hdr.GetValue().ToLower().Contains("priroza electronic"))
                            {
                                Helper.WriteOutput("Gateway isn't OfficeMaster");
                                (sender as Call).EndTerminate((sender as Call).BeginTerminate(null, sender));
                                return;
                            }
                            break;
                        case "OM-Isdn-Status-Code":
                            if (string.IsNullOrEmpty(hdr.GetValue()))
                            {
                                Helper.WriteOutput("Gateway isn't OfficeMaster");
                                (sender as Call).EndTerminate((sender as Call).BeginTerminate(null, sender));
                                return;
                            }
                            break;
                    }
                }
            }
            // Both Terminating and Terminated run the cleanup; the second run finds no entry,
            // because ContainsValue is false after the first removal.
            switch (e.State)
            {
                case CallState.Terminating:
                case CallState.Terminated:
                    // when the call to the gateway ends, it is no longer available for selftransfer
                    lock (g_dicCallsToGateway)
                    if (g_dicCallsToGateway.ContainsValue(sender as AudioVideoCall))
                    {
                        // Before a self-transfer the gateway leg's context is the Lync leg's
                        // CallId string. After it, the context is the transfer call, whose own
                        // context holds that CallId. Either way sCallId becomes the dictionary
                        // key; any other context leaves the entry in place.
                        string sCallId = (sender as AudioVideoCall).ApplicationContext as string;
                        if (sCallId == null && (sender as AudioVideoCall).ApplicationContext is AudioVideoCall)
                        {
                            sCallId = ((sender as AudioVideoCall).ApplicationContext as AudioVideoCall).ApplicationContext as string;
                        }
                        if (sCallId != null)
                            g_dicCallsToGateway.Remove(sCallId);
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Logs conversation state changes on the gateway side.
        /// </summary>
        void CallToGatewayConversation_StateChanged(object sender, StateChangedEventArgs<ConversationState> e)
        {
            Helper.WriteOutput("CallToGatewayConversation_StateChanged: " + " The previous AV call state was: " + e.PreviousState + " and the current state is: " + e.State);
        }

        /// <summary>
        /// Logs the participant count when attendance in the gateway conversation changes.
        /// </summary>
        void CallToGatewayConversation_RemoteParticipantAttendanceChanged(object sender, ParticipantAttendanceChangedEventArgs e)
        {
            Helper.WriteOutput("CallToGatewayConversation_RemoteParticipantAttendanceChanged: " + " ParticipantCount is: " + e.ParticipantCount);
        }

        /// <summary>
        /// The gateway conversation handlers below only log that the event happened.
        /// </summary>
        void CallToGatewayConversation_PropertiesChanged(object sender, PropertiesChangedEventArgs<ConversationProperties> e)
        {
            Helper.WriteOutput("CallToGatewayConversation_PropertiesChanged");
        }

        void CallToGatewayConversation_ParticipantPropertiesChanged(object sender, ParticipantPropertiesChangedEventArgs e)
        {
            Helper.WriteOutput("CallToGatewayConversation_ParticipantPropertiesChanged");
        }

        void CallToGatewayConversation_LobbyParticipantAttendanceChanged(object sender, LobbyParticipantAttendanceChangedEventArgs e)
        {
            Helper.WriteOutput("CallToGatewayConversation_LobbyParticipantAttendanceChanged");
        }

        void CallToGatewayConversation_EscalateToConferenceRequested(object sender, EscalateToConferenceRequestedEventArgs e)
        {
            Helper.WriteOutput("CallToGatewayConversation_EscalateToConferenceRequested");
        }

        /// <summary>
        /// Logs changes of the remote media flow state of the bridge; Call1 is the Lync leg and
        /// Call2 the gateway leg.
        /// </summary>
        void LyncToGateway_RemoteMediaFlowStateChanged(object sender, RemoteMediaFlowStateChangedEventArgs e)
        {
            BackToBackCall backtobackCall = sender as BackToBackCall;
            string targetCallsign = Helper.GetShortendAddress(backtobackCall.Call2.OriginalDestinationUri);
            string sourceCallsign = Helper.GetShortendAddress(backtobackCall.Call1.OriginalDestinationUri);
            Helper.WriteOutput("LyncToGateway_RemoteMediaFlowStateChanged(" + sourceCallsign + " -> " + targetCallsign + ") The previous B2B flow state was: " + e.PreviousState + " and the current state is: " + e.State);
        }
     
        /// <summary>
        /// Drives presence from the bridge state. Establishing and Established publish on-the-phone
        /// for the user found by the gateway leg's destination; Terminating restores the saved
        /// presence. Terminated and other states only log. A destination that maps to no user, or
        /// an empty one, changes nothing.
        /// </summary>
        void LyncToGateway_StateChanged(object sender, BackToBackCallStateChangedEventArgs e)
        {
            BackToBackCall backtobackCall = sender as BackToBackCall;
            // The user is looked up by the gateway leg's destination, so presence follows the
            // forward address, not the Lync caller.
            string targetCallsign = Helper.GetShortendAddress (backtobackCall.Call2.OriginalDestinationUri);
            string sourceCallsign = Helper.GetShortendAddress(backtobackCall.Call1.OriginalDestinationUri);
            Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + ") The previous B2B call state was: " + e.PreviousState + " and the current state is: " + e.State);

            switch (e.State)
            {
                default:
                    break;
                // Both states run this block, so it usually runs twice per call; the snapshot is
                // only taken while none is stored, so the second run keeps the presence from
                // before the call.
                case BackToBackCallState.Establishing:
                case BackToBackCallState.Established:

                    // when the call is on, set the remote party to busy
                    if (!string.IsNullOrEmpty(targetCallsign))
                    {
                        var user = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(targetCallsign);
                        if (user != null)
                        {
                            bool doResetPresence = true;
                            Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): found user: " + user.ToString());

                            if (user.GetEnabled() != true)
                            {
                                Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                            }
                            else if (user.GetModifyUserPresence() == true && user.Presence != null)
                            {
                                Helper.WriteOutput("setting presence for: " + targetCallsign);
                              
                                if (user.PresenceInfoBeforeTelephone == null)
                                {
                                    // The pre-call presence is stored as a clone so the restore on
                                    // Terminating uses the values from before the call.
                                    user.PresenceInfoBeforeTelephone = ObjectCopier.Clone<PresenceInfo>(user.PresenceInfo);
                                }
                                // Call2's destination is used when known and Call1's otherwise, as
                                // the inline note says for transfers from Lync to the gateway.
                                user.Presence.PublishOnThePhone(((sender as BackToBackCall).Call2.OriginalDestinationUri ?? (sender as BackToBackCall).Call1.OriginalDestinationUri /* null if transfer from Lync to Gateway (on call leg1 then) */));
                                doResetPresence = false;
                            }
                            else
                            {
                                Helper.WriteOutput("NOT setting presence for: " + targetCallsign);
                            }

                            // Passes false only when on-the-phone presence was published just
                            // above; a disabled user or one without presence changes passes true.
                            user.ResetPhoneOfflineTimer(doResetPresence);
                        }
                        else
                        {
                            Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): no user found for  " + targetCallsign);
                        }
                    }
                    else
                    {
                        Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): unknown (not yet known) B2B call destination");                        
                    }
                    break;
                // Terminating runs the restore; the later Terminated state falls into default, so
                // the restore runs once per bridge.
                case BackToBackCallState.Terminating:
                    // when the call is off, reset the remote party to non-busy
                    if (!string.IsNullOrEmpty(targetCallsign))
                    {
                        var user = OMSip2LyncProgram.g_program.UserList.FindUserByAddress(targetCallsign);
                        if (user != null)
                        {
                            bool doResetPresence = true;
                            Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): found user: " + user.ToString());

                            if (user.GetEnabled() != true)
                            {
                                Helper.WriteOutput("USER NOT ENABLED -> do nothing");
                            }
                            else if (user.GetModifyUserPresence() == true && user.Presence != null && user.PresenceInfoBeforeTelephone != null)
                            {                                
                                Helper.WriteOutput("resetting presence for: " + targetCallsign);

                                if (user.GetCallOnlyPresence() == true)
                                {
                                    user.Presence.PublishOffThePhoneCatgory();
                                }

                                user.Presence.PublishPresence (user.PresenceInfoBeforeTelephone, user.GetCallOnlyPresence() == true);
                                // Clearing the snapshot is what lets the next Establishing take a
                                // new one.
                                user.PresenceInfoBeforeTelephone = null;

                                doResetPresence = false;
                            }
                            else if (user.GetModifyUserPresence() == true && user.Presence != null && user.PresenceInfoBeforeTelephone == null)
                            {
                                Helper.WriteOutput("resetting presence for: " + targetCallsign);

                                if (user.GetCallOnlyPresence() == true)
                                {
                                    doResetPresence = false;
                                    user.Presence.PublishOffThePhoneCatgory();
                                }
                            }
                            else
                            {
                                Helper.WriteOutput("NOT setting presence for: " + targetCallsign);
                            }


                            // The flag passed here is false only when presence was already
                            // restored or cleared above.
                            user.ResetPhoneOfflineTimer(doResetPresence);
                        }
                        else
                        {
                            Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): no user found for  " + targetCallsign);                            
                        }
                    }
                    else
                    {
                        Helper.WriteOutput("LyncToGateway_StateChanged(" + sourceCallsign + " -> " + targetCallsign + "): unknown (not yet known) B2B call destination");
                    }
                    break;
            }
        }
        
    }
}
