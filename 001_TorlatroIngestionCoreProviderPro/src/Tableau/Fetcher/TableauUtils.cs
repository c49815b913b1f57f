/*
 * TableauUtils provides shared helpers for the Tableau code: walking JSON paths, stable Guids from
 * strings, capping name length and building composite table keys.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Tableau.Fetcher;

public static class TableauUtils
{
    /// <summary>
    /// Names longer than this are cut by TruncateName in every row that writes a name.
    /// </summary>
    public const int MaxNameLength = 200;

    /// <summary>
    /// String steps read a property and integer steps index an array. The walk returns null as soon
    /// as a step lands on null. Path ["data","x","nodes",0] on a response whose nodes array is
    /// empty returns null instead of throwing.
    /// </summary>
    public static JToken? ApplyJsonPath(this JToken? root, IEnumerable<object> path)
    {
        var current = root;
        foreach (var item in path)
        {
            if (current == null)
            {
                return null;
            }

            if (item is string propertyName)
            {
                current = current[propertyName];
            }
            else if (item is int index)
            {
                // An index on anything but an array counts as a missing step, like one outside
                // the array; items of other types are skipped without moving.
                if (current is not JArray jArray || index < 0 || index >= jArray.Count)
                {
                    return null;
                }

                current = jArray[index];
            }
        }

        return current;
    }

    /// <summary>
    /// The MD5 hash of the UTF-8 bytes is 16 bytes, which is exactly what the Guid constructor
    /// needs. The same input always gives the same Guid.
    /// </summary>
    public static Guid Guidify(string input)
    {
        using var md5 = MD5.Create();
        var hashBytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input));
        return new Guid(hashBytes);
    }

    /// <summary>
    /// Null and names of 200 characters or fewer come back unchanged. A 250-character name is cut
    /// to its first 200 characters.
    /// </summary>
    [return: NotNullIfNotNull("name")]
    public static string? TruncateName(string? name)
    {
        if (name == null || name.Length <= MaxNameLength)
        {
            return name;
        }

        return name[..MaxNameLength];
    }

    /// <summary>
    /// Null ids become empty text, so null and "t9" give "|t9".
    /// </summary>
    public static string GetDatasourceTableId(string? datasourceId, string? tableId)
    {
        return $"{datasourceId}|{tableId}";
    }
}
