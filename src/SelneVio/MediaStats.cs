using System;

namespace SelneVio;

/// <summary>
/// Media statistics snapshot for an active call. Emitted by the driver on a fixed cadence and rolled up
/// when the call ends.
/// </summary>
/// <remarks>
/// Bitrate inputs are bytes-per-interval rates (<c>BitrateInKbps = BytesReceived * 8 / intervalSeconds / 1000</c>).
/// Round-trip may be <c>null</c> when the driver has no clock-sync measurement.
/// </remarks>
public sealed record MediaStats
{
    /// <summary>Packets sent on the call's media binding.</summary>
    public required long PacketsSent { get; init; }

    /// <summary>Packets received on the call's media binding.</summary>
    public required long PacketsReceived { get; init; }

    /// <summary>Packets known to have been lost on the call's media binding.</summary>
    public required long PacketsLost { get; init; }

    /// <summary>Bytes sent on the call's media binding.</summary>
    public required long BytesSent { get; init; }

    /// <summary>Bytes received on the call's media binding.</summary>
    public required long BytesReceived { get; init; }

    /// <summary>Video frames the driver dropped locally (encoder back-pressure or decoder late).</summary>
    public required long DroppedFrames { get; init; }

    /// <summary>Inbound jitter in milliseconds, smoothed to driver's preferred window.</summary>
    public required double JitterMilliseconds { get; init; }

    /// <summary>Round-trip time when the driver has a clock-sync measurement; <c>null</c> on carriers/drivers without one.</summary>
    public required double? RoundTripMilliseconds { get; init; }

    /// <summary>Receive bitrate in kbps, computed by the driver over its preferred sampling interval.</summary>
    public required double BitrateInKbps { get; init; }

    /// <summary>Transmit bitrate in kbps, computed by the driver over its preferred sampling interval.</summary>
    public required double BitrateOutKbps { get; init; }

    /// <summary>Codec in use, or <c>null</c> if the driver has not yet negotiated (early call).</summary>
    public required Codec? Codec { get; init; }

    /// <summary><c>true</c> when media is SRTP-encrypted on the wire; <c>false</c> for plain RTP.</summary>
    public required bool IsEncrypted { get; init; }

    /// <summary>
    /// <c>true</c> when no inbound media packet has been observed for the driver's grace window.
    /// Drivers may emit a <c>warning</c> log when this flips to <c>true</c>.
    /// </summary>
    public required bool NoInboundMedia { get; init; }

    /// <summary>Driver timestamp the snapshot was taken at (monotonic, UTC).</summary>
    public required DateTimeOffset Timestamp { get; init; }
}
