using System.Text.RegularExpressions;

namespace Torlatro.Ingestion.Shared.Security;

/// <summary>Removes the user-info part (user:password@) of every URL in a text, so messages can be logged.</summary>
public static class UriUserInfo
{
    private static readonly Regex UserInfo = new(@"(?<scheme>[a-zA-Z][a-zA-Z0-9+.\-]*://)[^/\s@]+@", RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));

    public static string Scrub(string text) =>
        string.IsNullOrEmpty(text) ? text : UserInfo.Replace(text, "${scheme}***@");
}
