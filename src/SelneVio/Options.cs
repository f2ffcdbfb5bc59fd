/*
 * Configuration types for accounts, the client, media and single calls, each with a Validate
 * method that throws VoipConfigurationException at the first rule broken.
 * VoipClientOptions.Validate is the entry point. It checks its own fields, then null references,
 * then AudioCache, every account, unique account IDs and finally Media, in that order. CallOptions
 * has its own internal Validate, which this chain does not call. The shared token,
 * control-character and codec-list rules live in the Validation helpers, so each option applies
 * the same rule in the same way.
 */
using System.Net;

namespace SelneVio;

public sealed class SipAccountOptions
{
    public string Id { get; init; } = "default";

    public required string Domain { get; init; }

    public required string Username { get; init; }

    public string? AuthenticationUsername { get; init; }

    public required string Password { get; init; }

    public string? DisplayName { get; init; }

    public string? OutboundProxy { get; init; }

    public SipTransport Transport { get; init; }

    public int RegistrationExpirySeconds { get; init; } = 300;

    /// <summary>
    /// Example: Username "100", Domain "pbx:5061" and Tls give "sips:100@pbx:5061", while any other
    /// transport gives "sip:100@pbx:5061".
    /// </summary>
    public string SipUri => $"{(Transport == SipTransport.Tls ? "sips" : "sip")}:{Username}@{Domain}";

    /// <summary>
    /// Only the Id is printed, so the password and other account fields stay out of the string
    /// form.
    /// </summary>
    public override string ToString() => $"SIP account {Id}";

    public void Validate()
    {
        Validation.Token(Id, nameof(Id));
        Validation.Token(Domain, nameof(Domain));
        Validation.Token(Username, nameof(Username));
        // Token allows '@' and '/', so this extra check keeps SipUri a single user@host form.
        // Without it, a Domain of "a@b" would give "sip:u@a@b".
        if (Domain.Contains('@') || Domain.Contains('/') || Username.Contains('@')) throw new VoipConfigurationException("Domain must be a host[:port] and Username a SIP user.");
        if (AuthenticationUsername is not null) Validation.Token(AuthenticationUsername, nameof(AuthenticationUsername));
        if (DisplayName is not null) Validation.NoNewlines(DisplayName, nameof(DisplayName));
        if (OutboundProxy is not null) Validation.Token(OutboundProxy, nameof(OutboundProxy));
        // Password is only checked for null and does not go through Token. An empty password, or
        // one that holds whitespace, passes.
        if (Password is null) throw new VoipConfigurationException("Password is required.");
        // Both bounds are inclusive, so 30 and 86400 pass, and so does the default of 300.
        if (RegistrationExpirySeconds is < 30 or > 86_400) throw new VoipConfigurationException("Registration expiry must be between 30 and 86400 seconds.");
        // Enum.IsDefined rejects integers cast to SipTransport that match no declared member.
        if (!Enum.IsDefined(Transport)) throw new VoipConfigurationException("Unknown SIP transport.");
    }
}

public sealed class VoipClientOptions
{
    public IReadOnlyList<SipAccountOptions> Accounts { get; init; } = [];

    public string LocalAddress { get; init; } = "0.0.0.0";

    public int SipPort { get; init; }

    public int MaxConcurrentCalls { get; init; } = 5;

    public TimeSpan RegistrationTimeout { get; init; } = TimeSpan.FromSeconds(15);

    public TimeSpan ShutdownTimeout { get; init; } = TimeSpan.FromSeconds(5);

    public TimeSpan IncomingRingTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public MediaOptions Media { get; init; } = new();

    /// <summary>Time source for media timers and timeouts; defaults to TimeProvider.System.</summary>
    public TimeProvider TimeProvider { get; init; } = TimeProvider.System;

    public AudioCacheOptions AudioCache { get; init; } = new();

    public bool TraceSip { get; init; }

    public void Validate()
    {
        if (!IPAddress.TryParse(LocalAddress, out _)) throw new VoipConfigurationException("LocalAddress must be an IP address.");
        if (SipPort is < 0 or > 65535) throw new VoipConfigurationException("SipPort must be 0..65535.");
        if (MaxConcurrentCalls is < 1 or > 256) throw new VoipConfigurationException("MaxConcurrentCalls must be 1..256.");
        // Each of the three timeouts must be strictly positive, so TimeSpan.Zero fails.
        if (RegistrationTimeout <= TimeSpan.Zero || ShutdownTimeout <= TimeSpan.Zero || IncomingRingTimeout <= TimeSpan.Zero)
            throw new VoipConfigurationException("Timeouts must be positive.");
        // This check has to come before the calls below, which would otherwise throw
        // NullReferenceException on a null Accounts, AudioCache or Media.
        if (Accounts is null || Media is null || TimeProvider is null || AudioCache is null) throw new VoipConfigurationException("Options must not be null.");
        AudioCache.Validate();
        foreach (var account in Accounts) account.Validate();
        // Duplicates show up as a count mismatch: IDs "a","b","a" give 2 distinct values against a
        // count of 3. The comparison is ordinal, so "Main" and "main" count as different IDs.
        if (Accounts.Select(a => a.Id).Distinct(StringComparer.Ordinal).Count() != Accounts.Count) throw new VoipConfigurationException("Account IDs must be unique.");
        Media.Validate();
    }
}

public sealed class MediaOptions
{
    /// <summary>
    /// The default preference order. Validation.Codecs needs any replacement list to be nonempty,
    /// distinct and made only of defined members.
    /// </summary>
    public IReadOnlyList<Codec> Codecs { get; init; } = [Codec.Opus, Codec.G722, Codec.Pcmu, Codec.Pcma, Codec.G729, Codec.Gsm];

    public SrtpPolicy Srtp { get; init; }

    public TimeSpan StatsInterval { get; init; } = TimeSpan.FromSeconds(1);

    public int JitterBufferTargetMs { get; init; } = 60;

    public string? CaptureDeviceId { get; init; }

    public string? PlaybackDeviceId { get; init; }

    public bool SharedAudioDevice { get; init; }

    internal void Validate()
    {
        Validation.Codecs(Codecs);
        if (!Enum.IsDefined(Srtp)) throw new VoipConfigurationException("Unknown SRTP policy.");
        // Both limits are inclusive, so exactly 100 ms and exactly one minute are accepted.
        if (StatsInterval < TimeSpan.FromMilliseconds(100) || StatsInterval > TimeSpan.FromMinutes(1)) throw new VoipConfigurationException("StatsInterval must be 100 ms..1 minute.");
        // The range is 20 to 120 inclusive, and the default of 60 sits inside it.
        if (JitterBufferTargetMs is < 20 or > 120) throw new VoipConfigurationException("JitterBufferTargetMs must be 20..120.");
    }
}

public sealed class CallOptions
{
    public string? AccountId { get; init; }

    /// <summary>
    /// Null here means the call does not set codecs, and Validate then skips the codec check. Srtp
    /// works the same way.
    /// </summary>
    public IReadOnlyList<Codec>? Codecs { get; init; }

    public TimeSpan RingTimeout { get; init; } = TimeSpan.FromSeconds(60);

    public bool AllowEarlyMedia { get; init; } = true;

    public SrtpPolicy? Srtp { get; init; }

    public IReadOnlyDictionary<string, string> Headers { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// The set compares without regard to case, so "call-id" or "VIA" is rejected just as the
    /// canonical spelling is.
    /// </summary>
    private static readonly HashSet<string> ReservedHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "Via", "From", "To", "Contact", "Call-ID", "CSeq", "Content-Length", "Content-Type",
        "Authorization", "Proxy-Authorization", "Route", "Record-Route", "Max-Forwards"
    };

    internal void Validate()
    {
        if (AccountId is not null) Validation.Token(AccountId, nameof(AccountId));
        if (Codecs is not null) Validation.Codecs(Codecs);
        if (RingTimeout <= TimeSpan.Zero || RingTimeout > TimeSpan.FromHours(1)) throw new VoipConfigurationException("RingTimeout must be positive and at most one hour.");
        if (Srtp is { } policy && !Enum.IsDefined(policy)) throw new VoipConfigurationException("Unknown SRTP policy.");
        // The null check must come before the foreach below, which would throw on a null
        // dictionary. A null dictionary and one with 33 or more entries get the same message.
        if (Headers is null || Headers.Count > 32) throw new VoipConfigurationException("At most 32 custom headers are allowed.");
        foreach (var (name, value) in Headers)
        {
            // Names may hold only ASCII letters, digits and hyphens. "X-Trace-Id" passes and
            // "X_Trace" fails.
            if (name.Length == 0 || name.Any(c => !char.IsAsciiLetterOrDigit(c) && c != '-')) throw new VoipConfigurationException("Invalid custom SIP header name.");
            // Any control character is rejected, CR and LF among them, so a value cannot break
            // onto a new header line.
            Validation.NoNewlines(value, "header value");
            if (value.Length > 4096) throw new VoipConfigurationException("Custom header is too long.");
            // Reserved names are checked after the format checks, so a malformed name reports its
            // format error first.
            if (ReservedHeaders.Contains(name)) throw new VoipConfigurationException("Core SIP headers cannot be overridden.");
        }
    }
}

internal static class Validation
{
    /// <summary>
    /// The name says newlines, but any control character fails here, tab and NUL included.
    /// </summary>
    internal static void NoNewlines(string value, string name)
    {
        if (value.Any(char.IsControl)) throw new VoipConfigurationException($"{name} contains control characters.");
    }

    internal static void Token(string value, string name)
    {
        // The whitespace test already rejects CR, LF and tab. The NoNewlines call then catches
        // other control characters such as NUL.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsWhiteSpace)) throw new VoipConfigurationException($"{name} must be a nonempty token of at most 1024 characters.");
        NoNewlines(value, name);
    }

    internal static void Codecs(IReadOnlyList<Codec> codecs)
    {
        // The null test comes first so the later tests cannot throw. Since the list must be
        // distinct and defined, it can never be longer than the Codec enum; the length cap only
        // rejects such lists sooner.
        if (codecs is null || codecs.Count == 0 || codecs.Count > Enum.GetValues<Codec>().Length || codecs.Any(c => !Enum.IsDefined(c)) || codecs.Distinct().Count() != codecs.Count)
            throw new VoipConfigurationException("Supply a nonempty, distinct list of supported codecs.");
    }
}
