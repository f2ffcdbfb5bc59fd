namespace SelneVio.Softphone;

/// <summary>
/// What a phone is called, looks like and may offer, and where its files live. Init-only, so a
/// branded build (or a test) makes its own; <see cref="Default"/> is the shared library's own
/// softphone.
/// </summary>
public sealed class SoftphoneBranding
{
    /// <summary>
    /// The shared library's own softphone: every feature on, no setup links, no locked server, its
    /// files in <see cref="SettingsStore"/>'s default folder, the system accent, no support page.
    /// </summary>
    public static SoftphoneBranding Default { get; } = new();

    /// <summary>The name shown to the user, in notifications among others.</summary>
    public string ProductName { get; init; } = "SelneVio Softphone";

    /// <summary>The product's icon file; <see langword="null"/> for none.</summary>
    public string? IconPath { get; init; }

    /// <summary>The brand colour; <see langword="null"/> keeps the system accent.</summary>
    public (byte R, byte G, byte B)? AccentRgb { get; init; }

    /// <summary>The provider's help page; <see langword="null"/> when there is none.</summary>
    public Uri? SupportUrl { get; init; }

    /// <summary>Where settings, contacts and history live; <see langword="null"/> for <see cref="SettingsStore"/>'s default.</summary>
    public string? DataDirectory { get; init; }

    /// <summary>Which capabilities this phone offers.</summary>
    public SoftphoneFeatures Features { get; init; } = new();

    /// <summary>The setup links this phone accepts.</summary>
    public SoftphoneProvisioning Provisioning { get; init; } = new();

    /// <summary>What a new account starts with, and whether its server is fixed.</summary>
    public SoftphoneDefaults Defaults { get; init; } = new();

    /// <summary>A new account, prefilled from <see cref="Defaults"/>.</summary>
    public AccountSettings NewAccount() => new() { Domain = Defaults.Domain };

    /// <summary>
    /// Makes <paramref name="settings"/> follow this branding's fixed choices: with a locked
    /// server, every account uses its domain. <see cref="Default"/> fixes nothing.
    /// </summary>
    public void Apply(SoftphoneSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!Defaults.LockServer)
        {
            return;
        }

        foreach (var account in settings.Accounts)
        {
            account.Domain = Defaults.Domain;
        }
    }
}

/// <summary>Which setup links (<c>scheme://setup?server=…&amp;token=…</c>) a phone accepts; see <see cref="SetupLink"/>.</summary>
public sealed class SoftphoneProvisioning
{
    /// <summary>The setup link's scheme; <see langword="null"/> or empty: no setup links.</summary>
    public string? Scheme { get; init; }

    /// <summary>The hosts a setup link may name; a link to any other host is refused.</summary>
    public IReadOnlyList<string> TrustedHosts { get; init; } = [];
}

/// <summary>What a new account starts with.</summary>
public sealed class SoftphoneDefaults
{
    /// <summary>The SIP domain a new account starts with, and the only one when <see cref="LockServer"/> is set.</summary>
    public string Domain { get; init; } = "";

    /// <summary>Whether the user may not change the server: every account uses <see cref="Domain"/>.</summary>
    public bool LockServer { get; init; }
}
