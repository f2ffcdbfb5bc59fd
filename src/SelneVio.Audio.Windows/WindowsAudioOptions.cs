namespace SelneVio.Audio.Windows;

/// <summary>
/// Configures Windows audio endpoint integration.
/// </summary>
public sealed class WindowsAudioOptions
{
    /// <summary>
    /// Number of captured frames queued between WASAPI and the async consumer.
    /// Ten frames provides a 200 ms bound while tolerating asynchronous scheduling.
    /// </summary>
    public int CaptureQueueFrames { get; init; } = 10;

    /// <summary>
    /// Number of decoded frames buffered ahead of WASAPI playback (200 ms at default level).
    /// </summary>
    public int PlaybackBufferFrames { get; init; } = 10;

    /// <summary>
    /// WASAPI shared-mode buffer duration in milliseconds.
    /// </summary>
    public int DeviceBufferMilliseconds { get; init; } = 40;

    /// <summary>
    /// Bounds: each queue is 1 to 100 frames (20 ms to 2 s), and the device buffer is 20 to 200 ms.
    /// </summary>
    internal void Validate()
    {
        if (CaptureQueueFrames is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(CaptureQueueFrames), "Must be between 1 and 100 frames.");
        if (PlaybackBufferFrames is < 1 or > 100) throw new ArgumentOutOfRangeException(nameof(PlaybackBufferFrames), "Must be between 1 and 100 frames.");
        if (DeviceBufferMilliseconds is < 20 or > 200) throw new ArgumentOutOfRangeException(nameof(DeviceBufferMilliseconds), "Must be between 20 and 200 milliseconds.");
    }
}
