/*
 * Defines none, full and diff ingestion formats with values 0 to 2, each also carrying a short
 * format key and a longer display name.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

public sealed class IngestionFormatType : SmartEnum<IngestionFormatType>
{
    public static readonly IngestionFormatType None = new(0, "none", "", "None");
    public static readonly IngestionFormatType Full = new(1, "full", "F", "Full");
    public static readonly IngestionFormatType Diff = new(2, "diff", "D", "Differential");

    public string FormatKey { get; }
    public string LongName { get; }

    private IngestionFormatType(int id, string value, string formatKey, string longName)
        : base(value, id)
    {
        FormatKey = formatKey;
        LongName = longName;
    }

    /// <summary>
    /// Delegates to the base FromName overload, passing None and true as its extra arguments.
    /// </summary>
    public static IngestionFormatType FromName(string name) => FromName(name, None, true);
}
