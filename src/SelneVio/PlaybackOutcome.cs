namespace SelneVio;

/// <summary>How a playback ended.</summary>
public enum PlaybackOutcome
{
    /// <summary>The prompt played through.</summary>
    Completed,
    /// <summary><see cref="IVoipCall.StopPlaybackAsync"/> stopped it.</summary>
    Stopped,
    /// <summary>
    /// Playback ended for a reason that none of the other outcomes covers.
    /// </summary>
    Interrupted,
    /// <summary>The caller pressed an interrupt digit.</summary>
    Dtmf,
    /// <summary>The call went away mid-play.</summary>
    CallEnded
}
