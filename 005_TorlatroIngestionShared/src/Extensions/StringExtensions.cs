/*
 * Returns the text after the first occurrence of a character or, ignoring case, a substring; for
 * example "a.b.c" after '.' gives "b.c", and no match gives an empty string.
 */
namespace Torlatro.Ingestion.Shared.Extensions;

public static class StringExtensions
{
    public const string EmptyJson = "{}";
    public static string AfterFirst(this string value, char character)
    {
        int indexOf = value.IndexOf(character);
        return indexOf < 0 ? string.Empty : value.Substring(indexOf + 1);
    }

    public static string AfterFirst(this string value, string after)
    {
        int indexOf = value.IndexOf(after, StringComparison.OrdinalIgnoreCase);
        return indexOf < 0 ? string.Empty : value.Substring(indexOf + after.Length);
    }
}
