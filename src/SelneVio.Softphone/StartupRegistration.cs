using Microsoft.Win32;

namespace SelneVio.Softphone;

/// <summary>
/// Starts the application when the current user signs in, without an administrator: a value in
/// their own Run key that holds the executable path.
/// </summary>
public sealed class StartupRegistration(
    string valueName, string runKeyPath = StartupRegistration.DefaultRunKey)
{
    /// <summary>
    /// Under HKEY_CURRENT_USER, so writing it needs no elevation and affects only this user.
    /// </summary>
    public const string DefaultRunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>Quoted, so a path with spaces stays one argument.</summary>
    public static string CommandFor(string executablePath) => $"\"{executablePath}\" --background";

    /// <summary>The registered command, or null when none is registered.</summary>
    public string? Command
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(runKeyPath, writable: false);
            return key?.GetValue(valueName) as string;
        }
    }

    /// <summary>
    /// Compared case-insensitively, as paths are on Windows; a differently quoted entry counts as
    /// off.
    /// </summary>
    public bool IsEnabled(string executablePath) =>
        string.Equals(Command, CommandFor(executablePath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Writes or deletes only this value. Returns false, changing nothing, when the entry belongs to
    /// another build: turning on over an entry for another executable that still exists, or turning
    /// off an entry that points elsewhere.
    /// </summary>
    public bool Apply(bool enabled, string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        if (enabled)
        {
            var existing = Command;
            // Do not take over an entry that points at another build that still exists.
            if (existing is not null && !Points(existing, executablePath) && File.Exists(ExecutableIn(existing)))
                return false;

            using var key = Registry.CurrentUser.CreateSubKey(runKeyPath, writable: true)!;
            key.SetValue(valueName, CommandFor(executablePath), RegistryValueKind.String);
            return true;
        }

        var current = Command;
        // Nothing registered already means off, so this succeeds without touching the key.
        if (current is null) return true;
        if (!Points(current, executablePath)) return false;

        using var keyToDeleteFrom = Registry.CurrentUser.OpenSubKey(runKeyPath, writable: true);
        keyToDeleteFrom?.DeleteValue(valueName, throwOnMissingValue: false);
        return true;
    }

    // A command is the executable plus any arguments; the path may be quoted or not.
    private static bool Points(string command, string executablePath) =>
        string.Equals(ExecutableIn(command), executablePath, StringComparison.OrdinalIgnoreCase);

    private static string ExecutableIn(string command)
    {
        // e.g. "\"C:\A B\x.exe\" --background" gives C:\A B\x.exe; unquoted, the path ends at the
        // first space, and a missing closing quote takes the rest without quotes.
        var rest = command.Trim();
        if (rest.StartsWith('"'))
        {
            var closing = rest.IndexOf('"', 1);
            return closing > 0 ? rest.Substring(1, closing - 1) : rest.Trim('"');
        }
        return rest.Split(' ', 2)[0];
    }
}
