namespace BelnoNex.Upgrade;

using System.IO;
using System.Text.RegularExpressions;

/// <summary>
/// Deletes the aside files (<c>*.old</c>, <c>*.old-&lt;utc&gt;</c>, <c>*.failed-&lt;utc&gt;</c>) an
/// earlier upgrade left in the install folder. While an upgrade is in progress they are the only
/// rollback copy, so nothing is touched then.
/// </summary>
internal static class OldFileCleaner
{
    private static readonly Regex AsideName = new(@"\.(old|old-\d{14}|failed-\d{14})$",
        RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static void Run(string folder, Serilog.ILogger log)
    {
        if (UpgradeMarker.Exists(folder))
        {
            log.Debug("An upgrade is in progress in {Folder}; its aside files are kept", folder);
            return;
        }

        try
        {
            foreach (var file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories))
            {
                if (!AsideName.IsMatch(file))
                {
                    continue;
                }

                try
                {
                    File.Delete(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    log.Debug(ex, "Could not delete {File} yet", file);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Debug(ex, "Could not look for aside files in {Folder}", folder);
        }
    }
}
