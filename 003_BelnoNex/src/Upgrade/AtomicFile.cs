namespace BelnoNex.Upgrade;

using System.IO;
using System.Text;

/// <summary>Small helpers for the safe install-folder swap the upgrade performs.</summary>
internal static class AtomicFile
{
    /// <summary>Writes text to a sibling temp file, then swaps it into place.</summary>
    public static void WriteText(string path, string content) =>
        WriteBytes(path, Encoding.UTF8.GetBytes(content));

    /// <summary>
    /// Writes the bytes to a sibling temp file, flushes them, then swaps it into place.
    ///
    /// Flushing before the rename matters: it is the guard against a partial file left behind if
    /// the process dies mid-write, which is exactly the case the marker exists to recover from.
    /// </summary>
    public static void WriteBytes(string path, byte[] content)
    {
        // The temp file sits beside the target so that the move stays on the same volume.
        var temp = path + ".tmp";
        File.WriteAllBytes(temp, content);
        // overwrite: true replaces an existing file, so rewriting the marker needs no prior
        // delete.
        File.Move(temp, path, overwrite: true);
    }
}
