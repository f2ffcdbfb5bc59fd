// Stand-in for SIPSorcery's SIP dialogue and non-INVITE transaction: a request sent through the
// stand-in's in-process transport, its final response (or failure, or timeout) reported by event.
using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public delegate Task<SocketError> SIPTransactionResponseReceivedDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPTransaction sipTransaction, SIPResponse sipResponse);
    public delegate void SIPTransactionFailedDelegate(SIPTransaction sipTransaction, SocketError failureReason);

    public abstract class SIPTransaction
    {
        /// <summary>How long a transaction waits for its final response (RFC 3261 timer F, 64*T1).</summary>
        public static TimeSpan TimeoutTransaction = TimeSpan.FromSeconds(32);

        protected readonly SIPTransport m_sipTransport;
        public SIPRequest TransactionRequest { get; }
        public SIPEndPoint OutboundProxy { get; }

        protected SIPTransaction(SIPTransport sipTransport, SIPRequest transactionRequest, SIPEndPoint outboundProxy)
        {
            m_sipTransport = sipTransport; TransactionRequest = transactionRequest; OutboundProxy = outboundProxy;
        }
    }

    public class SIPNonInviteTransaction : SIPTransaction
    {
        public event SIPTransactionResponseReceivedDelegate NonInviteTransactionFinalResponseReceived;
        public event SIPTransactionFailedDelegate NonInviteTransactionFailed;

        public SIPNonInviteTransaction(SIPTransport sipTransport, SIPRequest sipRequest, SIPEndPoint outboundProxy)
            : base(sipTransport, sipRequest, outboundProxy) { }

        public void SendRequest() => _ = SendAsync();

        private async Task SendAsync()
        {
            var final = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var result = await m_sipTransport.SendRequestAsync(TransactionRequest, OutboundProxy, response =>
            {
                if (response.StatusCode >= 200 && final.TrySetResult(true))
                    NonInviteTransactionFinalResponseReceived?.Invoke(response.LocalSIPEndPoint, response.RemoteSIPEndPoint, this, response);
            }).ConfigureAwait(false);
            if (result != SocketError.Success) NonInviteTransactionFailed?.Invoke(this, result);
            else if (await Task.WhenAny(final.Task, Task.Delay(TimeoutTransaction)).ConfigureAwait(false) != final.Task && final.TrySetResult(false))
            {
                m_sipTransport.Forget(TransactionRequest);
                NonInviteTransactionFailed?.Invoke(this, SocketError.TimedOut);
            }
        }
    }

    /// <summary>An established INVITE dialogue, from this side: local and remote tags, local CSeq.</summary>
    public class SIPDialogue
    {
        public string CallId;
        public string LocalTag;
        public string RemoteTag;
        /// <summary>The CSeq of the last request this side sent in the dialogue.</summary>
        public int CSeq;
        /// <summary>Where in-dialogue requests go: the remote side's Contact.</summary>
        public SIPURI RemoteTarget;
        public SIPUserField LocalUserField;
        public SIPUserField RemoteUserField;

        /// <summary>A new request in the dialogue, with the next CSeq.</summary>
        public SIPRequest GetInDialogRequest(SIPMethodsEnum method, SIPURI uri = null)
        {
            var cseq = System.Threading.Interlocked.Increment(ref CSeq);
            return new SIPRequest(method, (uri ?? RemoteTarget).CopyOf())
            {
                Header = new SIPHeader(new SIPFromHeader(LocalUserField.Name, LocalUserField.URI, LocalTag),
                    new SIPToHeader(RemoteUserField.Name, RemoteUserField.URI, RemoteTag), cseq, CallId) { CSeqMethod = method }
            };
        }
    }
}
