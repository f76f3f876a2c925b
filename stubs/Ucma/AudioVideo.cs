// Stand-in for Microsoft.Rtc.Collaboration.AudioVideo (UCMA): audio/video calls, their transfer
// and media flow. Written from the service's calls; a transfer completes at once.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Rtc.Signaling;

namespace Microsoft.Rtc.Collaboration
{
    /// <summary>
    /// Event-argument types and audio/video call classes imitating UCMA. A transfer is only traced
    /// through CompletedAsyncResult and completes synchronously. TransferReceived fires only when
    /// RaiseTransferReceived is called.
    /// </summary>
    public enum MediaFlowState { Idle, Active, Terminated }

    public class MediaFlowStateChangedEventArgs : StateChangedEventArgs<MediaFlowState>
    {
        public MediaFlowStateChangedEventArgs(MediaFlowState previous, MediaFlowState state) : base(previous, state)
        {
        }
    }

    public class TransferStateChangedEventArgs : StateChangedEventArgs<ReferState>
    {
        public TransferStateChangedEventArgs(ReferState previous, ReferState state) : base(previous, state)
        {
        }
    }

    public class CallTransferReceivedEventArgs : EventArgs
    {
        public CallTransferReceivedEventArgs(string transferDestination, string transferredBy, Conversation newConversation)
        {
            TransferDestination = transferDestination;
            TransferredBy = transferredBy;
            NewConversation = newConversation;
        }

        public string TransferDestination { get; private set; }
        public string TransferredBy { get; private set; }
        public Conversation NewConversation { get; private set; }
    }

    public enum CallForwardAction { None, Accepted, Declined }

    public class CallForwardReceivedEventArgs : EventArgs
    {
        public CallForwardAction ForwardActionTaken { get; set; }
        public string ForwardDestination { get; set; }
    }

    public class CallMessageReceivedEventArgs : EventArgs
    {
    }

    public class MediaTroubleshootingDataReportedEventArgs : EventArgs
    {
    }
}

namespace Microsoft.Rtc.Collaboration.AudioVideo
{
    public class AudioVideoFlow
    {
        public AudioVideoFlow(AudioVideoCall call)
        {
            Call = call;
        }

        public AudioVideoCall Call { get; private set; }
        public MediaFlowState State { get; private set; }

        public event EventHandler<MediaFlowStateChangedEventArgs> StateChanged;
    }

    public class AudioVideoFlowConfigurationRequestedEventArgs : EventArgs
    {
        public AudioVideoFlowConfigurationRequestedEventArgs(AudioVideoFlow flow)
        {
            Flow = flow;
        }

        public AudioVideoFlow Flow { get; private set; }
    }

    public class AudioVideoCallTransferReceivedEventArgs : CallTransferReceivedEventArgs
    {
        public AudioVideoCallTransferReceivedEventArgs(string transferDestination, string transferredBy, Conversation newConversation)
            : base(transferDestination, transferredBy, newConversation)
        {
        }

        /// <summary>Accepts the REFER: the new call runs in NewConversation.</summary>
        public AudioVideoCall Accept(IEnumerable<SignalingHeader> headers)
        {
            return new AudioVideoCall(NewConversation) { OriginalDestinationUri = TransferDestination };
        }
    }

    public class AudioVideoCall : Call
    {
        public AudioVideoCall(Conversation conversation) : base(conversation)
        {
        }

        public event EventHandler<AudioVideoFlowConfigurationRequestedEventArgs> AudioVideoFlowConfigurationRequested;
        public event EventHandler<CallMessageReceivedEventArgs> CallMessageReceived;
        public event EventHandler<CallForwardReceivedEventArgs> Forwarded;
        public event EventHandler<MediaTroubleshootingDataReportedEventArgs> MediaTroubleshootingDataReported;
        public event EventHandler<AudioVideoCallTransferReceivedEventArgs> TransferReceived;
        public event EventHandler<TransferStateChangedEventArgs> TransferStateChanged;

        /// <summary>A REFER on this call: raises TransferReceived.</summary>
        internal void RaiseTransferReceived(AudioVideoCallTransferReceivedEventArgs e)
        {
            var handler = TransferReceived;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>Transfers this call onto the target call; completes at once.</summary>
        public IAsyncResult BeginTransfer(Call targetCall, CallTransferOptions options, AsyncCallback callback, object state)
        {
            return CompletedAsyncResult.Run(() =>
            {
                CompletedAsyncResult.Log("transfer of call " + CallId + " onto call " + (targetCall == null ? "-" : targetCall.CallId)
                    + (options != null ? " headers: " + string.Join(", ", options.Headers.Select(h => h.ToString())) : ""));
            }, callback, state);
        }

        public void EndTransfer(IAsyncResult result)
        {
        }
    }
}
