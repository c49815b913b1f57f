namespace BelnoNex.Upgrade;

using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// The manifest of the installed package at the install-folder root: which package and build it is,
/// its SHA-1, and every file it put there, so the next upgrade can compare and clean up.
/// </summary>
internal sealed record InstalledPackage
{
    /// <summary>The manifest's file name, relative to the install folder.</summary>
    public const string FileName = ".dir-installed-package.json";

    [JsonPropertyName("sha1")]
    public required string Sha1 { get; init; }

    [JsonPropertyName("package")]
    public string? Package { get; init; }

    [JsonPropertyName("build")]
    public required string Build { get; init; }

    [JsonPropertyName("installedAtUtc")]
    public DateTime InstalledAtUtc { get; init; }

    /// <summary>Forward-slash paths relative to the install folder.</summary>
    [JsonPropertyName("files")]
    public IReadOnlyList<string> Files { get; init; } = [];

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string PathIn(string installFolder) => Path.Combine(installFolder, FileName);

    /// <summary>
    /// Reads the manifest, or returns null when there is none or it cannot be read. Paths that would
    /// leave the install folder are dropped and reported to <paramref name="onUnsafePath"/>.
    /// </summary>
    public static InstalledPackage? TryRead(string installFolder, Action<string> onUnsafePath)
    {
        try
        {
            var path = PathIn(installFolder);
            if (!File.Exists(path))
            {
                return null;
            }

            var manifest = JsonSerializer.Deserialize<InstalledPackage>(File.ReadAllText(path));
            return manifest is null
                ? null
                : manifest with { Files = InstallPath.Filter(installFolder, manifest.Files ?? [], onUnsafePath).ToList() };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>The manifest's raw bytes; empty when there is none.</summary>
    public static byte[] ReadBytes(string installFolder)
    {
        var path = PathIn(installFolder);
        return File.Exists(path) ? File.ReadAllBytes(path) : [];
    }

    /// <summary>Puts back the bytes <see cref="ReadBytes"/> returned; empty bytes mean there was no manifest.</summary>
    public static void Restore(string installFolder, byte[] previous)
    {
        if (previous.Length == 0)
        {
            File.Delete(PathIn(installFolder));
            return;
        }

        AtomicFile.WriteBytes(PathIn(installFolder), previous);
    }

    public void Write(string installFolder) =>
        AtomicFile.WriteText(PathIn(installFolder), JsonSerializer.Serialize(this, JsonOptions));
}
