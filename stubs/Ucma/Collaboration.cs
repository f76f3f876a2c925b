// Stand-in for Microsoft.Rtc.Collaboration (UCMA): platform, endpoints, conversations, calls and
// back-to-back calls. Written from the service's calls. Begin/End pairs complete at once and call
// the callback; outgoing legs (with their Call-ID) and state changes are written to
// System.Diagnostics.Trace, which Mono writes to the console with MONO_TRACE_LISTENER=Console.Out.
// The platform keeps its endpoints and each endpoint its registered incoming-call delegates, so a
// listener on ServerPlatformSettings' port can hand calls over.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>An IAsyncResult that is already complete when Begin* returns.</summary>
    internal sealed class CompletedAsyncResult : IAsyncResult
    {
        /// <summary>
        /// Imitates UCMA's platform, endpoints, conversations, calls and back-to-back calls. Every
        /// Begin method runs its work and then its callback synchronously through
        /// CompletedAsyncResult.Run before it returns. The platform keeps lists of its endpoints
        /// and its live calls: each call adds itself when constructed and is removed on reaching
        /// Terminated, and FindCall looks calls up by Call-ID. BeginStartup opens a SipIntake on
        /// the settings port, and each endpoint hands incoming calls to a delegate chosen by call
        /// type through DeliverIncomingCall.
        /// </summary>
        private CompletedAsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get { return new ManualResetEvent(true); } }
        public bool CompletedSynchronously { get { return true; } }
        public bool IsCompleted { get { return true; } }

        /// <summary>Runs the work, then the callback, and returns the completed result.</summary>
        internal static IAsyncResult Run(Action work, AsyncCallback callback, object state)
        {
            if (work != null)
            {
                work();
            }
            var result = new CompletedAsyncResult(state);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        internal static void Log(string text)
        {
            Trace.WriteLine("UCMA: " + text);
        }
    }

    public enum TrustedDomainMode { None, CommunicationsServer, Other }

    public enum CapabilitySupport { UnSupported, Supported }

    public class ServerPlatformSettings
    {
        /// <summary>
        /// The gruu argument is dropped in this stub, while UCMA uses it to identify the trusted
        /// application.
        /// </summary>
        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu)
            : this(userAgent, localhost, port, gruu, null)
        {
        }

        public ServerPlatformSettings(string userAgent, string localhost, int port, string gruu, X509Certificate certificate)
        {
            UserAgent = userAgent;
            Localhost = localhost;
            Port = port;
            Certificate = certificate;
        }

        public string UserAgent { get; private set; }
        public string Localhost { get; private set; }
        public int Port { get; private set; }
        public X509Certificate Certificate { get; private set; }
        public TrustedDomainMode TrustedDomainModeForTcp { get; set; }
    }

    public enum PlatformState { Created, Started, Terminated }

    public class CollaborationPlatform
    {
        private readonly List<LocalEndpoint> m_endpoints = new List<LocalEndpoint>();
        private readonly List<Call> m_calls = new List<Call>();
        private SipIntake m_intake;

        public CollaborationPlatform(ServerPlatformSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            Settings = settings;
            ConnectionManager = new RealTimeConnectionManager();
        }

        public ServerPlatformSettings Settings { get; private set; }
        public RealTimeConnectionManager ConnectionManager { get; private set; }
        public PlatformState State { get; private set; }

        /// <summary>The endpoints created on this platform, for handing over incoming calls.</summary>
        public IList<LocalEndpoint> Endpoints { get { lock (m_endpoints) { return m_endpoints.ToList(); } } }

        internal void Add(LocalEndpoint endpoint)
        {
            lock (m_endpoints) { m_endpoints.Add(endpoint); }
        }

        /// <summary>Calls of this platform that have not ended, found by Call-ID for BYE, REFER and Replaces.</summary>
        internal void AddCall(Call call)
        {
            lock (m_calls) { m_calls.Add(call); }
        }

        internal void RemoveCall(Call call)
        {
            lock (m_calls) { m_calls.Remove(call); }
        }

        internal Call FindCall(string callId)
        {
            lock (m_calls) { return m_calls.FirstOrDefault(c => c.CallId == callId); }
        }

        /// <summary>
        /// UCMA starts the platform asynchronously and reports failures from EndStartup. Here the
        /// port is bound and the state set before this method returns, and a bind failure is thrown
        /// as ConnectionFailureException from BeginStartup itself.
        /// </summary>
        public IAsyncResult BeginStartup(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                if (State != PlatformState.Created) throw new InvalidOperationException("Platform already started");
                try
                {
                    m_intake = new SipIntake(this, Settings.Port);
                }
                catch (System.Net.Sockets.SocketException ex)
                {
                    throw new ConnectionFailureException("SIP port " + Settings.Port + ": " + ex.Message);
                }
                State = PlatformState.Started;
                CompletedAsyncResult.Log("platform " + Settings.UserAgent + " started on " + Settings.Localhost + ":" + Settings.Port);
            }, callback, state);
        }

        public void EndStartup(IAsyncResult result)
        {
        }

        public IAsyncResult BeginShutdown(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                foreach (LocalEndpoint ep in Endpoints)
                {
                    ep.EndTerminate(ep.BeginTerminate(null, null));
                }
                if (m_intake != null)
                {
                    m_intake.Stop();
                }
                State = PlatformState.Terminated;
                CompletedAsyncResult.Log("platform " + Settings.UserAgent + " shut down");
            }, callback, state);
        }

        public void EndShutdown(IAsyncResult result)
        {
        }
    }

    public class LocalEndpointSettings
    {
        protected LocalEndpointSettings(string ownerUri)
        {
            OwnerUri = ownerUri;
        }

        public string OwnerUri { get; private set; }
        public bool UseRegistration { get; set; }
        public int MaxRegisterRetries { get; set; }
    }

    public class ApplicationEndpointSettings : LocalEndpointSettings
    {
        public ApplicationEndpointSettings(string ownerUri) : base(ownerUri)
        {
        }

        /// <summary>
        /// proxyHost and proxyPort are ignored in this stub, whereas UCMA uses them to reach the
        /// proxy.
        /// </summary>
        public ApplicationEndpointSettings(string ownerUri, string proxyHost, int proxyPort) : base(ownerUri)
        {
        }

        public bool ProvisioningDataQueryDisabled { get; set; }
    }

    public class UserEndpointSettings : LocalEndpointSettings
    {
        public UserEndpointSettings(string ownerUri) : base(ownerUri)
        {
        }

        public UserEndpointSettings(string ownerUri, string serverFqdn, int serverPort) : base(ownerUri)
        {
            ServerFqdn = serverFqdn;
            ServerPort = serverPort;
        }

        public string ServerFqdn { get; private set; }
        public int ServerPort { get; private set; }
    }

    public enum LocalEndpointState { Idle, Establishing, Established, Terminating, Terminated }

    public enum LocalEndpointStateTransitionReason { None, OwnerRequested }

    public class LocalEndpointStateChangedEventArgs : StateChangedEventArgs<LocalEndpointState>
    {
        public LocalEndpointStateChangedEventArgs(LocalEndpointState previous, LocalEndpointState state)
            : base(previous, state)
        {
            Reason = LocalEndpointStateTransitionReason.OwnerRequested;
        }

        public LocalEndpointStateTransitionReason Reason { get; private set; }
    }

    public class RePublishingRequiredEventArgs : EventArgs
    {
        public bool PartialRepublish { get; set; }
    }

    public class ConferenceInvitationReceivedEventArgs : EventArgs
    {
    }

    public delegate void IncomingCallDelegate<TCall>(object sender, CallReceivedEventArgs<TCall> e) where TCall : Call;

    public abstract class LocalEndpoint
    {
        private readonly Dictionary<Type, Delegate> m_incoming = new Dictionary<Type, Delegate>();

        protected LocalEndpoint(CollaborationPlatform platform, LocalEndpointSettings settings)
        {
            if (platform == null) throw new ArgumentNullException("platform");
            Platform = platform;
            OwnerUri = settings.OwnerUri;
            EndpointUri = settings.OwnerUri;
            LocalOwnerPresence = new LocalOwnerPresence(this);
            platform.Add(this);
        }

        public CollaborationPlatform Platform { get; private set; }
        public string OwnerUri { get; private set; }
        public string EndpointUri { get; private set; }
        public LocalOwnerPresence LocalOwnerPresence { get; private set; }
        public LocalEndpointState State { get; private set; }

        public event EventHandler<ConferenceInvitationReceivedEventArgs> ConferenceInvitationReceived;
        public event EventHandler<RePublishingRequiredEventArgs> RepublishingRequired;
        public event EventHandler<LocalEndpointStateChangedEventArgs> StateChanged;

        private void SetState(LocalEndpointState state)
        {
            LocalEndpointState previous = State;
            State = state;
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, new LocalEndpointStateChangedEventArgs(previous, state));
            }
        }

        /// <summary>
        /// Unlike UCMA, no registration or server connection is made. The endpoint passes straight
        /// through Establishing to Established, raising StateChanged twice.
        /// </summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                if (Platform.State != PlatformState.Started) throw new InvalidOperationException("Platform not started");
                SetState(LocalEndpointState.Establishing);
                SetState(LocalEndpointState.Established);
                CompletedAsyncResult.Log(GetType().Name + " " + OwnerUri + " established");
            }, callback, state);
        }

        public void EndEstablish(IAsyncResult result)
        {
        }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                if (State == LocalEndpointState.Terminated) return;
                SetState(LocalEndpointState.Terminating);
                lock (m_incoming) { m_incoming.Clear(); }
                SetState(LocalEndpointState.Terminated);
                CompletedAsyncResult.Log(GetType().Name + " " + OwnerUri + " terminated");
            }, callback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
        }

        public void RegisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (m_incoming) { m_incoming[typeof(TCall)] = handler; }
        }

        public void UnregisterForIncomingCall<TCall>(IncomingCallDelegate<TCall> handler) where TCall : Call
        {
            lock (m_incoming) { m_incoming.Remove(typeof(TCall)); }
        }

        /// <summary>
        /// Hands an incoming call to the delegate registered for its type; false when none is.
        /// </summary>
        public bool DeliverIncomingCall<TCall>(CallReceivedEventArgs<TCall> e) where TCall : Call
        {
            Delegate d;
            lock (m_incoming)
            {
                if (!m_incoming.TryGetValue(typeof(TCall), out d)) return false;
            }
            ((IncomingCallDelegate<TCall>)d)(this, e);
            return true;
        }
    }

    public class ApplicationEndpoint : LocalEndpoint
    {
        public ApplicationEndpoint(CollaborationPlatform platform, ApplicationEndpointSettings settings)
            : base(platform, settings)
        {
            Settings = settings;
        }

        public ApplicationEndpointSettings Settings { get; private set; }
    }

    public class UserEndpoint : LocalEndpoint
    {
        public UserEndpoint(CollaborationPlatform platform, UserEndpointSettings settings)
            : base(platform, settings)
        {
            Settings = settings;
            PresenceServices = new UserEndpointPresenceServices(this);
        }

        public UserEndpointSettings Settings { get; private set; }
        public UserEndpointPresenceServices PresenceServices { get; private set; }
    }

    public class ConversationParticipant
    {
        public ConversationParticipant(string uri, string phoneUri, string displayName)
        {
            Uri = uri;
            PhoneUri = phoneUri;
            DisplayName = displayName;
        }

        public string Uri { get; private set; }
        public string PhoneUri { get; private set; }
        public string DisplayName { get; private set; }

        public override string ToString()
        {
            return Uri;
        }
    }

    public class ParticipantEndpoint
    {
        public ParticipantEndpoint(ConversationParticipant participant)
        {
            Participant = participant;
        }

        public ConversationParticipant Participant { get; private set; }
    }

    public class ConversationSettings
    {
        public string Priority { get; set; }
        public string Subject { get; set; }
    }

    public enum ConversationState { Idle, Established, Terminating, Terminated }

    public class ConversationProperties
    {
    }

    public class PropertiesChangedEventArgs<T> : EventArgs
    {
    }

    public class ParticipantAttendanceChangedEventArgs : EventArgs
    {
        public int ParticipantCount { get; set; }
    }

    public class LobbyParticipantAttendanceChangedEventArgs : EventArgs
    {
    }

    public class ParticipantPropertiesChangedEventArgs : EventArgs
    {
    }

    public class EscalateToConferenceRequestedEventArgs : EventArgs
    {
    }

    public class Conversation
    {
        public Conversation(LocalEndpoint endpoint, ConversationSettings settings)
        {
            Endpoint = endpoint;
            Settings = settings ?? new ConversationSettings();
            LocalParticipant = new ConversationParticipant(endpoint.OwnerUri, null, null);
        }

        public Conversation(LocalEndpoint endpoint) : this(endpoint, null)
        {
        }

        public LocalEndpoint Endpoint { get; private set; }
        public ConversationSettings Settings { get; private set; }
        public ConversationParticipant LocalParticipant { get; private set; }
        public ConversationState State { get; private set; }

        public event EventHandler<EscalateToConferenceRequestedEventArgs> EscalateToConferenceRequested;
        public event EventHandler<LobbyParticipantAttendanceChangedEventArgs> LobbyParticipantAttendanceChanged;
        public event EventHandler<ParticipantPropertiesChangedEventArgs> ParticipantPropertiesChanged;
        public event EventHandler<PropertiesChangedEventArgs<ConversationProperties>> PropertiesChanged;
        public event EventHandler<ParticipantAttendanceChangedEventArgs> RemoteParticipantAttendanceChanged;
        public event EventHandler<StateChangedEventArgs<ConversationState>> StateChanged;

        /// <summary>Outgoing calls of this conversation show this identity.</summary>
        public void Impersonate(string uri, string phoneUri, string displayName)
        {
            LocalParticipant = new ConversationParticipant(uri, phoneUri, displayName);
        }

        public void EndEscalateToConference(IAsyncResult result)
        {
        }
    }

    public enum CallState { Idle, Incoming, Establishing, Established, Transferring, Terminating, Terminated }

    public enum CallStateTransitionReason { None, LocalRequested, RemoteRequested }

    public class CallMessageData : SipMessageData
    {
        public CallMessageData(IEnumerable<SignalingHeader> headers, string body) : base(headers, body)
        {
        }
    }

    public class CallStateChangedEventArgs : StateChangedEventArgs<CallState>
    {
        public CallStateChangedEventArgs(CallState previous, CallState state, CallStateTransitionReason reason, CallMessageData data)
            : base(previous, state)
        {
            TransitionReason = reason;
            MessageData = data;
        }

        public CallStateTransitionReason TransitionReason { get; private set; }
        public CallMessageData MessageData { get; private set; }
    }

    public class ConversationChangedEventArgs : EventArgs
    {
        public Conversation PreviousConversation { get; set; }
        public Conversation NewConversation { get; set; }
    }

    public class CallProvisionalResponseReceivedEventArgs : EventArgs
    {
        public bool IsEarlyMedia { get; set; }
        public bool IsReliable { get; set; }
    }

    public class RemoteParticipantChangedEventArgs : EventArgs
    {
        public ConversationParticipant OriginalParticipant { get; set; }
    }

    public class CallReceivedEventArgs<TCall> : EventArgs where TCall : Call
    {
        public CallReceivedEventArgs(TCall call, SipRequestData requestData, ConversationParticipant remoteParticipant, TCall callToBeReplaced, string transferredBy)
        {
            Call = call;
            RequestData = requestData;
            RemoteParticipant = remoteParticipant;
            CallToBeReplaced = callToBeReplaced;
            TransferredBy = transferredBy;
        }

        public TCall Call { get; private set; }
        public TCall CallToBeReplaced { get; private set; }
        public SipRequestData RequestData { get; private set; }
        public ConversationParticipant RemoteParticipant { get; private set; }
        public string TransferredBy { get; private set; }
    }

    public class CallEstablishOptions
    {
        public CallEstablishOptions()
        {
            Headers = new SignalingHeaderCollection();
        }

        public CapabilitySupport SupportsReplaces { get; set; }
        public SignalingHeaderCollection Headers { get; private set; }
        public ConnectionContext ConnectionContext { get; set; }
    }

    public class CallAcceptOptions
    {
        public CallAcceptOptions()
        {
            Headers = new SignalingHeaderCollection();
        }

        public CapabilitySupport SupportsReplaces { get; set; }
        public SignalingHeaderCollection Headers { get; private set; }
    }

    public class CallDeclineOptions
    {
        public CallDeclineOptions(int responseCode)
        {
            ResponseCode = responseCode;
        }

        public int ResponseCode { get; private set; }
    }

    public enum CallTransferType { Unattended, Attended }

    public class CallTransferOptions
    {
        public CallTransferOptions(CallTransferType type)
        {
            Type = type;
            Headers = new SignalingHeaderCollection();
        }

        public CallTransferType Type { get; private set; }
        public SignalingHeaderCollection Headers { get; private set; }
    }

    public abstract class Call
    {
        protected Call(Conversation conversation)
        {
            Conversation = conversation;
            // Call-IDs here are fresh GUID strings, not values taken from SIP signaling as in
            // UCMA.
            CallId = Guid.NewGuid().ToString();
            RemoteEndpoint = new ParticipantEndpoint(null);
            conversation.Endpoint.Platform.AddCall(this);
        }

        public object ApplicationContext { get; set; }
        public string CallId { get; internal set; }
        public string OriginalDestinationUri { get; set; }
        public Conversation Conversation { get; private set; }
        public ParticipantEndpoint RemoteEndpoint { get; set; }
        public CallState State { get; private set; }

        /// <summary>The response code this call was declined with, or null.</summary>
        public int? DeclineCode { get; private set; }

        public event EventHandler<CallStateChangedEventArgs> StateChanged;
        public event EventHandler<ConversationChangedEventArgs> ConversationChanged;
        public event EventHandler<CallProvisionalResponseReceivedEventArgs> ProvisionalResponseReceived;
        public event EventHandler<RemoteParticipantChangedEventArgs> RemoteParticipantChanged;
        public event EventHandler<RouteSetStatusChangedEventArgs> RouteSetStatusChanged;

        /// <summary>Moves the call to a new state and raises StateChanged.</summary>
        public void SetState(CallState state, CallMessageData data)
        {
            CallState previous = State;
            State = state;
            if (state == CallState.Terminated)
            {
                Conversation.Endpoint.Platform.RemoveCall(this);
            }
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, new CallStateChangedEventArgs(previous, state, CallStateTransitionReason.LocalRequested, data));
            }
        }

        public void Decline()
        {
            Decline(new CallDeclineOptions(603));
        }

        /// <summary>
        /// Unlike UCMA, no SIP response is sent. The code is only recorded in DeclineCode and
        /// traced, and the call ends at once.
        /// </summary>
        public void Decline(CallDeclineOptions options)
        {
            DeclineCode = options.ResponseCode;
            CompletedAsyncResult.Log("call " + CallId + " declined " + options.ResponseCode);
            SetState(CallState.Terminated, null);
        }

        /// <summary>
        /// Unlike UCMA, no INVITE goes out and the destination is never contacted. The call is
        /// traced with its Call-ID and moves to Established at once.
        /// </summary>
        public IAsyncResult BeginEstablish(string destinationUri, CallEstablishOptions options, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                OriginalDestinationUri = destinationUri;
                CompletedAsyncResult.Log("outgoing call from " + Conversation.LocalParticipant.Uri + " to " + destinationUri + ", Call-ID " + CallId
                    + (options != null && options.ConnectionContext != null ? " via " + options.ConnectionContext : "")
                    + (options != null ? " headers: " + string.Join(", ", options.Headers.Select(h => h.ToString())) : ""));
                SetState(CallState.Establishing, null);
                SetState(CallState.Established, null);
            }, callback, state);
        }

        public IAsyncResult BeginTerminate(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                if (State == CallState.Terminated) return;
                SetState(CallState.Terminating, null);
                SetState(CallState.Terminated, null);
            }, callback, state);
        }

        public void EndTerminate(IAsyncResult result)
        {
        }
    }

    public class InstantMessagingCall : Call
    {
        public InstantMessagingCall(Conversation conversation) : base(conversation)
        {
        }
    }

    public class BackToBackCallSettings
    {
        public BackToBackCallSettings(Call call) : this(call, null)
        {
        }

        public BackToBackCallSettings(Call call, string destinationUri)
        {
            Call = call;
            DestinationUri = destinationUri;
        }

        public Call Call { get; private set; }
        public string DestinationUri { get; private set; }
        public CallAcceptOptions CallAcceptOptions { get; set; }
        public CallEstablishOptions CallEstablishOptions { get; set; }
    }

    public enum BackToBackCallState { Idle, Establishing, Established, Terminating, Terminated }

    public class BackToBackCallStateChangedEventArgs : StateChangedEventArgs<BackToBackCallState>
    {
        public BackToBackCallStateChangedEventArgs(BackToBackCallState previous, BackToBackCallState state)
            : base(previous, state)
        {
        }
    }

    public enum RemoteMediaFlowState { Unknown, Connected, Disconnected }

    public class RemoteMediaFlowStateChangedEventArgs : StateChangedEventArgs<RemoteMediaFlowState>
    {
        public RemoteMediaFlowStateChangedEventArgs(RemoteMediaFlowState previous, RemoteMediaFlowState state)
            : base(previous, state)
        {
        }
    }

    /// <summary>
    /// Joins an incoming leg (Call1, accepted) to an outgoing leg (Call2, established to the
    /// destination). Establishing completes at once.
    /// </summary>
    public class BackToBackCall
    {
        public BackToBackCall(BackToBackCallSettings settings1, BackToBackCallSettings settings2)
        {
            Settings1 = settings1;
            Settings2 = settings2;
        }

        public BackToBackCallSettings Settings1 { get; private set; }
        public BackToBackCallSettings Settings2 { get; private set; }
        public Call Call1 { get { return Settings1.Call; } }
        public Call Call2 { get { return Settings2.Call; } }
        public BackToBackCallState State { get; private set; }

        public event EventHandler<BackToBackCallStateChangedEventArgs> StateChanged;
        public event EventHandler<RemoteMediaFlowStateChangedEventArgs> RemoteMediaFlowStateChanged;

        /// <summary>Moves the call to a new state and raises StateChanged.</summary>
        public void SetState(BackToBackCallState state)
        {
            BackToBackCallState previous = State;
            State = state;
            var handler = StateChanged;
            if (handler != null)
            {
                handler(this, new BackToBackCallStateChangedEventArgs(previous, state));
            }
        }

        /// <summary>
        /// Unlike UCMA, nothing is accepted or signalled. Call1 is simply marked Established, and
        /// Call2 is established to Settings2.DestinationUri or, if that is null, to its
        /// OriginalDestinationUri. The leg handlers are attached before either leg changes state,
        /// so a leg that ends later tears the pair down.
        /// </summary>
        public IAsyncResult BeginEstablish(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                SetState(BackToBackCallState.Establishing);
                Call1.StateChanged += Leg_StateChanged;
                Call2.StateChanged += Leg_StateChanged;
                Call1.SetState(CallState.Established, null);
                Call2.BeginEstablish(Settings2.DestinationUri ?? Call2.OriginalDestinationUri, Settings2.CallEstablishOptions, null, null);
                SetState(BackToBackCallState.Established);
            }, callback, state);
        }

        public void EndEstablish(IAsyncResult result)
        {
        }

        /// <summary>When one leg ends, the back-to-back call ends and takes the other leg down.</summary>
        private void Leg_StateChanged(object sender, CallStateChangedEventArgs e)
        {
            if ((e.State != CallState.Terminating && e.State != CallState.Terminated) || State != BackToBackCallState.Established)
            {
                return;
            }
            SetState(BackToBackCallState.Terminating);
            (sender == Call1 ? Call2 : Call1).BeginTerminate(null, null);
            SetState(BackToBackCallState.Terminated);
        }
    }

    public class ProvisioningFailureException : RealTimeException
    {
        public ProvisioningFailureException(string message, ProvisioningFailureReason reason) : base(message)
        {
            FailureReason = reason;
        }

        public ProvisioningFailureReason FailureReason { get; private set; }
    }

    public enum ProvisioningFailureReason { Unknown, NotFound }
}
