using System.Net;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorceryMedia.Abstractions;
using SelneVio.Audio;
using SelneVio.Media;

namespace SelneVio.Sip.Sipsorcery;

/// <summary>
/// The RTP media of one call. One audio track offers the call's codecs that VoipAudioEncoder
/// supports, in their order, plus telephone-event. Captured 48 kHz frames (or a prompt, or silence
/// while muted) are resampled to the negotiated format, encoded and sent every 20 ms; received RTP
/// is decoded, resampled to 48 kHz and played. Both directions can be recorded.
/// </summary>
internal sealed class SipsorceryMediaSession : RTPSession, IAsyncDisposable
{
    private const int DeviceRate = 48_000;
    private const int FrameMilliseconds = 20;
    /// <summary>After this long without inbound RTP, while the peer should be sending, the media has failed.</summary>
    private static readonly TimeSpan RtpTimeout = TimeSpan.FromSeconds(30);
    /// <summary>After this long without inbound RTP, stats report NoInboundMedia.</summary>
    private static readonly TimeSpan InboundGrace = TimeSpan.FromSeconds(3);

    private readonly VoipClientOptions _clientOptions;
    private readonly SipsorceryOptions _adapterOptions;
    private readonly IAudioDeviceBackend _audioBackend;
    private readonly bool _allowEarlyMedia;
    private readonly string _callId;
    private readonly VoipAudioEncoder _encoder = new();
    private readonly List<AudioFormat> _known;
    private readonly CancellationTokenSource _stop = new();
    private readonly object _gate = new();
    private IAudioSession? _audio;
    private Task _loops = Task.CompletedTask;
    private Task? _stopped;
    private IPAddress? _discoveredAddress;
    private SDPAudioVideoMediaFormat _sendingSdp = SDPAudioVideoMediaFormat.Empty;
    private AudioFormat? _sendingFormat;
    private Playback? _playback;
    private CallRecorder? _recorder;
    private volatile bool _allowed, _held, _muted;
    private int _failed;

    public SipsorceryMediaSession(IReadOnlyList<Codec> codecs, bool secure, VoipClientOptions clientOptions,
        SipsorceryOptions adapterOptions, IAudioDeviceBackend audioBackend, bool allowEarlyMedia, bool inbound, string callId)
        : base(false, false, secure, IPAddress.Parse(clientOptions.LocalAddress))
    {
        _clientOptions = clientOptions;
        _adapterOptions = adapterOptions;
        _audioBackend = audioBackend;
        _allowEarlyMedia = allowEarlyMedia;
        _callId = callId;
        _known = _encoder.SupportedFormats;
        var capabilities = codecs.Select(codec => codec.ToString()).Where(VoipAudioEncoder.IsSupported)
            .Select(name => _known.First(format => string.Equals(format.FormatName, name, StringComparison.OrdinalIgnoreCase)))
            .Select(format => new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, format.FormatID, format.FormatName,
                format.RtpClockRate, format.ChannelCount, format.Parameters))
            .Append(new SDPAudioVideoMediaFormat(SDPMediaTypesEnum.audio, DTMF_EVENT_PAYLOAD_ID, "telephone-event", 8000, 1, "0-16"))
            .ToList();
        addTrack(new MediaStreamTrack(SDPMediaTypesEnum.audio, false, capabilities));
        VoipAudioEncoder.ApplyNegotiationConstraints(this);
        AcceptRtpFromAny = adapterOptions.AcceptRtpFromAny;
        OnRtpPacketReceived += ReceiveAudio;
    }

    /// <summary>The address the SIP peer sent from (inbound) or is reached at (outbound), when known.</summary>
    public IPAddress? SignallingPeer { get; set; }

    public event EventHandler<MediaStats>? StatsUpdated;
    public event EventHandler<string>? Failed;

    public string? RecordingPath => Volatile.Read(ref _recorder)?.Path;

    internal static Codec? MapCodec(string sdpFormatName) => sdpFormatName?.ToUpperInvariant() switch
    {
        "PCMU" => Codec.Pcmu,
        "PCMA" => Codec.Pcma,
        "G722" => Codec.G722,
        "OPUS" => Codec.Opus,
        "G729" => Codec.G729,
        "GSM" => Codec.Gsm,
        "L16" => Codec.L16,
        _ => null
    };

    /// <summary>
    /// Looks for a public media address as MediaNatTraversal asks (bounded by NatDiscoveryTimeout),
    /// then opens the call's audio on the devices chosen in MediaOptions and starts the capture and
    /// stats loops.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        if (_adapterOptions.MediaNatTraversal != MediaNatTraversal.Disabled)
        {
            // RelayOnly withholds host and STUN addresses, and this RTP session allocates no TURN relay.
            if (_adapterOptions.MediaNatTraversal == MediaNatTraversal.Ice && _adapterOptions.IceCandidatePolicy == IceCandidatePolicy.RelayOnly)
                throw new VoipTransportException("The RelayOnly ICE policy needs a TURN relay, which this media session cannot allocate.");
            try { _discoveredAddress = await DiscoverAsync().WaitAsync(_adapterOptions.NatDiscoveryTimeout, cancellationToken).ConfigureAwait(false); }
            catch (TimeoutException) { }
        }
        var media = _clientOptions.Media;
        _audio = await _audioBackend.OpenAsync(new AudioSessionOptions(media.CaptureDeviceId, media.PlaybackDeviceId) { CallId = _callId },
            cancellationToken).ConfigureAwait(false);
        _audio.DeviceLost += (_, args) => Fail($"The audio device was lost: {args.Reason}");
        _loops = Task.WhenAll(Task.Run(CaptureAsync), Task.Run(StatsAsync));
    }

    /// <summary>Asks the configured STUN servers in turn for the public address; null when none finds it.</summary>
    private async Task<IPAddress?> DiscoverAsync()
    {
        foreach (var server in _adapterOptions.IceServers.Where(server => !server.IsTurn))
        {
            if (STUNUri.TryParse(server.Url, out var uri) &&
                await STUNClient.GetPublicIPAddressAsync(uri.Host, uri.Port).ConfigureAwait(false) is { } address) return address;
        }
        return null;
    }

    public override SDP CreateOffer(IPAddress? connectionAddress = null) =>
        base.CreateOffer(connectionAddress ?? _adapterOptions.PublicMediaAddress ?? _discoveredAddress);

    public override SDP CreateAnswer(IPAddress? connectionAddress = null) =>
        base.CreateAnswer(connectionAddress ?? _adapterOptions.PublicMediaAddress ?? _discoveredAddress);

    public override SetDescriptionResultEnum SetRemoteDescription(SIPSorcery.SIP.App.SdpType sdpType, SDP sessionDescription)
    {
        var result = base.SetRemoteDescription(sdpType, sessionDescription);
        // A media address the peer cannot be reached at from here (unspecified, or private while
        // signalling comes from a public address, as behind NAT) is replaced by the signalling peer's.
        if (result == SetDescriptionResultEnum.OK && SignallingPeer is { } peer && AudioDestinationEndPoint is { } destination &&
            (destination.Address.Equals(IPAddress.Any) || IsPrivate(destination.Address) && !IsPrivate(peer)))
            AudioStream.DestinationEndPoint = new IPEndPoint(peer, destination.Port);
        return result;
    }

    private static bool IsPrivate(IPAddress address) => IPAddress.IsLoopback(address) || address.GetAddressBytes() switch
    {
        [10, ..] or [192, 168, ..] or [169, 254, ..] => true,
        [172, var second, ..] => second is >= 16 and <= 31,
        _ => address.IsIPv6LinkLocal || address.IsIPv6SiteLocal
    };

    /// <summary>Lets audio be sent. Before the answer, audio flows only when early media is allowed.</summary>
    public void AllowAudio() => _allowed = true;

    public void SetHeld(bool held) => _held = held;

    /// <summary>While muted, silence is sent in place of the microphone or prompt.</summary>
    public void SetMuted(bool muted) => _muted = muted;

    private bool Sending => (_allowed || _allowEarlyMedia && IsStarted) && !_held;

    /// <summary>The negotiated sending format as VoipAudioEncoder knows it, with the payload ID agreed in SDP.</summary>
    private AudioFormat? SendingFormat()
    {
        var sdp = GetSendingFormat(SDPMediaTypesEnum.audio);
        if (!sdp.Equals(_sendingSdp)) (_sendingSdp, _sendingFormat) = (sdp, sdp.IsEmpty() ? null : ToAudioFormat(sdp));
        return _sendingFormat;
    }

    private AudioFormat? ToAudioFormat(SDPAudioVideoMediaFormat sdp)
    {
        foreach (var known in _known)
            if (string.Equals(known.FormatName, sdp.Name(), StringComparison.OrdinalIgnoreCase))
                return new AudioFormat(known.Codec, sdp.ID, known.ClockRate, known.RtpClockRate, known.ChannelCount, sdp.Fmtp ?? known.Parameters);
        return null;
    }

    private async Task CaptureAsync()
    {
        try
        {
            await foreach (var frame in _audio!.CaptureFramesAsync(_stop.Token).ConfigureAwait(false)) SendFrame(frame);
            if (!_stop.IsCancellationRequested) Fail("The audio capture device stopped.");
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception exception) { Fail($"Audio capture failed: {exception.Message}"); }
    }

    /// <summary>One 20 ms tick: the microphone, the current prompt frame or silence goes out.</summary>
    private void SendFrame(ReadOnlyMemory<short> microphone)
    {
        var format = SendingFormat();
        var pcm = microphone.ToArray();
        byte[]? payload = null;
        if (Volatile.Read(ref _playback) is { } playback) (pcm, payload) = playback.Next(format);
        // Only what goes out reaches the encoder: a codec with state would carry a muted frame over.
        if (_muted) (pcm, payload) = (new short[pcm.Length], null);
        if (format is not { } sending || !Sending) return;
        Volatile.Read(ref _recorder)?.WriteLocal(pcm);
        try
        {
            payload ??= _encoder.EncodeAudio(Resample(pcm, DeviceRate, sending.ClockRate), sending);
            SendAudio((uint)(sending.RtpClockRate * FrameMilliseconds / 1000), payload);
        }
        catch (NotSupportedException) { Fail($"The negotiated codec {sending.FormatName} cannot be encoded."); }
    }

    private static short[] Resample(short[] pcm, int inRate, int outRate) => inRate == outRate ? pcm : PcmResampler.Resample(pcm, inRate, outRate);

    private void ReceiveAudio(IPEndPoint remote, SDPMediaTypesEnum kind, RTPPacket packet)
    {
        if (_audio is null || _stop.IsCancellationRequested || !(_allowed || _allowEarlyMedia)) return;
        var sdp = AudioRemoteTrack?.Capabilities.FirstOrDefault(format => format.ID == packet.Header.PayloadType) ?? SDPAudioVideoMediaFormat.Empty;
        if (sdp.IsEmpty() || ToAudioFormat(sdp) is not { } format) return;
        short[] pcm;
        try { pcm = Resample(_encoder.DecodeAudio(packet.Payload, format), format.ClockRate, DeviceRate); }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or NotSupportedException) { return; }
        Volatile.Read(ref _recorder)?.WriteRemote(pcm);
        _ = _audio.PlayAsync(pcm, _stop.Token).AsTask();
    }

    /// <summary>Every StatsInterval, MediaStats from the RTP counters; fails the media after RtpTimeout without inbound RTP.</summary>
    private async Task StatsAsync()
    {
        var time = _clientOptions.TimeProvider;
        var interval = _clientOptions.Media.StatsInterval;
        using var timer = new PeriodicTimer(interval, time);
        var rtcp = AudioStream.RtcpSession;
        long lastSent = 0, lastReceived = 0, lastCount = 0;
        var lastInbound = time.GetUtcNow();
        try
        {
            while (await timer.WaitForNextTickAsync(_stop.Token).ConfigureAwait(false))
            {
                var now = time.GetUtcNow();
                if (rtcp.PacketsReceivedCount != lastCount || !PeerSending) (lastCount, lastInbound) = (rtcp.PacketsReceivedCount, now);
                var sample = rtcp.ReceptionReport?.GetSample(0);
                var format = SendingFormat();
                StatsUpdated?.Invoke(this, new MediaStats
                {
                    PacketsSent = rtcp.PacketsSentCount,
                    PacketsReceived = rtcp.PacketsReceivedCount,
                    PacketsLost = sample?.PacketsLost ?? 0,
                    BytesSent = rtcp.OctetsSentCount,
                    BytesReceived = rtcp.OctetsReceivedCount,
                    DroppedFrames = _audio?.DroppedFrames ?? 0,
                    JitterMilliseconds = sample is null || format is null ? 0 : sample.Jitter * 1000.0 / format.Value.RtpClockRate,
                    RoundTripMilliseconds = null,
                    BitrateInKbps = (rtcp.OctetsReceivedCount - lastReceived) * 8 / interval.TotalSeconds / 1000,
                    BitrateOutKbps = (rtcp.OctetsSentCount - lastSent) * 8 / interval.TotalSeconds / 1000,
                    Codec = MapCodec(_sendingSdp.Name()),
                    IsEncrypted = IsSecure && RemoteDescription is not null,
                    NoInboundMedia = now - lastInbound > InboundGrace,
                    Timestamp = now
                });
                (lastSent, lastReceived) = (rtcp.OctetsSentCount, rtcp.OctetsReceivedCount);
                if (now - lastInbound > RtpTimeout) Fail($"No RTP was received for {RtpTimeout.TotalSeconds:0} seconds.");
            }
        }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
    }

    /// <summary>Whether the peer is expected to send RTP now: the call is up and neither side holds it.</summary>
    private bool PeerSending => IsStarted && _allowed && !_held && AudioRemoteTrack?.StreamStatus == MediaStreamStatusEnum.SendRecv;

    private void Fail(string reason)
    {
        if (Volatile.Read(ref _stopped) is null && Interlocked.Exchange(ref _failed, 1) == 0) Failed?.Invoke(this, reason);
    }

    /// <summary>Sends the prompt in place of the microphone until it ends, StopPlayback ends it, or it is cancelled.</summary>
    public async Task<PlaybackResult> PlayAsync(AudioPrompt prompt, bool loop, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(prompt);
        var playback = new Playback(this, prompt, loop, SendingFormat());
        Interlocked.Exchange(ref _playback, playback)?.Finish(PlaybackOutcome.Interrupted);
        if (Volatile.Read(ref _stopped) is not null) playback.Finish(PlaybackOutcome.CallEnded);
        using var lease = prompt.Lease();
        using var registration = cancellationToken.Register(() => playback.Cancel(cancellationToken));
        return await playback.Done.Task.ConfigureAwait(false);
    }

    public void StopPlayback(PlaybackOutcome outcome, char? digit = null) => Volatile.Read(ref _playback)?.Finish(outcome, digit);

    public void StartRecording(string path)
    {
        var recorder = new CallRecorder(path);
        if (Interlocked.CompareExchange(ref _recorder, recorder, null) is not null)
        {
            recorder.Dispose();
            throw new VoipInvalidStateException("This call is already being recorded.");
        }
    }

    public string StopRecording()
    {
        var recorder = Interlocked.Exchange(ref _recorder, null) ?? throw new VoipInvalidStateException("This call is not being recorded.");
        recorder.Dispose();
        return recorder.Path;
    }

    /// <summary>Stops the media once; later calls get the same task. Returns at once: the work runs on the pool.</summary>
    public Task StopAsync()
    {
        lock (_gate) return _stopped ??= Task.Run(StopCoreAsync);
    }

    private async Task StopCoreAsync()
    {
        _stop.Cancel();
        Close("The call ended.");
        StopPlayback(PlaybackOutcome.CallEnded);
        try { await _loops.ConfigureAwait(false); } catch { /* The loops report through Failed. */ }
        Interlocked.Exchange(ref _recorder, null)?.Dispose();
        if (_audio is not null) await _audio.DisposeAsync().ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        _encoder.Dispose();
        _stop.Dispose();
        Dispose();
    }

    /// <summary>A prompt being sent: its position, and its frames encoded for the sending format.</summary>
    private sealed class Playback(SipsorceryMediaSession owner, AudioPrompt prompt, bool loop, AudioFormat? format)
    {
        private AudioFormat? _format = format;
        private EncodedPrompt? _encoded = format is { } f ? EncodedPrompt.For(prompt, f) : null;
        private readonly int _count = EncodedPrompt.FrameCount(prompt);
        private int _index, _played;

        public TaskCompletionSource<PlaybackResult> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// The next 48 kHz frame and its encoded payload, null when the background encoding has not
        /// reached it yet (the caller encodes the frame then); ends or loops the prompt after its last.
        /// </summary>
        public (short[] Pcm, byte[]? Payload) Next(AudioFormat? format)
        {
            if (!Equals(format, _format)) (_format, _encoded) = (format, format is { } f ? EncodedPrompt.For(prompt, f) : null);
            var pcm = new short[EncodedPrompt.FrameSamples];
            var start = _index * EncodedPrompt.FrameSamples;
            prompt.Samples.Span.Slice(start, Math.Min(pcm.Length, prompt.Samples.Length - start)).CopyTo(pcm);
            byte[]? payload;
            if (_encoded is null || !_encoded.TryGetFrame(_index, out payload)) payload = null;
            _played++;
            if (++_index >= _count)
            {
                if (loop) _index = 0; else Finish(PlaybackOutcome.Completed);
            }
            return (pcm, payload);
        }

        public void Finish(PlaybackOutcome outcome, char? digit = null)
        {
            Interlocked.CompareExchange(ref owner._playback, null, this);
            Done.TrySetResult(new PlaybackResult(outcome, TimeSpan.FromMilliseconds(Volatile.Read(ref _played) * FrameMilliseconds), digit));
        }

        public void Cancel(CancellationToken cancellationToken)
        {
            Interlocked.CompareExchange(ref owner._playback, null, this);
            Done.TrySetCanceled(cancellationToken);
        }
    }
}
