// Stand-in for Microsoft.Rtc.Signaling (UCMA): signalling headers, SIP message data, the
// connection manager and the exceptions the service catches. Written from the service's calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Microsoft.Rtc.Signaling
{
    public class SignalingHeader
    {
        private readonly string m_value;

        public SignalingHeader(string name, string value)
        {
            Name = name;
            m_value = value;
        }

        public string Name { get; private set; }

        public string GetValue()
        {
            return m_value;
        }

        public override string ToString()
        {
            return Name + ": " + m_value;
        }
    }

    /// <summary>Header list of the call options; takes a range like List does.</summary>
    public class SignalingHeaderCollection : Collection<SignalingHeader>
    {
        public void AddRange(IEnumerable<SignalingHeader> headers)
        {
            foreach (SignalingHeader h in headers)
            {
                Add(h);
            }
        }
    }

    public class ConnectionContext
    {
        public ConnectionContext(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; private set; }
        public int Port { get; private set; }

        public override string ToString()
        {
            return Host + ":" + Port;
        }
    }

    public class RealTimeConnectionManager
    {
        public bool StrictDispatching { get; set; }
    }

    /// <summary>The To or From header of a SIP message.</summary>
    public class FromToHeader
    {
        public FromToHeader(string uri, string displayName)
        {
            Uri = uri;
            DisplayName = displayName;
        }

        public string Uri { get; private set; }
        public string DisplayName { get; private set; }

        public override string ToString()
        {
            return string.IsNullOrEmpty(DisplayName) ? "<" + Uri + ">" : "\"" + DisplayName + "\" <" + Uri + ">";
        }
    }

    public class SipMessageData
    {
        private readonly string m_body;

        public SipMessageData(IEnumerable<SignalingHeader> headers, string body)
        {
            SignalingHeaders = (headers ?? Enumerable.Empty<SignalingHeader>()).ToList();
            m_body = body ?? "";
        }

        public IEnumerable<SignalingHeader> SignalingHeaders { get; private set; }

        public string GetMessageBodyString()
        {
            return m_body;
        }
    }

    public class SipRequestData : SipMessageData
    {
        public SipRequestData(IEnumerable<SignalingHeader> headers, string body, FromToHeader to)
            : base(headers, body)
        {
            ToHeader = to;
        }

        public FromToHeader ToHeader { get; private set; }
    }

    public class SipResponseData : SipMessageData
    {
        public SipResponseData(int code, IEnumerable<SignalingHeader> headers, string body)
            : base(headers, body)
        {
            ResponseCode = code;
        }

        public int ResponseCode { get; private set; }
    }

    public class StateChangedEventArgs<T> : EventArgs
    {
        public StateChangedEventArgs(T previous, T state)
        {
            PreviousState = previous;
            State = state;
        }

        public T PreviousState { get; private set; }
        public T State { get; private set; }
    }

    public enum RouteSetStatus { Unknown, Up, Down }

    public enum ReferState { Accepted, Declined, Terminated }

    public class RouteSetStatusChangedEventArgs : EventArgs
    {
        public RouteSetStatus RouteSetStatus { get; set; }
    }

    public class RealTimeException : Exception
    {
        public RealTimeException(string message) : base(message) { }
    }

    public class OperationFailureException : RealTimeException
    {
        public OperationFailureException(string message) : base(message) { }
    }

    public class ConnectionFailureException : RealTimeException
    {
        public ConnectionFailureException(string message) : base(message) { }
    }

    public class FailureResponseException : RealTimeException
    {
        public FailureResponseException(string message, int responseCode) : base(message)
        {
            ResponseCode = responseCode;
        }

        public int ResponseCode { get; private set; }
    }

    public class AuthenticationException : FailureResponseException
    {
        public AuthenticationException(string message) : base(message, 401) { }
    }
}
