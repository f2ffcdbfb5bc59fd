/*
 * Persists softphone settings as a JSON file and encrypts passwords, video keys and the TURN
 * password with Windows DPAPI for the current user. Saving clones the settings, puts each secret
 * into a separate protected dictionary keyed by account id, and writes the file through
 * AtomicFile.ReplaceAsync. Loading checks the file's size, reads its schema version, and either
 * rebuilds an account from a version 1 layout or restores the secrets into a version 2 file.
 * SaveAsync and UpdateAsync share one semaphore, so writes and UpdateAsync's load, change and save
 * sequence never interleave; LoadAsync on its own takes no lock.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace SelneVio.Softphone;

public sealed class SettingsStore
{
    /// <summary>
    /// SaveCoreAsync always writes this version. LoadAsync accepts this version or 1 and rejects
    /// any other, including a missing field, which reads as 0.
    /// </summary>
    private const int SchemaVersion = 2;

    /// <summary>
    /// Protect and Unprotect must pass the same entropy. If it changes, existing secrets fail to
    /// decrypt and load as empty strings.
    /// </summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("SelneVio.WinUISoftphone/settings/v1");

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// The on-disk shape of a version 2 file. Secrets sit beside Settings, keyed by account Id, and
    /// are not nested inside it.
    /// </summary>
    private sealed class Stored
    {
        public int SchemaVersion { get; set; }
        public Dictionary<string, string?>? ProtectedPasswords { get; set; }
        public Dictionary<string, string?>? ProtectedVideoKeys { get; set; }
        public string? ProtectedTurnPassword { get; set; }
        public SoftphoneSettings? Settings { get; set; }
    }

    /// <summary>
    /// Held across SaveCoreAsync by both writers. It is not reentrant, so UpdateAsync calls
    /// SaveCoreAsync directly rather than SaveAsync.
    /// </summary>
    private readonly SemaphoreSlim _write = new(1, 1);

    /// <summary>
    /// A null directory falls back to LocalApplicationData\SelneVio\WinUISoftphone. GetFullPath
    /// resolves a relative directory against the current directory.
    /// </summary>
    public SettingsStore(string? directory = null)
    {
        directory ??= System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "SelneVio", "WinUISoftphone");
        Path = System.IO.Path.Combine(System.IO.Path.GetFullPath(directory), "settings.json");
    }

    public string Path { get; }
    public string Directory => System.IO.Path.GetDirectoryName(Path)!;
    public string HistoryPath => System.IO.Path.Combine(Directory, "history.db");
    public string ContactsPath => System.IO.Path.Combine(Directory, "contacts.json");

    public async Task<SoftphoneSettings> LoadAsync()
    {
        if (!File.Exists(Path)) return new SoftphoneSettings();
        // The limit is 1024 * 1024 = 1,048,576 bytes, checked before any parsing.
        if (new FileInfo(Path).Length > 1024 * 1024)
            throw new InvalidDataException("The settings file exceeds its size limit.");
        await using var stream = AtomicFile.OpenRead(Path);
        var root = await JsonNode.ParseAsync(stream).ConfigureAwait(false)
            ?? throw new InvalidDataException("The settings file is empty.");

        return (root["SchemaVersion"]?.GetValue<int>() ?? 0) switch
        {
            1 => MigrateFromSchema1(root),
            SchemaVersion => ReadSchema2(root),
            _ => throw new InvalidDataException("Unsupported settings schema.")
        };
    }

    public async Task SaveAsync(SoftphoneSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        await _write.WaitAsync().ConfigureAwait(false);
        try { await SaveCoreAsync(settings).ConfigureAwait(false); }
        finally { _write.Release(); }
    }

    private async Task SaveCoreAsync(SoftphoneSettings settings)
    {
        // The clone leaves the caller's object untouched while the secrets are gathered and
        // serialized.
        var copy = settings.Clone();
        // Only accounts with a non-empty video key are kept. ToDictionary throws if two such
        // accounts share an Id, and an empty result is stored as null.
        var keys = copy.Accounts
            .Where(a => !string.IsNullOrEmpty(a.VideoKey))
            .ToDictionary(a => a.Id, a => Protect(a.VideoKey));
        var stored = new Stored
        {
            SchemaVersion = SchemaVersion,
            Settings = copy,
            ProtectedTurnPassword = Protect(copy.TurnPassword),
            ProtectedPasswords = copy.Accounts
                .Where(a => !string.IsNullOrEmpty(a.Password))
                .ToDictionary(a => a.Id, a => Protect(a.Password)),
            ProtectedVideoKeys = keys is { Count: > 0 } ? keys : null,
        };
        System.IO.Directory.CreateDirectory(Directory);
        await AtomicFile.ReplaceAsync(Path, stream =>
            JsonSerializer.SerializeAsync(stream, stored, Json)).ConfigureAwait(false);
    }

    public async Task UpdateAsync(Action<SoftphoneSettings> change)
    {
        ArgumentNullException.ThrowIfNull(change);
        await _write.WaitAsync().ConfigureAwait(false);
        try
        {
            // This reloads from disk on every call, so the change applies to the saved state and
            // not to any in-memory copy held elsewhere.
            var current = await LoadAsync().ConfigureAwait(false);
            change(current);
            await SaveCoreAsync(current).ConfigureAwait(false);
        }
        finally { _write.Release(); }
    }

    private static SoftphoneSettings ReadSchema2(JsonNode root)
    {
        var stored = root.Deserialize<Stored>(Json)
            ?? throw new InvalidDataException("The settings file is empty.");
        var settings = stored.Settings ?? new SoftphoneSettings();
        // Covers files whose Settings had no Accounts array.
        settings.Accounts ??= [];
        foreach (var account in settings.Accounts)
        {
            // A missing entry or undecryptable ciphertext gives an empty password. A video key
            // becomes null in those cases and also when it decrypts to an empty string.
            account.Password = stored.ProtectedPasswords?.TryGetValue(account.Id, out var protectedPassword) == true
                ? Unprotect(protectedPassword)
                : "";
            account.VideoKey = stored.ProtectedVideoKeys?.TryGetValue(account.Id, out var key) == true
                ? Unprotect(key) is { Length: > 0 } k ? k : null
                : null;
        }
        var turn = Unprotect(stored.ProtectedTurnPassword);
        settings.TurnPassword = turn is { Length: > 0 } value ? value : null;
        return settings;
    }

    private static SoftphoneSettings MigrateFromSchema1(JsonNode root)
    {
        // A version 1 file held one account's fields flat inside Settings. One account is built if
        // either the domain or the username is non-blank.
        var inner = root["Settings"] as JsonObject ?? new JsonObject();
        var settings = inner.Deserialize<SoftphoneSettings>(Json) ?? new SoftphoneSettings();
        settings.Accounts = [];
        var domain = inner["Domain"]?.GetValue<string>();
        var username = inner["Username"]?.GetValue<string>();
        if (!string.IsNullOrWhiteSpace(domain) || !string.IsNullOrWhiteSpace(username))
        {
            var account = new AccountSettings
            {
                Domain = domain ?? "",
                Username = username ?? "",
                AuthenticationUsername = inner["AuthenticationUsername"]?.GetValue<string>(),
                DisplayName = inner["DisplayName"]?.GetValue<string>(),
                OutboundProxy = inner["OutboundProxy"]?.GetValue<string>(),
                Transport = Enum.TryParse<SipTransport>(
                    inner["Transport"]?.GetValue<string>(), out var transport) ? transport : SipTransport.Udp,
                Password = Unprotect(root["ProtectedPassword"]?.GetValue<string>()),
            };
            settings.Accounts.Add(account);
            // The migrated account becomes the default for outgoing calls.
            settings.DefaultAccountId = account.Id;
        }
        var turn = Unprotect(root["ProtectedTurnPassword"]?.GetValue<string>());
        settings.TurnPassword = turn is { Length: > 0 } value ? value : null;
        return settings;
    }

    /// <summary>
    /// Null or empty input yields null, so nothing is stored for an unset secret. Otherwise the
    /// result is the DPAPI blob in Base64.
    /// </summary>
    private static string? Protect(string? secret)
        => string.IsNullOrEmpty(secret) ? null : Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns an empty string for null, empty, malformed Base64, or data DPAPI cannot decrypt,
    /// such as data written by another user, so one bad secret loads as blank instead of failing
    /// the whole load. Any other exception propagates.
    /// </summary>
    private static string Unprotect(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(value), Entropy, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException) { return ""; }
    }
}
