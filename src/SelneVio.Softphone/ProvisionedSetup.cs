using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SelneVio.Sip.Sipsorcery;

namespace SelneVio.Softphone;

/// <summary>
/// What redeeming a web phone's setup link returns: an account, optional
/// network settings and — for a user entitled to the video feature — where
/// that feature lives.
/// </summary>
public sealed class ProvisionedSetup
{
    public ProvisionedAccount Account { get; init; } = new();

    public ProvisionedVideo? Video { get; init; }

    public ProvisionedNetwork? Network { get; init; }

    /// <summary>Redeems a setup link's <paramref name="token"/>.</summary>
    public static async Task<ProvisionedSetup> RedeemAsync(HttpClient http, Uri redeemUrl,
        string token, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(redeemUrl);
        // Checked here as well as in SetupLink, because callers may pass any Uri straight in.
        if (redeemUrl.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("Setup is only done over HTTPS.");

        using var response = await http.PostAsJsonAsync(redeemUrl, new { token },
            cancellationToken).ConfigureAwait(false);
        // A failed redemption never reaches the settings: it always ends in an exception whose
        // message is meant for the user.
        if (!response.IsSuccessStatusCode)
        {
            // The server explains itself in one short sentence ("That setup
            // link has expired."); anything else is formatting.
            string? message = null;
            try
            {
                var body = await response.Content.ReadFromJsonAsync<JsonElement>(
                    cancellationToken).ConfigureAwait(false);
                // GetProperty throws KeyNotFoundException when "error" is missing, and GetString
                // throws InvalidOperationException when it isn't a string; both are caught below.
                message = body.GetProperty("error").GetString();
            }
            catch (Exception e) when (e is JsonException or KeyNotFoundException
                or InvalidOperationException or NotSupportedException)
            {
                // Not a JSON body, or no "error" in it — fall back below.
            }
            throw new InvalidOperationException(
                message ?? $"The server refused the setup link ({(int)response.StatusCode}).");
        }

        ProvisionedSetup? setup;
        try
        {
            setup = await response.Content.ReadFromJsonAsync<ProvisionedSetup>(Json,
                cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException e)
        {
            throw new InvalidOperationException("The server sent settings this phone can't read.",
                e);
        }
        if (setup is null) throw new InvalidOperationException("The server sent no settings.");
        // Validation happens before anything is returned, so ApplyTo only ever receives a redeemed
        // setup that is complete and on the same server.
        setup.Validate(redeemUrl);
        return setup;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public void Validate(Uri server)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (Account is null || string.IsNullOrWhiteSpace(Account.Domain) ||
            string.IsNullOrWhiteSpace(Account.Username) || Account.Password is not { Length: > 0 })
        {
            throw new InvalidOperationException("The server sent an incomplete account.");
        }
        if (Video is not null &&
            (!Uri.TryCreate(Video.PageUrl, UriKind.Absolute, out var page) ||
             page.Scheme != Uri.UriSchemeHttps ||
             !page.Authority.Equals(server.Authority, StringComparison.OrdinalIgnoreCase) ||
             string.IsNullOrWhiteSpace(Video.Key)))
        {
            throw new InvalidOperationException(
                "The server's video page must be on the same server, over HTTPS.");
        }
    }

    /// <summary>
    /// Writes the account and feature URLs into <paramref name="settings"/> —
    /// an account with the same user and domain is reused (so redeeming a
    /// provider's link a second time doesn't pile up accounts); otherwise, when
    /// multiple accounts are allowed and one is already set up, a new account is
    /// added, and else the first slot is taken.
    /// Returns the account that now holds the provisioned details.
    /// </summary>
    public AccountSettings ApplyTo(SoftphoneSettings settings, SoftphoneBranding branding)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(branding);

        var existing = settings.Accounts.FirstOrDefault(a =>
            a.Username.Trim().Equals(Account.Username.Trim(), StringComparison.OrdinalIgnoreCase) &&
            a.Domain.Trim().Equals(Account.Domain.Trim(), StringComparison.OrdinalIgnoreCase));
        // With a single-account branding, or no account that is complete yet, the first slot is
        // overwritten instead of a new account being added; when the list is empty it stays null
        // and a new account is added.
        if (existing is null && (!branding.Features.MultipleAccounts
            || settings.Accounts.All(a => !a.IsComplete)))
        {
            existing = settings.Accounts.FirstOrDefault();
        }

        var account = existing ?? new AccountSettings();
        account.Label = string.IsNullOrWhiteSpace(Account.Label) ? null : Account.Label.Trim();
        account.Enabled = true;
        account.Domain = Account.Domain.Trim();
        account.Username = Account.Username.Trim();
        // Blank is applied to the optional fields, while domain and username are only trimmed,
        // because Validate has already required them.
        account.AuthenticationUsername = SoftphoneSettings.Blank(Account.AuthenticationUsername);
        account.Password = Account.Password;
        account.DisplayName = SoftphoneSettings.Blank(Account.DisplayName);
        account.OutboundProxy = SoftphoneSettings.Blank(Account.OutboundProxy);
        account.Transport = Account.Transport;
        // A setup without video clears any video page and key left from an earlier redemption.
        account.VideoPageUrl = Video?.PageUrl;
        account.VideoKey = Video?.Key;
        // Only a new account is appended; a reused one is already in the list.
        if (existing is null) settings.Accounts.Add(account);
        settings.DefaultAccountId = account.Id;
        if (Network is { } network)
        {
            settings.NatTraversal = network.NatTraversal;
            settings.StunServers = SoftphoneSettings.Blank(network.StunServers);
        }
        settings.AutoConnect = true;
        return account;
    }
}

public sealed class ProvisionedAccount
{
    public string Domain { get; init; } = "";

    public string Username { get; init; } = "";

    public string Password { get; init; } = "";

    public string? Label { get; init; }

    /// <summary>SIP digest authentication user, when a carrier issues one.</summary>
    public string? AuthenticationUsername { get; init; }

    public string? DisplayName { get; init; }

    public string? OutboundProxy { get; init; }

    public SipTransport Transport { get; init; }

    [JsonIgnore]
    public string Address => Username + "@" + Domain;
}

public sealed class ProvisionedNetwork
{
    public MediaNatTraversal NatTraversal { get; init; }

    public string? StunServers { get; init; }
}

public sealed class ProvisionedVideo
{
    /// <summary>An HTTPS page on the setup server itself.</summary>
    public string PageUrl { get; init; } = "";

    /// <summary>The account's key for the video page.</summary>
    public string Key { get; init; } = "";
}
