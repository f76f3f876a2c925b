// Stand-in for Microsoft.Rtc.Collaboration.Presence and Microsoft.Rtc.Internal.Collaboration
// (UCMA): presence states, activities and routing categories, and the publishing services of an
// endpoint. Written from the service's calls; each publication is written to Trace.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Rtc.Collaboration.Presence
{
    [Serializable]
    public class LocalizedString
    {
        public LocalizedString(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }

        public override string ToString()
        {
            return Value;
        }
    }

    [Serializable]
    public abstract class PresenceCategory
    {
    }

    public enum DeviceType { Undefined, Computer, RemoteManagedPhone }

    [Serializable]
    public class PresenceActivity
    {
        /// <summary>
        /// The custom tokens are ignored in this stub, unlike UCMA, which keeps them with the
        /// activity.
        /// </summary>
        public PresenceActivity(IEnumerable<LocalizedString> customTokens)
        {
        }

        public string ActivityToken { get; set; }
        public int MinimumAvailability { get; private set; }
        public int MaximumAvailability { get; private set; }

        public void SetAvailabilityRange(int minimum, int maximum)
        {
            MinimumAvailability = minimum;
            MaximumAvailability = maximum;
        }

        public override string ToString()
        {
            return ActivityToken + "[" + MinimumAvailability + "-" + MaximumAvailability + "]";
        }
    }

    /// <summary>A user or machine state. Each static property gives a new instance.</summary>
    [Serializable]
    public class PresenceState : PresenceCategory
    {
        private PresenceState(string kind, long availability)
        {
            Kind = kind;
            AvailabilityValue = availability;
        }

        public string Kind { get; private set; }
        public long AvailabilityValue { get; set; }
        public PresenceActivity Activity { get; set; }
        public DeviceType DeviceType { get; set; }

        public static PresenceState UserAvailable { get { return new PresenceState("user", 3500); } }
        public static PresenceState UserBusy { get { return new PresenceState("user", 6500); } }
        public static PresenceState UserDoNotDisturb { get { return new PresenceState("user", 9500); } }
        public static PresenceState UserBeRightBack { get { return new PresenceState("user", 12500); } }
        public static PresenceState UserAway { get { return new PresenceState("user", 15500); } }
        public static PresenceState UserOffline { get { return new PresenceState("user", 18500); } }
        public static PresenceState EndpointOnline { get { return new PresenceState("machine", 3500); } }
        public static PresenceState EndpointAway { get { return new PresenceState("machine", 15500); } }

        public override string ToString()
        {
            return Kind + "State(" + AvailabilityValue + (Activity != null ? ", " + Activity : "") + (DeviceType != DeviceType.Undefined ? ", " + DeviceType : "") + ")";
        }
    }

    /// <summary>The availability the server computes from an owner's published states.</summary>
    public class AggregateState
    {
        public AggregateState(long availabilityValue)
        {
            AvailabilityValue = availabilityValue;
        }

        public long AvailabilityValue { get; private set; }
    }

    public class LocalPresentityNotificationEventArgs : EventArgs
    {
        public LocalPresentityNotificationEventArgs(AggregateState state)
        {
            AggregatedPresenceState = state;
        }

        public AggregateState AggregatedPresenceState { get; private set; }
    }

    /// <summary>
    /// The owner's own presence. The aggregate is the last published user state, else offline
    /// (18500); subscribers are told it on subscribing and after each change.
    /// </summary>
    public class LocalOwnerPresence
    {
        private PresenceState m_userState;

        public LocalOwnerPresence(LocalEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public LocalEndpoint Endpoint { get; private set; }

        public event EventHandler<LocalPresentityNotificationEventArgs> PresenceNotificationReceived;

        private void Notify()
        {
            var handler = PresenceNotificationReceived;
            if (handler != null)
            {
                handler(this, new LocalPresentityNotificationEventArgs(new AggregateState(m_userState != null ? m_userState.AvailabilityValue : 18500)));
            }
        }

        internal void DeleteUserState()
        {
            m_userState = null;
            Notify();
        }

        public IAsyncResult BeginSubscribe(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(Notify, callback, state);
        }

        /// <summary>
        /// This and the other End methods in this stub return without throwing, whereas UCMA's End
        /// methods rethrow any failure of their operation.
        /// </summary>
        public void EndSubscribe(IAsyncResult result)
        {
        }

        public IAsyncResult BeginRefresh(AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(null, callback, state);
        }

        public void EndRefresh(IAsyncResult result)
        {
        }

        public IAsyncResult BeginPublishPresence(ICollection<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                CompletedAsyncResult.Log("publish presence of " + Endpoint.OwnerUri + ": " + string.Join(", ", categories.Select(c => c.ToString())));
                PresenceState user = categories.OfType<PresenceState>().LastOrDefault(c => c.Kind == "user");
                if (user != null)
                {
                    m_userState = user;
                    Notify();
                }
            }, callback, state);
        }

        public void EndPublishPresence(IAsyncResult result)
        {
        }

        public IAsyncResult BeginDeletePresence(ICollection<PresenceCategory> categories, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                CompletedAsyncResult.Log("delete presence of " + Endpoint.OwnerUri + ": " + string.Join(", ", categories.Select(c => c.ToString())));
                if (categories.OfType<PresenceState>().Any(c => c.Kind == "user"))
                {
                    DeleteUserState();
                }
            }, callback, state);
        }

        public void EndDeletePresence(IAsyncResult result)
        {
        }
    }
}

namespace Microsoft.Rtc.Collaboration
{
    using Microsoft.Rtc.Collaboration.Presence;

    public class UserEndpointPresenceServices
    {
        public UserEndpointPresenceServices(UserEndpoint endpoint)
        {
            Endpoint = endpoint;
        }

        public UserEndpoint Endpoint { get; private set; }

        /// <summary>
        /// The state is only logged in this stub: unlike UCMA, which publishes it for the user, it
        /// leaves LocalOwnerPresence's aggregate as it was and raises no
        /// PresenceNotificationReceived.
        /// </summary>
        public IAsyncResult BeginUpdatePresenceState(PresenceState state, AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(() => CompletedAsyncResult.Log("update presence state of " + Endpoint.OwnerUri + ": " + state), callback, asyncState);
        }

        public void EndUpdatePresenceState(IAsyncResult result)
        {
        }

        public IAsyncResult BeginDeleteUserPresenceState(AsyncCallback callback, object asyncState)
        {
            return CompletedAsyncResult.Run(() =>
            {
                CompletedAsyncResult.Log("delete user presence state of " + Endpoint.OwnerUri);
                Endpoint.LocalOwnerPresence.DeleteUserState();
            }, callback, asyncState);
        }

        public void EndDeleteUserPresenceState(IAsyncResult result)
        {
        }
    }
}

namespace Microsoft.Rtc.Internal.Collaboration
{
    using Microsoft.Rtc.Collaboration.Presence;

    [Serializable]
    public abstract class RoutingCategory : PresenceCategory
    {
    }

    /// <summary>Call forwarding and simultaneous ring of a user.</summary>
    [Serializable]
    public class Routing : RoutingCategory
    {
        public Routing()
        {
            SimultaneousRing = new List<string>();
            CallForwardTo = new List<string>();
        }

        public bool SimultaneousRingEnabled { get; set; }
        public List<string> SimultaneousRing { get; set; }
        public bool CallForwardToTargetsEnabled { get; set; }
        public List<string> CallForwardTo { get; set; }
        public bool CallForwardingEnabled { get; set; }
        public bool ApplyOnlyDuringWorkHoursFromCalendar { get; set; }

        public override string ToString()
        {
            return string.Format("Routing(forwarding={0}, toTargets={1}, forwardTo={2}, simRing={3} [{4}], workHoursOnly={5})",
                CallForwardingEnabled, CallForwardToTargetsEnabled, string.Join(";", CallForwardTo ?? new List<string>()), SimultaneousRingEnabled, string.Join(";", SimultaneousRing ?? new List<string>()), ApplyOnlyDuringWorkHoursFromCalendar);
        }
    }
}
