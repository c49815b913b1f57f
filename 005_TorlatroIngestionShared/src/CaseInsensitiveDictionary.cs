/*
 * Supplies string-keyed dictionaries that compare keys ordinally ignoring case, so "Id" and "ID"
 * address one entry; the non-generic form adds helpers that skip absent values.
 */
namespace Torlatro.Ingestion.Shared;

public sealed class CaseInsensitiveDictionary : Dictionary<string, string>
{
    public static CaseInsensitiveDictionary Empty { get; } = new ();

    public CaseInsensitiveDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

    /// <summary>
    /// Whitespace-only values count as absent; TryAdd keeps any existing value, so a duplicate key
    /// is ignored rather than thrown.
    /// </summary>
    public void AddNotNull(string key, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            TryAdd(key, value);
    }

    public void AddNotNull<T>(string key, T value)
    {
        if (value != null)
            TryAdd(key, value.ToString());
    }
}

public sealed class CaseInsensitiveDictionary<TValue> : Dictionary<string, TValue>
{
    public CaseInsensitiveDictionary() : base(StringComparer.OrdinalIgnoreCase) { }

    public CaseInsensitiveDictionary(IReadOnlyDictionary<string, TValue> dictionary) : base(dictionary, StringComparer.OrdinalIgnoreCase) { }
}
