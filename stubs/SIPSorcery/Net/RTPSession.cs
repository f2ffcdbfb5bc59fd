// Stand-in for SIPSorcery's RTPSession, AudioStream and MediaStreamTrack. In place of UDP sockets
// a session binds its address and port in a process-wide table (RtpNetwork) and RTP sent to the
// remote address and port of the remote SDP reaches the session bound there, through a queue read
// on its own task. SDES (RTP/SAVP) only renders and checks the a=crypto lines: nothing is
// encrypted.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using SIPSorcery.SIP.App;

namespace SIPSorcery.Net
{
    /// <summary>A list of formats offered for one media type, local or remote.</summary>
    public class MediaStreamTrack
    {
        public SDPMediaTypesEnum Kind { get; }
        public uint Ssrc { get; set; }
        public MediaStreamStatusEnum StreamStatus { get; set; }
        public List<SDPAudioVideoMediaFormat> Capabilities { get; set; }

        public MediaStreamTrack(SDPMediaTypesEnum kind, bool isRemote, List<SDPAudioVideoMediaFormat> capabilities,
            MediaStreamStatusEnum streamStatus = MediaStreamStatusEnum.SendRecv)
        {
            Kind = kind;
            Capabilities = capabilities ?? new List<SDPAudioVideoMediaFormat>();
            StreamStatus = streamStatus;
            Ssrc = (uint)Random.Shared.NextInt64(1, uint.MaxValue);
        }
    }

    /// <summary>The audio stream of a session: its tracks, destination and RTP counters.</summary>
    public class AudioStream
    {
        internal ushort SequenceNumber = (ushort)Random.Shared.Next(ushort.MaxValue);
        internal uint Timestamp = (uint)Random.Shared.NextInt64(uint.MaxValue);

        public MediaStreamTrack LocalTrack { get; internal set; }
        public MediaStreamTrack RemoteTrack { get; internal set; }
        public IPEndPoint DestinationEndPoint { get; set; }
        /// <summary>The telephone-event payload ID both sides agreed on, or -1.</summary>
        public int NegotiatedRtpEventPayloadID { get; internal set; } = -1;
        public RTCPSession RtcpSession { get; } = new RTCPSession();
    }

    public class RTPSession : IMediaSession, IDisposable
    {
        public const int DTMF_EVENT_DURATION = 1200;
        public const int DTMF_EVENT_PAYLOAD_ID = 101;
        private const string TelephoneEvent = "telephone-event";

        private readonly object _sendLock = new object();
        private readonly RtpNetwork.Binding _binding;
        private readonly string _sdpSessionId = Random.Shared.Next(1, int.MaxValue).ToString();
        private ulong _sdpVersion;
        private SDPSecurityDescription _localCrypto;
        private volatile bool _rtpEventInProgress;

        public RTPSession(bool isMediaMultiplexed, bool isRtcpMultiplexed, bool isSecure, IPAddress bindAddress = null, int bindPort = 0)
        {
            IsSecure = isSecure;
            // Here isMediaMultiplexed and isRtcpMultiplexed are ignored, and each session holds
            // one binding that carries no RTCP. In SIPSorcery these flags decide how many sockets
            // are opened and whether RTP and RTCP share a port.
            _binding = RtpNetwork.Bind(bindAddress ?? IPAddress.Any, bindPort, Receive);
        }

        public bool IsSecure { get; }
        public bool IsStarted { get; private set; }
        public bool IsClosed { get; private set; }
        /// <summary>When false, RTP from any endpoint other than the remote SDP's is dropped.</summary>
        public bool AcceptRtpFromAny { get; set; }
        public SDP RemoteDescription { get; private set; }
        public List<AudioStream> AudioStreamList { get; } = new List<AudioStream>();
        public AudioStream AudioStream => AudioStreamList.FirstOrDefault();
        public MediaStreamTrack AudioLocalTrack => AudioStream?.LocalTrack;
        public MediaStreamTrack AudioRemoteTrack => AudioStream?.RemoteTrack;
        public IPEndPoint AudioDestinationEndPoint => AudioStream?.DestinationEndPoint;

        public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket> OnRtpPacketReceived;
        public event Action<IPEndPoint, RTPEvent, RTPHeader> OnRtpEvent;

        public void addTrack(MediaStreamTrack track)
        {
            // This stub throws for any track that is not audio. SIPSorcery's RTPSession also
            // accepts video tracks, each with its own stream.
            if (track.Kind != SDPMediaTypesEnum.audio) throw new NotSupportedException("The stand-in carries audio only.");
            if (AudioStream == null) AudioStreamList.Add(new AudioStream());
            AudioStream.LocalTrack = track;
        }

        public virtual SDP CreateOffer(IPAddress connectionAddress = null) =>
            Describe(connectionAddress, AudioLocalTrack?.Capabilities, AudioLocalTrack?.StreamStatus ?? MediaStreamStatusEnum.SendRecv);

        public virtual SDP CreateAnswer(IPAddress connectionAddress = null)
        {
            if (RemoteDescription == null || AudioStream == null) throw new InvalidOperationException("An answer needs the remote offer first.");
            var formats = SDPAudioVideoMediaFormat.GetCompatibleFormats(AudioLocalTrack.Capabilities, AudioRemoteTrack.Capabilities);
            return Describe(connectionAddress, formats, AnswerStatus(AudioLocalTrack.StreamStatus, AudioRemoteTrack.StreamStatus));
        }

        private SDP Describe(IPAddress connectionAddress, List<SDPAudioVideoMediaFormat> formats, MediaStreamStatusEnum status)
        {
            var address = connectionAddress ?? (_binding.EndPoint.Address.Equals(IPAddress.Any) ? IPAddress.Loopback : _binding.EndPoint.Address);
            var sdp = new SDP(address) { SessionId = _sdpSessionId, AnnouncementVersion = _sdpVersion++, Connection = new SDPConnectionInformation(address) };
            if (formats == null) return sdp;
            var audio = new SDPMediaAnnouncement(SDPMediaTypesEnum.audio, _binding.EndPoint.Port, formats)
            {
                Transport = IsSecure ? "RTP/SAVP" : "RTP/AVP",
                MediaStreamStatus = status
            };
            if (IsSecure) audio.SecurityDescriptions.Add(_localCrypto ??= SDPSecurityDescription.CreateNew());
            sdp.Media.Add(audio);
            return sdp;
        }

        /// <summary>The direction that answers a remote direction, within what the local track allows.</summary>
        private static MediaStreamStatusEnum AnswerStatus(MediaStreamStatusEnum local, MediaStreamStatusEnum remote)
        {
            var send = CanSend(local) && (remote == MediaStreamStatusEnum.SendRecv || remote == MediaStreamStatusEnum.RecvOnly);
            var receive = (local == MediaStreamStatusEnum.SendRecv || local == MediaStreamStatusEnum.RecvOnly) && CanSend(remote);
            return send ? (receive ? MediaStreamStatusEnum.SendRecv : MediaStreamStatusEnum.SendOnly)
                : receive ? MediaStreamStatusEnum.RecvOnly : MediaStreamStatusEnum.Inactive;
        }

        private static bool CanSend(MediaStreamStatusEnum status) => status == MediaStreamStatusEnum.SendRecv || status == MediaStreamStatusEnum.SendOnly;

        public virtual SetDescriptionResultEnum SetRemoteDescription(SdpType sdpType, SDP sessionDescription)
        {
            var audio = sessionDescription?.Media.FirstOrDefault(media => media.Media == SDPMediaTypesEnum.audio && media.Port != 0);
            if (audio == null || AudioStream == null) return SetDescriptionResultEnum.NoMatchingMediaType;
            // SDES: a secure session needs RTP/SAVP with a key, a plain one refuses it.
            if (IsSecure != (audio.Transport == "RTP/SAVP") || (IsSecure && audio.SecurityDescriptions.Count == 0)) return SetDescriptionResultEnum.Error;
            var remoteFormats = audio.MediaFormats.Values.ToList();
            if (!SDPAudioVideoMediaFormat.GetCompatibleFormats(AudioLocalTrack.Capabilities, remoteFormats).Any(format => format.Name() != TelephoneEvent))
                return SetDescriptionResultEnum.AudioIncompatible;
            var address = audio.Connection?.ConnectionAddress ?? sessionDescription.Connection?.ConnectionAddress;
            if (!IPAddress.TryParse(address, out var ip)) return SetDescriptionResultEnum.Error;
            RemoteDescription = sessionDescription;
            AudioStream.RemoteTrack = new MediaStreamTrack(SDPMediaTypesEnum.audio, true, remoteFormats,
                audio.MediaStreamStatus ?? sessionDescription.SessionMediaStreamStatus ?? MediaStreamStatusEnum.SendRecv);
            AudioStream.DestinationEndPoint = new IPEndPoint(ip, audio.Port);
            var rtpEvent = remoteFormats.FirstOrDefault(format => format.Name() == TelephoneEvent);
            AudioStream.NegotiatedRtpEventPayloadID = !rtpEvent.IsEmpty() && AudioLocalTrack.Capabilities.Any(format => format.Name() == TelephoneEvent) ? rtpEvent.ID : -1;
            return SetDescriptionResultEnum.OK;
        }

        public virtual void SetMediaStreamStatus(SDPMediaTypesEnum kind, MediaStreamStatusEnum status)
        {
            if (kind == SDPMediaTypesEnum.audio && AudioLocalTrack != null) AudioLocalTrack.StreamStatus = status;
        }

        /// <summary>The first local format the remote also offers (with the remote's payload ID), or Empty.</summary>
        public SDPAudioVideoMediaFormat GetSendingFormat(SDPMediaTypesEnum mediaType)
        {
            if (mediaType != SDPMediaTypesEnum.audio || AudioRemoteTrack == null) return SDPAudioVideoMediaFormat.Empty;
            return SDPAudioVideoMediaFormat.GetCompatibleFormats(AudioLocalTrack.Capabilities, AudioRemoteTrack.Capabilities)
                .FirstOrDefault(format => format.Name() != TelephoneEvent);
        }

        public virtual Task Start()
        {
            // This stub only sets IsStarted, so no RTCP reports are ever scheduled. SIPSorcery's
            // Start also starts the RTCP session of each stream.
            if (!IsClosed) IsStarted = true;
            return Task.CompletedTask;
        }

        /// <summary>Whether RTP goes out: started, not closed, and both directions allow it.</summary>
        private bool CanSendRtp => IsStarted && !IsClosed && AudioDestinationEndPoint != null &&
            CanSend(AudioLocalTrack.StreamStatus) && AnswerStatus(AudioLocalTrack.StreamStatus, AudioRemoteTrack.StreamStatus) is MediaStreamStatusEnum.SendRecv or MediaStreamStatusEnum.SendOnly;

        /// <summary>Sends one audio frame in the sending format and moves the timestamp on by its duration.</summary>
        public void SendAudio(uint durationRtpUnits, byte[] sample)
        {
            lock (_sendLock)
            {
                var format = GetSendingFormat(SDPMediaTypesEnum.audio);
                // Audio waits while a telephone-event is being sent; its time still passes.
                if (!format.IsEmpty() && !_rtpEventInProgress && CanSendRtp) Send(format.ID, sample, AudioStream.Timestamp);
                AudioStream.Timestamp += durationRtpUnits;
            }
        }

        /// <summary>Sends an RFC 4733 DTMF tone of DTMF_EVENT_DURATION.</summary>
        public Task SendDtmf(byte key, CancellationToken ct) =>
            SendDtmfEvent(new RTPEvent(key, false, RTPEvent.DEFAULT_VOLUME, DTMF_EVENT_DURATION, AudioStream?.NegotiatedRtpEventPayloadID ?? -1), ct);

        /// <summary>
        /// Sends the event's first packet (marker set), one packet every 20 ms with the duration so
        /// far, then the end packet three times, all on one timestamp. Audio is held back meanwhile.
        /// </summary>
        public async Task SendDtmfEvent(RTPEvent rtpEvent, CancellationToken cancellationToken)
        {
            if (rtpEvent.PayloadTypeID < 0) throw new InvalidOperationException("telephone-event was not negotiated.");
            if (!CanSendRtp) return;
            uint timestamp;
            const ushort step = 160;
            lock (_sendLock) { _rtpEventInProgress = true; timestamp = AudioStream.Timestamp; }
            try
            {
                var total = rtpEvent.Duration;
                for (ushort duration = step; duration < total; duration += step)
                {
                    lock (_sendLock) Send(rtpEvent.PayloadTypeID, new RTPEvent(rtpEvent.EventID, false, rtpEvent.Volume, duration, rtpEvent.PayloadTypeID).GetEventPayload(), timestamp);
                    await Task.Delay(20, cancellationToken).ConfigureAwait(false);
                }
                var end = new RTPEvent(rtpEvent.EventID, true, rtpEvent.Volume, total, rtpEvent.PayloadTypeID).GetEventPayload();
                for (var repeat = 0; repeat < RTPEvent.DUPLICATE_COUNT; repeat++)
                    lock (_sendLock) Send(rtpEvent.PayloadTypeID, end, timestamp);
            }
            finally { _rtpEventInProgress = false; }
        }

        private void Send(int payloadType, byte[] payload, uint timestamp)
        {
            var packet = new RTPPacket
            {
                Header = new RTPHeader
                {
                    PayloadType = payloadType, SequenceNumber = AudioStream.SequenceNumber++,
                    Timestamp = timestamp, SyncSource = AudioLocalTrack.Ssrc
                },
                Payload = (byte[])payload.Clone()
            };
            AudioStream.RtcpSession.RecordRtpPacketSend(packet);
            RtpNetwork.Send(_binding, AudioDestinationEndPoint, packet);
        }

        private void Receive(IPEndPoint remoteEndPoint, RTPPacket packet)
        {
            if (!IsStarted || IsClosed || AudioStream == null) return;
            if (!AcceptRtpFromAny && !remoteEndPoint.Equals(AudioDestinationEndPoint)) return;
            var format = AudioRemoteTrack?.Capabilities.FirstOrDefault(f => f.ID == packet.Header.PayloadType) ?? default;
            AudioStream.RtcpSession.RecordRtpPacketReceived(packet, format.IsEmpty() ? 8000 : format.ClockRate());
            if (packet.Header.PayloadType == AudioStream.NegotiatedRtpEventPayloadID)
                OnRtpEvent?.Invoke(remoteEndPoint, new RTPEvent(packet.Payload) { PayloadTypeID = packet.Header.PayloadType }, packet.Header);
            else OnRtpPacketReceived?.Invoke(remoteEndPoint, SDPMediaTypesEnum.audio, packet);
        }

        public virtual void Close(string reason)
        {
            // The reason is ignored here and nothing goes to the remote side. SIPSorcery's Close
            // sends an RTCP BYE carrying the reason before it closes its sockets.
            if (IsClosed) return;
            IsClosed = true;
            _binding.Dispose();
        }

        public virtual void Dispose() => Close("disposed");
    }

    /// <summary>
    /// The process-wide table of bound RTP endpoints that takes the place of UDP. A packet sent to
    /// an endpoint where nothing is bound is lost, as a datagram would be.
    /// </summary>
    internal static class RtpNetwork
    {
        private static readonly ConcurrentDictionary<IPEndPoint, Binding> Bindings = new ConcurrentDictionary<IPEndPoint, Binding>();
        private static int _allocated;

        internal sealed class Binding : IDisposable
        {
            private readonly Channel<(IPEndPoint, RTPPacket)> _queue = Channel.CreateBounded<(IPEndPoint, RTPPacket)>(
                new BoundedChannelOptions(500) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });

            public IPEndPoint EndPoint { get; }

            public Binding(IPEndPoint endPoint, Action<IPEndPoint, RTPPacket> receive)
            {
                EndPoint = endPoint;
                _ = Task.Run(async () =>
                {
                    await foreach (var (source, packet) in _queue.Reader.ReadAllAsync().ConfigureAwait(false))
                        try { receive(source, packet); } catch { /* A handler fault loses the packet, as a socket would. */ }
                });
            }

            /// <summary>Where packets from this binding appear to come from.</summary>
            public IPEndPoint Source => EndPoint.Address.Equals(IPAddress.Any) ? new IPEndPoint(IPAddress.Loopback, EndPoint.Port) : EndPoint;

            public void Deliver(IPEndPoint source, RTPPacket packet) => _queue.Writer.TryWrite((source, packet));

            public void Dispose()
            {
                Bindings.TryRemove(new KeyValuePair<IPEndPoint, Binding>(EndPoint, this));
                _queue.Writer.TryComplete();
            }
        }

        /// <summary>Binds the address and port; port 0 takes the next free even port from 10000.</summary>
        internal static Binding Bind(IPAddress address, int port, Action<IPEndPoint, RTPPacket> receive)
        {
            for (var attempt = 0; attempt < 30000; attempt++)
            {
                var candidate = port != 0 ? port : 10000 + Interlocked.Add(ref _allocated, 2) % 50000;
                var endPoint = new IPEndPoint(address, candidate);
                var taken = Bindings.ContainsKey(new IPEndPoint(IPAddress.Any, candidate)) ||
                    (address.Equals(IPAddress.Any) && Bindings.Keys.Any(key => key.Port == candidate));
                if (!taken)
                {
                    var binding = new Binding(endPoint, receive);
                    if (Bindings.TryAdd(endPoint, binding)) return binding;
                    binding.Dispose();
                }
                if (port != 0) throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.AddressAlreadyInUse);
            }
            throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.AddressAlreadyInUse);
        }

        internal static void Send(Binding from, IPEndPoint to, RTPPacket packet)
        {
            if (to == null) return;
            if (Bindings.TryGetValue(to, out var target) || Bindings.TryGetValue(new IPEndPoint(IPAddress.Any, to.Port), out target))
                target.Deliver(from.Source, packet);
        }
    }
}
