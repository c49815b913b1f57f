using System.Text;

namespace BelnoNex.Services;

/// <summary>Reads the last chunk of a log file for attaching to a failed-run report.</summary>
internal static class LogTailReader
{
    /// <summary>
    /// Returns the last <paramref name="maxLines" /> lines of the file, trimmed to roughly
    /// <paramref name="maxBytes" /> (always the complete newest lines, never a partial one). Null when the
    /// file cannot be read or is empty — an unreadable log must not fail the report.
    /// </summary>
    public static string? ReadTail(string path, int maxLines = 500, int maxBytes = 1024 * 1024)
    {
        try
        {
            // FileShare.ReadWrite lets the tail be read while the logger still has the file open
            // for writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);

            // A queue window keeps memory bounded for arbitrarily large logs.
            var window = new Queue<string>(maxLines);
            while (reader.ReadLine() is { } line)
            {
                // With maxLines at 500, a 10,000-line log keeps only lines 9,501 to 10,000.
                if (window.Count == maxLines)
                    window.Dequeue();
                window.Enqueue(line);
            }

            var tail = window.ToList();
            // Sizes count UTF-8 bytes plus a newline each, so the total is an estimate against
            // maxBytes.
            var size = tail.Sum(l => Encoding.UTF8.GetByteCount(l) + Environment.NewLine.Length);
            // The oldest lines are dropped first, and the newest line is always kept even if it
            // alone exceeds maxBytes.
            while (tail.Count > 1 && size > maxBytes)
            {
                size -= Encoding.UTF8.GetByteCount(tail[0]) + Environment.NewLine.Length;
                tail.RemoveAt(0);
            }

            return tail.Count == 0 ? null : string.Join(Environment.NewLine, tail);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }
}
