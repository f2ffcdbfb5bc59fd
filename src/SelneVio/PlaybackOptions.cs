namespace SelneVio;

/// <summary>Immutable playback behavior.</summary>
public sealed record PlaybackOptions
{
    public bool Loop { get; init; }
    /// <summary>
    /// Only flags; the code that plays the prompt acts on them.
    /// </summary>
    public bool StopOnDtmf { get; init; }
}

/// <summary>Outcome and elapsed audible position of a prompt.</summary>
public sealed record PlaybackResult(PlaybackOutcome Outcome, TimeSpan Played, char? Digit = null);
