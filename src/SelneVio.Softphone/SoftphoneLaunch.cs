namespace SelneVio.Softphone;

/// <summary>
/// What the process was launched to do. The installed softphone registers for the tel:/sip:
/// schemes, so a click in a browser starts a process; the same process must also start quietly
/// at login. Both are decisions about the command line, so they are parsed once, here, where
/// they can be tested without a window.
/// </summary>
/// <param name="Background">
/// True when the process was started (by the login item) rather than by a user: stay in the tray,
/// register, but do not stand in front of someone who is doing something else.
/// </param>
/// <param name="Link">
/// A dial link (<c>tel:</c>, <c>callto:</c>, <c>sip:</c>, <c>sips:</c>) the user asked to dial, or
/// <c>null</c> when there isn't one. Untrusted until parsed: see <see cref="DialLink"/>.
/// </param>
public sealed record SoftphoneLaunch(bool Background, string? Link, string? SetupLink = null)
{
    /// <summary>The switch the login item passes, so a boot start is told apart from a user start.</summary>
    public const string BackgroundSwitch = "--background";

    /// <summary>Reads the process arguments. Unknown arguments are ignored, not treated as a link.</summary>
    /// <param name="setupScheme">
    /// A setup-link scheme to additionally recognize (the operator's own, configured), so their
    /// one-time links are adopted under their branded scheme as well.
    /// </param>
    public static SoftphoneLaunch Parse(IEnumerable<string> arguments, string? setupScheme = null)
    {
        ArgumentNullException.ThrowIfNull(arguments);
        var background = false;
        string? link = null;
        string? setup = null;
        foreach (var raw in arguments)
        {
            // Quotes are trimmed so a quoted "--background" or link is still recognised.
            var arg = raw.Trim().Trim('"');
            if (arg.Equals(BackgroundSwitch, StringComparison.OrdinalIgnoreCase))
            {
                background = true;
            }
            else if (setup is null && SelneVio.Softphone.SetupLink.IsSetupLink(arg, setupScheme))
            {
                setup = arg;
            }
            else if (link is null && DialLink.IsLink(arg))
            {
                link = arg;
            }
        }

        // Repeated or later links are ignored, and an argument list with no links gives both as
        // null.
        return new SoftphoneLaunch(background, link, setup);
    }

    /// <summary>Reads a whole command line the way Windows hands one over: quotes group an argument that holds spaces.</summary>
    public static SoftphoneLaunch Parse(string commandLine, string? setupScheme = null) => Parse(Split(commandLine ?? ""), setupScheme);

    // One argument is everything between whitespace runs, with double quotes keeping a run whole;
    // that is the batch-file rule, not the C runtime's (which also eats backslashes before a quote).
    // A dial link never contains a space by design, so the only argument this matters for is a path.
    private static IEnumerable<string> Split(string commandLine)
    {
        var current = new System.Text.StringBuilder();
        var quoted = false;
        foreach (var c in commandLine)
        {
            if (c == '"')
            {
                // Quote characters toggle grouping and are dropped; they never appear in an
                // argument.
                quoted = !quoted;
            }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                // Runs of whitespace yield no empty arguments.
                if (current.Length > 0)
                {
                    yield return current.ToString();
                    current.Clear();
                }
            }
            else
            {
                current.Append(c);
            }
        }

        if (current.Length > 0)
        {
            yield return current.ToString();
        }
    }
}
