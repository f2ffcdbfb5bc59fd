using Microsoft.Win32;

namespace SelneVio.Softphone;

/// <summary>
/// Registration as a handler for call links, all under the current user's hive: the ProgId, the
/// capabilities and the RegisteredApplications entry that make the application known to Windows,
/// and the scheme keys it may claim. Which handler is the default stays the user's choice.
/// </summary>
public sealed class LinkRegistration(
    string applicationName, string progId, string capabilitiesPath,
    string softwareRoot = @"Software", string? setupScheme = null)
{
    private string Classes => $@"{softwareRoot}\Classes";
    private string RegisteredApplications => $@"{softwareRoot}\RegisteredApplications";

    /// <summary>The Settings page where the user can make this application the default.</summary>
    public Uri DefaultAppsUri =>
        new($"ms-settings:defaultapps?registeredAppUser={Uri.EscapeDataString(applicationName)}");

    public bool IsRegistered(string executablePath)
    {
        // Ownership is judged by the open command alone, compared case-insensitively.
        using var key = Registry.CurrentUser.OpenSubKey($@"{Classes}\{progId}\shell\open\command");
        return string.Equals(key?.GetValue(null) as string, CommandFor(executablePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes the handler, the capabilities, and the scheme keys that are free or already ours.</summary>
    public void Register(string executablePath, Func<string, bool>? isSchemeClaimed = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // By default a scheme counts as claimed when the merged classes view shows a "URL
        // Protocol" value, whether set for this user or machine-wide.
        isSchemeClaimed ??= s =>
        {
            using var k = Registry.ClassesRoot.OpenSubKey(s);
            return k?.GetValue("URL Protocol") is not null;
        };

        var command = CommandFor(executablePath);
        var icon = $"\"{executablePath}\",0";

        // The ProgId is written unconditionally; it is this application's own name, not a shared
        // scheme.
        WriteHandler($@"{Classes}\{progId}", $"{applicationName} link", command, icon, false);

        using (var capabilities = Registry.CurrentUser.CreateSubKey(capabilitiesPath, writable: true)!)
        {
            capabilities.SetValue("ApplicationName", applicationName);
            capabilities.SetValue("ApplicationDescription", "Make calls from tel: and sip: links.");
            using var urls = capabilities.CreateSubKey("URLAssociations", writable: true)!;
            // Capabilities list every scheme even when its scheme key below is skipped, so it can
            // still be chosen in Default Apps.
            foreach (var scheme in DialLink.Schemes) urls.SetValue(scheme, progId);
        }

        using (var applications = Registry.CurrentUser.CreateSubKey(RegisteredApplications, writable: true)!)
            applications.SetValue(applicationName, capabilitiesPath);

        // A scheme held by another handler is left alone; one still pointing at this exact command
        // is rewritten.
        foreach (var scheme in DialLink.Schemes.Where(s => !isSchemeClaimed(s) || OwnsScheme(s, command)))
            WriteHandler($@"{Classes}\{scheme}", $"URL:{scheme}", command, icon, urlProtocol: true);

        // The setup scheme is claimed under the same rule.
        if (setupScheme is not null && (!isSchemeClaimed(setupScheme) || OwnsScheme(setupScheme, command)))
            WriteHandler($@"{Classes}\{setupScheme}", $"URL:{applicationName} setup", command, icon, urlProtocol: true);
    }

    /// <summary>Removes only what <see cref="Register"/> created: scheme keys that still point at this
    /// executable, and the handler, capabilities and application entry only while the handler is
    /// still ours.</summary>
    public void Unregister(string executablePath)
    {
        var command = CommandFor(executablePath);

        // Scheme keys are removed first and independently of the handler check, each only if it
        // still opens with this command; a null setupScheme is dropped.
        foreach (var scheme in DialLink.Schemes.Append(setupScheme).OfType<string>().Where(s => OwnsScheme(s, command)))
            Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{scheme}", throwOnMissingSubKey: false);

        // Capabilities and the application entry go only with the ProgId, so another install of
        // the same name keeps them.
        if (!IsRegistered(executablePath)) return;   // somebody else now owns the handler: hands off

        Registry.CurrentUser.DeleteSubKeyTree($@"{Classes}\{progId}", throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(capabilitiesPath, throwOnMissingSubKey: false);
        using var applications = Registry.CurrentUser.OpenSubKey(RegisteredApplications, writable: true);
        applications?.DeleteValue(applicationName, throwOnMissingValue: false);
    }

    /// <summary>The handler a dialled link arrives at, with what it was dialled in place of %1.</summary>
    public static string CommandFor(string executablePath) => $"\"{executablePath}\" \"%1\"";

    /// <summary>Whether the scheme key still opens with this command.</summary>
    private bool OwnsScheme(string scheme, string command)
    {
        using var key = Registry.CurrentUser.OpenSubKey($@"{Classes}\{scheme}\shell\open\command");
        return string.Equals(key?.GetValue(null) as string, command, StringComparison.OrdinalIgnoreCase);
    }

    private static void WriteHandler(string path, string description, string command, string icon, bool urlProtocol)
    {
        using var key = Registry.CurrentUser.CreateSubKey(path, writable: true)!;
        key.SetValue(null, description);
        // This empty value is what marks the key as a URL scheme; the ProgId is written without
        // it.
        if (urlProtocol) key.SetValue("URL Protocol", "");
        using (var icons = key.CreateSubKey("DefaultIcon", writable: true)!)
            icons.SetValue(null, icon);
        using var verb = key.CreateSubKey(@"shell\open\command", writable: true)!;
        verb.SetValue(null, command);
    }
}
