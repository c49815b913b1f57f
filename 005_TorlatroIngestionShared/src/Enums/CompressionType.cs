/*
 * Fixed set of two compression kinds, each with a key and a file extension; lookups by extension
 * or key fall back to None for anything unrecognized.
 */
namespace Torlatro.Ingestion.Shared.Enums;

public sealed record CompressionType
{
    public static CompressionType None { get; } = new("none", "");
    public static CompressionType Zip { get; } = new("zip", ".gz");

    public string Key { get; }
    public string Extension { get; }

    private CompressionType(string key, string extension)
    {
        Key = key;
        Extension = extension;
    }

    /// <summary>
    /// Matching ignores case, so ".GZ" gives Zip, while "", ".zip" or any other text gives None.
    /// </summary>
    public static CompressionType FromExtension(string extension)
    {
        var extensionLower = extension.ToLower();
        return extensionLower == Zip.Extension ? Zip : None;
    }

    public static CompressionType FromKey(string? key)
    {
        var keyLower = key?.ToLower();
        return "zip".Equals(keyLower) ? Zip : None;
    }
}
