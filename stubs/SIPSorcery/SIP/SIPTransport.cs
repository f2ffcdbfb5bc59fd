// Stand-in for SIPSorcery's SIPTransport and SIP channels. In place of sockets it joins the
// SIPTransport instances of one process: a channel opened on an address and port is reachable
// there (a request to an endpoint where nothing listens fails as an unreachable host does), each
// transport takes its messages one by one from its own queue, and the stand-in is the registrar
// and proxy of every domain (see SIPRegistrar). TLS does no cryptography: it is a channel named tls.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace SIPSorcery.SIP
{
    public delegate Task SIPTransportRequestAsyncDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
    public delegate void SIPTransportRequestTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPRequest sipRequest);
    public delegate void SIPTransportResponseTraceDelegate(SIPEndPoint localSIPEndPoint, SIPEndPoint remoteEndPoint, SIPResponse sipResponse);

    /// <summary>A listening channel: binding it takes its protocol, address and port in this process.</summary>
    public abstract class SIPChannel : IDisposable
    {
        private static readonly ConcurrentDictionary<string, SIPChannel> Bound = new ConcurrentDictionary<string, SIPChannel>();
        private static int _ephemeralPort = 49151;
        private readonly string _key;
        internal SIPTransport Owner;

        public SIPProtocolsEnum SIPProtocol { get; }
        public IPEndPoint ListeningEndPoint { get; }
        public SIPEndPoint ListeningSIPEndPoint => new SIPEndPoint(SIPProtocol, ListeningEndPoint);
        public bool IsClosed { get; private set; }

        /// <summary>Binds like a socket: port 0 takes a free port, a taken one throws AddressAlreadyInUse.</summary>
        protected SIPChannel(SIPProtocolsEnum protocol, IPEndPoint endPoint)
        {
            SIPProtocol = protocol;
            if (endPoint.Port == 0)
            {
                do endPoint = new IPEndPoint(endPoint.Address, Interlocked.Increment(ref _ephemeralPort));
                while (!Bound.TryAdd(Key(protocol, endPoint.Address, endPoint.Port), this));
            }
            else if (!Bound.TryAdd(Key(protocol, endPoint.Address, endPoint.Port), this))
                throw new SocketException((int)SocketError.AddressAlreadyInUse);
            ListeningEndPoint = endPoint;
            _key = Key(protocol, endPoint.Address, endPoint.Port);
        }

        private static string Key(SIPProtocolsEnum protocol, IPAddress address, int port) => $"{protocol}:{address}:{port}";

        /// <summary>The channel listening at the end point; a wildcard binding takes loopback traffic.</summary>
        internal static SIPChannel Find(SIPEndPoint endPoint)
        {
            if (Bound.TryGetValue(Key(endPoint.Protocol, endPoint.Address, endPoint.Port), out var channel)) return channel;
            if (IPAddress.IsLoopback(endPoint.Address) &&
                (Bound.TryGetValue(Key(endPoint.Protocol, IPAddress.Any, endPoint.Port), out channel) ||
                 Bound.TryGetValue(Key(endPoint.Protocol, IPAddress.IPv6Any, endPoint.Port), out channel))) return channel;
            return null;
        }

        /// <summary>The end point as the other side sees it: a wildcard address reads as loopback.</summary>
        internal static SIPEndPoint Seen(SIPEndPoint endPoint) =>
            endPoint.Address.Equals(IPAddress.Any) ? new SIPEndPoint(endPoint.Protocol, IPAddress.Loopback, endPoint.Port)
            : endPoint.Address.Equals(IPAddress.IPv6Any) ? new SIPEndPoint(endPoint.Protocol, IPAddress.IPv6Loopback, endPoint.Port) : endPoint;

        public void Close()
        {
            IsClosed = true;
            Bound.TryRemove(new KeyValuePair<string, SIPChannel>(_key, this));
        }

        public void Dispose() => Close();
    }

    public class SIPUDPChannel : SIPChannel
    {
        public SIPUDPChannel(IPAddress listenAddress, int listenPort) : base(SIPProtocolsEnum.udp, new IPEndPoint(listenAddress, listenPort)) { }
        public SIPUDPChannel(IPEndPoint endPoint) : base(SIPProtocolsEnum.udp, endPoint) { }
    }

    public class SIPTCPChannel : SIPChannel
    {
        public SIPTCPChannel(IPEndPoint endPoint) : base(SIPProtocolsEnum.tcp, endPoint) { }
    }

    public class SIPTLSChannel : SIPChannel
    {
        public SIPTLSChannel(X509Certificate2 serverCertificate, IPEndPoint endPoint) : base(SIPProtocolsEnum.tls, endPoint) { }
    }

    public class SIPTransport : IDisposable
    {
        private readonly List<SIPChannel> _channels = new List<SIPChannel>();
        private readonly Channel<Action> _inbox = Channel.CreateUnbounded<Action>(new UnboundedChannelOptions { SingleReader = true });
        private readonly ConcurrentDictionary<string, Action<SIPResponse>> _pending = new ConcurrentDictionary<string, Action<SIPResponse>>();

        public event SIPTransportRequestAsyncDelegate SIPTransportRequestReceived;
        public event SIPTransportRequestTraceDelegate SIPRequestInTraceEvent;
        public event SIPTransportRequestTraceDelegate SIPRequestOutTraceEvent;
        public event SIPTransportResponseTraceDelegate SIPResponseInTraceEvent;
        public event SIPTransportResponseTraceDelegate SIPResponseOutTraceEvent;

        public SIPTransport()
        {
            _ = Task.Run(async () =>
            {
                await foreach (var deliver in _inbox.Reader.ReadAllAsync())
                    try { deliver(); } catch { /* A faulty handler loses its message, as a stack logs and drops it. */ }
            });
        }

        public void AddSIPChannel(SIPChannel sipChannel)
        {
            lock (_channels) _channels.Add(sipChannel);
            sipChannel.Owner = this;
        }

        /// <summary>The end point of the first open channel for the protocol, or null.</summary>
        public SIPEndPoint GetDefaultSIPEndPoint(SIPProtocolsEnum protocol = SIPProtocolsEnum.udp)
        {
            lock (_channels)
                return _channels.Where(c => !c.IsClosed && c.SIPProtocol == protocol).Select(c => SIPChannel.Seen(c.ListeningSIPEndPoint)).FirstOrDefault();
        }

        /// <summary>
        /// Sends to the outbound proxy if given, else to the request URI: an IP address is a channel of
        /// this process, a domain goes through the stand-in registrar, which answers REGISTER and OPTIONS
        /// itself and hands other requests to the registered user's transport (404 when none did).
        /// Responses to the request go to onResponse.
        /// </summary>
        internal Task<SocketError> SendRequestAsync(SIPRequest request, SIPEndPoint outboundProxy, Action<SIPResponse> onResponse)
        {
            var protocol = outboundProxy?.Protocol ?? request.URI.Protocol;
            var local = GetDefaultSIPEndPoint(protocol);
            if (local == null) return Task.FromResult(SocketError.ProtocolNotSupported);
            request.LocalSIPEndPoint = local;
            var key = Key(request.Header);
            if (onResponse != null) _pending[key] = onResponse;
            var destination = outboundProxy;
            if (destination == null && IPAddress.TryParse(request.URI.HostAddress.Trim('[', ']'), out var address))
                destination = new SIPEndPoint(protocol, address,
                    int.TryParse(request.URI.HostPort, out var port) ? port : protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
            var proxied = destination == null;
            var answer = proxied ? SIPRegistrar.Handle(request) : null;
            if (proxied && answer == null && (destination = SIPRegistrar.Lookup(request.URI)) == null)
                answer = SIPRegistrar.Reply(request, SIPResponseStatusCodesEnum.NotFound);
            SIPRequestOutTraceEvent?.Invoke(local, destination, request);
            var channel = destination == null ? null : SIPChannel.Find(destination);
            // A binding whose channel has closed is a user that cannot be reached just now.
            if (proxied && answer == null && channel?.Owner == null)
                answer = SIPRegistrar.Reply(request, SIPResponseStatusCodesEnum.TemporarilyUnavailable);
            if (answer != null)
            {
                if (request.Method != SIPMethodsEnum.ACK) Post(() => ReceiveResponse(answer));
                return Task.FromResult(SocketError.Success);
            }
            if (channel?.Owner == null)
            {
                _pending.TryRemove(key, out _);
                return Task.FromResult(SocketError.HostUnreachable);
            }
            var copy = request.Copy();
            copy.LocalSIPEndPoint = SIPChannel.Seen(channel.ListeningSIPEndPoint);
            copy.RemoteSIPEndPoint = local;
            channel.Owner.Post(() => channel.Owner.ReceiveRequest(copy));
            return Task.FromResult(SocketError.Success);
        }

        /// <summary>Sends the response back to the channel named by its RemoteSIPEndPoint.</summary>
        public Task<SocketError> SendResponseAsync(SIPResponse sipResponse, bool waitForDns = false)
        {
            SIPResponseOutTraceEvent?.Invoke(sipResponse.LocalSIPEndPoint, sipResponse.RemoteSIPEndPoint, sipResponse);
            var channel = sipResponse.RemoteSIPEndPoint == null ? null : SIPChannel.Find(sipResponse.RemoteSIPEndPoint);
            if (channel?.Owner == null) return Task.FromResult(SocketError.HostUnreachable);
            var copy = sipResponse.Copy();
            copy.LocalSIPEndPoint = sipResponse.RemoteSIPEndPoint;
            copy.RemoteSIPEndPoint = sipResponse.LocalSIPEndPoint;
            channel.Owner.Post(() => channel.Owner.ReceiveResponse(copy));
            return Task.FromResult(SocketError.Success);
        }

        /// <summary>Stops waiting for responses to the request.</summary>
        internal void Forget(SIPRequest request) => _pending.TryRemove(Key(request.Header), out _);

        private static string Key(SIPHeader header) => $"{header.CallId}|{header.From?.FromTag}|{header.CSeq}|{header.CSeqMethod}";

        private void Post(Action deliver) => _inbox.Writer.TryWrite(deliver);

        private void ReceiveRequest(SIPRequest request)
        {
            SIPRequestInTraceEvent?.Invoke(request.LocalSIPEndPoint, request.RemoteSIPEndPoint, request);
            foreach (SIPTransportRequestAsyncDelegate handler in SIPTransportRequestReceived?.GetInvocationList() ?? Array.Empty<Delegate>())
                _ = handler(request.LocalSIPEndPoint, request.RemoteSIPEndPoint, request);
        }

        private void ReceiveResponse(SIPResponse response)
        {
            SIPResponseInTraceEvent?.Invoke(response.LocalSIPEndPoint, response.RemoteSIPEndPoint, response);
            var key = Key(response.Header);
            if (!_pending.TryGetValue(key, out var onResponse)) return;
            if (response.StatusCode >= 200) _pending.TryRemove(key, out _);
            onResponse(response);
        }

        /// <summary>Closes the channels; nothing reaches this transport afterwards.</summary>
        public void Shutdown()
        {
            lock (_channels) foreach (var channel in _channels) channel.Close();
            _pending.Clear();
            _inbox.Writer.TryComplete();
        }

        public void Dispose() => Shutdown();
    }

    /// <summary>
    /// The stand-in's registrar and proxy for every domain: REGISTER binds user@domain to the
    /// channel that registered it until the binding is removed (Expires 0) or expires. It challenges
    /// with a digest nonce and takes an answer to a nonce it issued, whatever the password: it holds
    /// no accounts to check one against.
    /// </summary>
    internal static class SIPRegistrar
    {
        private static readonly ConcurrentDictionary<string, (SIPEndPoint Contact, DateTime Expiry)> Bindings = new ConcurrentDictionary<string, (SIPEndPoint, DateTime)>();
        private static readonly ConcurrentDictionary<string, string> Nonces = new ConcurrentDictionary<string, string>();

        private static string AddressOfRecord(SIPURI uri) => $"{uri.User}@{uri.HostAddress}".ToLowerInvariant();

        internal static SIPResponse Reply(SIPRequest request, SIPResponseStatusCodesEnum status)
        {
            var response = SIPResponse.GetResponse(request, status, null);
            response.Header.To.ToTag ??= SIPHeader.GetDefaultTag();
            response.RemoteSIPEndPoint = null;
            return response;
        }

        /// <summary>The registrar's own answer to REGISTER and OPTIONS; null for requests it proxies.</summary>
        internal static SIPResponse Handle(SIPRequest request)
        {
            if (request.Method == SIPMethodsEnum.OPTIONS) return Reply(request, SIPResponseStatusCodesEnum.Ok);
            if (request.Method != SIPMethodsEnum.REGISTER) return null;
            var realm = request.URI.HostAddress.ToLowerInvariant();
            var answer = request.Header.AuthenticationHeaders.Select(h => h.SIPDigest)
                .FirstOrDefault(d => d.AuthorisationType == SIPAuthorisationHeadersEnum.Authorize);
            if (answer == null || string.IsNullOrEmpty(answer.Response) || !Nonces.TryRemove(answer.Nonce ?? "", out var issuedRealm) || issuedRealm != answer.Realm)
            {
                var nonce = Guid.NewGuid().ToString("N");
                Nonces[nonce] = realm;
                var challenge = Reply(request, SIPResponseStatusCodesEnum.Unauthorised);
                challenge.Header.AuthenticationHeaders.Add(new SIPAuthenticationHeader(
                    new SIPAuthorisationDigest(SIPAuthorisationHeadersEnum.WWWAuthenticate) { Realm = realm, Nonce = nonce }));
                return challenge;
            }
            var aor = AddressOfRecord(request.Header.To.ToURI);
            var expires = request.Header.Expires >= 0 ? request.Header.Expires : 3600;
            if (expires == 0) Bindings.TryRemove(aor, out _);
            else Bindings[aor] = (request.LocalSIPEndPoint, DateTime.UtcNow.AddSeconds(expires));
            var ok = Reply(request, SIPResponseStatusCodesEnum.Ok);
            ok.Header.Expires = expires;
            ok.Header.Contact = new List<SIPContactHeader>(request.Header.Contact);
            return ok;
        }

        /// <summary>The channel that registered the URI's user@domain, while the binding lasts.</summary>
        internal static SIPEndPoint Lookup(SIPURI uri) =>
            Bindings.TryGetValue(AddressOfRecord(uri), out var binding) && binding.Expiry > DateTime.UtcNow ? binding.Contact : null;
    }
}
