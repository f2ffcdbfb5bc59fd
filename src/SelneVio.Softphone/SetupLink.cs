namespace SelneVio.Softphone;

/// <summary>
/// The one-tap handoff from a provider's web phone: a
/// <c>scheme://setup?server=…&amp;token=…</c> link. Nothing here does network I/O —
/// <see cref="ProvisionedSetup"/> redeems the token.
/// </summary>
public static class SetupLink
{
    /// <summary>Where a link's token is redeemed.</summary>
    public const string RedeemPath = "/api/desktop/setup";

    /// <summary>
    /// Caps the length before any parsing; a longer link is treated as not a setup link at all.
    /// </summary>
    private const int MaxLength = 1024;

    public static bool IsSetupLink(string? text, string? scheme) =>
        scheme is { Length: > 0 } &&
        text?.Trim().Trim('"') is { Length: > 0 } link &&
        link.StartsWith(scheme + ":", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether <paramref name="value"/> is a host to send setup over — a DNS
    /// name, no scheme, no path, no port.
    /// </summary>
    public static bool IsHost(string? value) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= 255 &&
        !value.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)) &&
        Uri.TryCreate("https://" + value, UriKind.Absolute, out var uri) &&
        uri.Authority.Equals(value, StringComparison.OrdinalIgnoreCase) &&
        uri.AbsolutePath == "/" && uri.HostNameType != UriHostNameType.Unknown;

    /// <summary>
    /// <paramref name="link"/>'s redemption address and token — or why not. A
    /// link naming a host the branding doesn't trust is refused here, not
    /// discovered later: <see cref="ProvisionedSetup"/> sends the token to
    /// whatever host is here, so this is where the trusted hosts decide
    /// whose servers may be asked to hand one out.
    /// </summary>
    public static bool TryParse(string? link, SoftphoneBranding branding,
        out Uri? redeemUrl, out string token, out string error)
    {
        ArgumentNullException.ThrowIfNull(branding);
        redeemUrl = null;
        token = "";

        var scheme = branding.Provisioning.Scheme;
        var text = link?.Trim().Trim('"').Trim();
        // text is known to be non-null here, because IsSetupLink returned true for it.
        if (!IsSetupLink(text, scheme) || text!.Length > MaxLength)
        {
            error = "This isn't a setup link for this phone.";
            return false;
        }

        // scheme://setup?… → setup?…
        var rest = text[(scheme.Length + 1)..].TrimStart('/');
        var question = rest.IndexOf('?');
        if (question < 0 ||
            !rest[..question].TrimEnd('/').Equals("setup", StringComparison.OrdinalIgnoreCase))
        {
            error = "This isn't a setup link for this phone.";
            return false;
        }

        // The query's pairs, each value unescaped on its own.
        var parts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in rest[(question + 1)..]
                     .Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var equals = pair.IndexOf('=');
            // Pairs with no key, or no '=', are skipped; a repeated key keeps its last value.
            if (equals <= 0) continue;
            try
            {
                parts[pair[..equals]] = Uri.UnescapeDataString(pair[(equals + 1)..]);
            }
            catch (UriFormatException)
            {
                // A malformed value is simply one this phone can't use.
            }
        }

        // The server is checked as a bare host before trust is looked up, so a trusted-host entry
        // can never be matched with extra path or port text attached.
        if (!parts.TryGetValue("server", out var server) || !IsHost(server) ||
            !parts.TryGetValue("token", out var secret) ||
            secret.Length == 0 || secret.Length > 256 ||
            secret.Any(c => char.IsWhiteSpace(c) || char.IsControl(c)))
        {
            error = "The setup link is incomplete. Create a new one in the web phone.";
            return false;
        }
        if (!branding.Provisioning.TrustedHosts
                .Contains(server, StringComparer.OrdinalIgnoreCase))
        {
            error = $"The setup link points at {server}, which this phone doesn't trust. " +
                    "Only set up from your provider's web phone.";
            return false;
        }

        // Always HTTPS with a fixed path; only the host comes from the link.
        redeemUrl = new Uri("https://" + server + RedeemPath);
        token = secret;
        error = "";
        return true;
    }
}
