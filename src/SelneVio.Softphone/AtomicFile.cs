/*
 * Replaces a file by writing the full content to a sibling ".tmp" file and then moving it over the
 * target, retrying the move with growing delays. Readers open with sharing that lets such a move
 * go ahead while they hold the file.
 */
namespace SelneVio.Softphone;

internal static class AtomicFile
{
    private const int Attempts = 10;

    public static FileStream OpenRead(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, useAsync: true);

    public static async Task ReplaceAsync(string path, Func<Stream, Task> write)
    {
        var temporary = $"{path}.tmp";
        await using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, useAsync: true))
            await write(stream).ConfigureAwait(false);
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            // The filter is false on the tenth try, so that exception escapes to the caller;
            // earlier failures wait 25, 50, up to 225 ms.
            try { File.Move(temporary, path, true); return; } catch (Exception) when (attempt < Attempts - 1) { await Task.Delay(25 * (attempt + 1)).ConfigureAwait(false); }
        }
    }
}
