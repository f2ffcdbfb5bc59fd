namespace SelneVio.Softphone;

/// <summary>A contact: a person to call, with the number that reaches them. The user's own notes.</summary>
public sealed record Contact(string Name, string Number)
{
    /// <summary>Up to two letters for the avatar, from the name's words. Never from the number.</summary>
    public string Initials =>
        string.Concat(Name.Split(' ', StringSplitOptions.RemoveEmptyEntries).Take(2).Select(p => char.ToUpperInvariant(p[0])));
}

/// <summary>
/// Loads and saves contacts as one human-readable JSON file: you can open it, copy it between
/// machines, or back it up. A crash mid-write keeps the old file (the task of the atomic file).
/// </summary>
public sealed class ContactsStore(string path)
{
    /// <summary>
    /// Indented output keeps the file readable and diffable by hand.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>The file being read and written.</summary>
    public string Path { get; } = path;

    /// <summary>All contacts, or none when the file is missing. Entries without a name or number are dropped.</summary>
    public async Task<List<Contact>> LoadAsync()
    {
        if (!File.Exists(Path))
        {
            // A missing file means a first run, not an error; the first save creates it.
            return [];
        }

        // Names are small; a contacts file is a few KB. Refuse anything that is not plainly a
        // people list rather than tokenizing it whole, and say so, so the shell keeps the file as is.
        if (new FileInfo(Path).Length > SizeLimit)
        {
            // Checked before opening, so an oversized file is never read into memory at all.
            throw new InvalidDataException("The contacts file exceeds its size limit.");
        }

        await using var stream = AtomicFile.OpenRead(Path);
        var loaded = await System.Text.Json.JsonSerializer
            .DeserializeAsync<List<Contact>>(stream, Json)
            .ConfigureAwait(false) ?? [];
        // Blank entries are filtered on read, so a hand-edited file with half-filled rows still
        // loads.
        return loaded.Where(c => !string.IsNullOrWhiteSpace(c.Name) && !string.IsNullOrWhiteSpace(c.Number)).ToList();
    }

    /// <summary>Writes the contacts: alphabetical, and tmp-fsynced-renamed so a crash never corrupts it.</summary>
    public async Task SaveAsync(IEnumerable<Contact> contacts)
    {
        // The directory may not exist on first save; creating an existing one does nothing.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // Sorting by the user's culture, ignoring case, keeps the file in the order a person
        // expects when reading it.
        var sorted = contacts.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        await AtomicFile.ReplaceAsync(Path, stream =>
            System.Text.Json.JsonSerializer.SerializeAsync(stream, sorted, Json)).ConfigureAwait(false);
    }

    // Beyond any plausible contacts file, below anything worth allocating for.
    private const long SizeLimit = 4L << 20;

    /// <summary>
    /// The stable identity of a contact's number across formats: the URI target, reduced to the
    /// digits, and for real numbers the last nine of them, so "06 12 34 56 78" and "+33612345678"
    /// (same callee, two spellings of it) name one contact. Inputs that are not numbers at all
    /// ("alice@pbx") are their own, case-insensitively.
    /// </summary>
    public static string Key(string party)
    {
        var target = PhoneCall.DialTarget(party);
        // The scheme prefix is removed by hand, case-insensitively, so "SIP:" and "sip:" give one
        // key.
        if (target.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) target = target[4..];
        else if (target.StartsWith("sips:", StringComparison.OrdinalIgnoreCase)) target = target[5..];
        // Only the user part counts: "0612345678@pbx" and "0612345678" share a key.
        var user = target.Split('@')[0].Trim();
        var digits = new string(user.Where(char.IsDigit).ToArray());
        // Six digits at least, and only characters a written number uses; "bob2024" stays a name
        // key, not "2024".
        if (digits.Length >= 6 && user.All(c => char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-'))
        {
            // Keeping the last nine digits drops the differing prefixes: "0612345678" and
            // "33612345678" both give "612345678".
            return digits.Length <= 9 ? digits : digits[^9..];
        }

        return user.ToLowerInvariant();
    }
}
