namespace SelneVio.Softphone;

/// <summary>The capabilities a phone offers; every one is on unless a branding turns it off.</summary>
public sealed class SoftphoneFeatures
{
    /// <summary>Blind and attended transfer.</summary>
    public bool Transfer { get; init; } = true;

    /// <summary>Recording calls to WAV files.</summary>
    public bool Recording { get; init; } = true;

    /// <summary>Merging calls into a local conference.</summary>
    public bool Conference { get; init; } = true;

    /// <summary>Dialling tel:, callto: and sip: links.</summary>
    public bool ClickToDial { get; init; } = true;

    /// <summary>More than one SIP account.</summary>
    public bool MultipleAccounts { get; init; } = true;

    /// <summary>The network, codec and security settings.</summary>
    public bool AdvancedSettings { get; init; } = true;

    /// <summary>Starting at sign-in.</summary>
    public bool StartWithWindows { get; init; } = true;
}
