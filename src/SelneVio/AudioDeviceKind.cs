namespace SelneVio;

/// <summary>Direction of an audio subscription.</summary>
public enum AudioDeviceKind
{
    Capture,
    /// <summary>
    /// Playback: Samples written here are queued and rendered to the device at real-time pace.
    /// When the queue is full, the oldest queued frame is dropped first (bounded queue, drop-oldest).
    /// </summary>
    Playback
}
