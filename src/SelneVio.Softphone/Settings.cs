/*
 * Holds the softphone's configuration, a list of per-account credential records plus device,
 * codec, NAT and preference values, stored with System.Text.Json, where JsonIgnore keeps
 * passwords, the video key, the TURN password and computed properties out of the file. ToOptions
 * turns it into engine options: it checks the settings, converts each active account, builds ICE
 * server entries from the STUN list and TURN server, and returns a configuration delegate
 * alongside the client options. Clone gives a copy whose account and codec lists are separate from
 * the original's.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using SelneVio.Sip.Sipsorcery;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SelneVio.Softphone;

/// <summary>One set of credentials and its per-account settings.</summary>
public sealed class AccountSettings
{
    /// <summary>
    /// A fresh GUID in "N" format (32 hex digits, no dashes); DefaultAccountId refers to accounts
    /// by this value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public bool Enabled { get; set; } = true;

    /// <summary>Shown in place of user@domain. Blank to use that.</summary>
    public string? Label { get; set; }
    public string Domain { get; set; } = "";
    public string Username { get; set; } = "";

    /// <summary>Blank = the account.</summary>
    public string? AuthenticationUsername { get; set; }

    /// <summary>Blank = the account.</summary>
    public string? DisplayName { get; set; }
    public string? OutboundProxy { get; set; }
    public SipTransport Transport { get; set; }

    /// <summary>The video page for calls on this account. Blank = none.</summary>
    public string? VideoPageUrl { get; set; }

    /// <summary>Not written to the settings file.</summary>
    [JsonIgnore]
    public string Password { get; set; } = "";

    [JsonIgnore]
    public string? VideoKey { get; set; }

    [JsonIgnore]
    public bool HasVideo =>
        !string.IsNullOrEmpty(VideoKey) && Uri.TryCreate(VideoPageUrl, UriKind.Absolute, out _);

    /// <summary>
    /// Domain and username must be non-blank, but the password only has to be non-empty, so a
    /// password of spaces passes; accounts that fail are left out of ActiveAccounts.
    /// </summary>
    [JsonIgnore]
    public bool IsComplete =>
        !string.IsNullOrWhiteSpace(Domain) && !string.IsNullOrWhiteSpace(Username) &&
        !string.IsNullOrEmpty(Password);

    /// <summary>The label, or else user@domain.</summary>
    [JsonIgnore]
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Label) ? $"{Username}@{Domain}" : Label!;

    /// <summary>
    /// A shallow copy; SoftphoneSettings.Clone calls it for each account so the two lists hold
    /// distinct account objects.
    /// </summary>
    public AccountSettings Clone() => (AccountSettings)MemberwiseClone();

    /// <summary>
    /// Domain and username are trimmed, the password is passed exactly as typed, and the optional
    /// fields go through Blank so whitespace-only values become null.
    /// </summary>
    internal SipAccountOptions ToOptions() => new()
    {
        Id = Id, Domain = Domain.Trim(), Username = Username.Trim(), Password = Password,
        AuthenticationUsername = SoftphoneSettings.Blank(AuthenticationUsername),
        DisplayName = SoftphoneSettings.Blank(DisplayName),
        OutboundProxy = SoftphoneSettings.Blank(OutboundProxy), Transport = Transport,
    };
}

/// <summary>
/// Everything the softphone is configured by, and what one process remembers between runs.
/// </summary>
public sealed class SoftphoneSettings
{
    public List<AccountSettings> Accounts { get; set; } = [];
    public string? DefaultAccountId { get; set; }

    public string LocalAddress { get; set; } = "0.0.0.0";
    /// <summary>
    /// Defaults to 0; ToOptions accepts any value from 0 to 65535.
    /// </summary>
    public int SipPort { get; set; }
    public List<Codec> Codecs { get; set; } = [Codec.G722, Codec.Pcmu, Codec.Pcma];
    public SrtpPolicy Srtp { get; set; } = SrtpPolicy.Optional;
    public string? CaptureDeviceId { get; set; }
    public string? PlaybackDeviceId { get; set; }
    public MediaNatTraversal NatTraversal { get; set; } = MediaNatTraversal.Stun;
    public string StunServers { get; set; } = "stun.cloudflare.com";
    public string? TurnServer { get; set; }
    public string? TurnUsername { get; set; }

    /// <summary>Why it is not saved: plaintext credentials do not belong in a file.</summary>
    [JsonIgnore]
    public string? TurnPassword { get; set; }
    /// <summary>
    /// When true, the delegate from ToOptions sets the ICE candidate policy to RelayOnly.
    /// </summary>
    public bool RelayOnly { get; set; }
    public bool AutoConnect { get; set; } = true;
    public bool DoNotDisturb { get; set; }

    /// <summary>Answer every incoming call at once.</summary>
    public bool AutoAnswer { get; set; }
    public bool PlayRingtone { get; set; } = true;
    public bool ShowNotifications { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool StartWithWindows { get; set; }
    public string RecordingsFolder { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "Softphone");

    public int Theme { get; set; }
    public int SpeakerVolume { get; set; } = 80;
    public int MicrophoneGain { get; set; } = 80;

    /// <summary>
    /// Recomputed on every access from Enabled and IsComplete, so the default account and
    /// IsComplete follow edits at once.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<AccountSettings> ActiveAccounts =>
        Accounts.Where(a => a.Enabled && a.IsComplete);

    [JsonIgnore]
    public bool IsComplete => ActiveAccounts.Any();

    /// <summary>The default account, or the first active one.</summary>
    [JsonIgnore]
    public AccountSettings? DefaultAccount =>
        ActiveAccounts.FirstOrDefault(a => a.Id == DefaultAccountId) ?? ActiveAccounts.FirstOrDefault();

    public SoftphoneSettings Clone()
    {
        // MemberwiseClone copies the scalar values; Codecs and Accounts are then replaced so the
        // copy shares neither list nor any account object.
        var copy = (SoftphoneSettings)MemberwiseClone();
        copy.Codecs = Codecs.ToList();
        copy.Accounts = Accounts.Select(a => a.Clone()).ToList();
        return copy;
    }

    /// <summary>
    /// One engine for every enabled account, one API.
    /// </summary>
    internal (VoipClientOptions, Action<SipsorceryOptions>) ToOptions()
    {
        // The checks run in this order, so the first one that fails decides the message.
        if (!IsComplete)
            throw new VoipConfigurationException("Add a SIP account with a domain, username and password in Settings.");
        if (SipPort is < 0 or > 65535) throw new VoipConfigurationException("The local SIP port must be 0-65535.");
        if (!IPAddress.TryParse(LocalAddress, out _))
            throw new VoipConfigurationException("The local address must be an IP address, or 0.0.0.0 for any.");
        if (Codecs.Count == 0) throw new VoipConfigurationException("Select at least one codec.");

        // Converted once into an array, so the same account options are validated below and handed
        // to the engine.
        var accounts = ActiveAccounts.Select(a => a.ToOptions()).ToArray();

        var voip = new VoipClientOptions
        {
            Accounts = accounts, LocalAddress = LocalAddress, SipPort = SipPort, MaxConcurrentCalls = 8,
            Media = new MediaOptions
            {
                Codecs = [.. Codecs], Srtp = Srtp,
                CaptureDeviceId = Blank(CaptureDeviceId), PlaybackDeviceId = Blank(PlaybackDeviceId),
                SharedAudioDevice = true,
            },
        };

        var servers = new List<IceServerOptions>();
        // For example "stun.cloudflare.com, stuns:host:5349" splits into two trimmed entries: the
        // first becomes "stun:stun.cloudflare.com" and the second keeps its scheme; a null or
        // empty list gives no STUN servers.
        foreach (var stun in (StunServers ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            servers.Add(new IceServerOptions { Url = HasScheme(stun, "stun") ? stun : $"stun:{stun}" });
        // The TURN username is trimmed or nulled by Blank, while the password is passed as it is,
        // possibly null.
        if (Blank(TurnServer) is { } turn)
            servers.Add(new IceServerOptions
            {
                Url = HasScheme(turn, "turn") ? turn : $"turn:{turn}",
                Username = Blank(TurnUsername), Credential = TurnPassword,
            });

        // Copied into locals so the returned delegate applies the values as they were at this
        // call, not later changes to this settings object.
        var nat = NatTraversal;
        var relayOnly = RelayOnly;
        void Configure(SipsorceryOptions o)
        {
            o.MediaNatTraversal = nat;
            foreach (var server in servers) o.IceServers.Add(server);
            if (relayOnly) o.IceCandidatePolicy = IceCandidatePolicy.RelayOnly;
        }

        // Validate up front, so bad settings surface as a configuration error.
        try
        {
            // Any ArgumentException from account or client validation, or from AddSipsorcery on
            // this throwaway ServiceCollection, is rethrown as a VoipConfigurationException with
            // the same message.
            foreach (var account in accounts) account.Validate();
            voip.Validate();
            new ServiceCollection().AddSipsorcery(Configure);
        }
        catch (ArgumentException ex) { throw new VoipConfigurationException(ex.Message); }

        return (voip, Configure);
    }

    /// <summary>
    /// Accepts the plain and the "s" form of the scheme, case-insensitively: "turns:relay:5349" is
    /// kept, while "relay:3478" fails both checks and becomes "turn:relay:3478".
    /// </summary>
    private static bool HasScheme(string url, string scheme) =>
        url.StartsWith(scheme + ":", StringComparison.OrdinalIgnoreCase) ||
        url.StartsWith(scheme + "s:", StringComparison.OrdinalIgnoreCase);

    /// <summary>Trimmed, or null when blank.</summary>
    internal static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
