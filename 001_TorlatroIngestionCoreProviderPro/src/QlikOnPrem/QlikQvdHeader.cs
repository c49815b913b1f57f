namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem;

/// <summary>A QVD file to read the header of: the source node it belongs to and its lib:// path.</summary>
internal sealed record QlikQvdHeaderRequest(string SourceKey, string? LibPath);

/// <summary>One LineageInfo entry of a QVD header; STORE entries name the file written.</summary>
internal sealed record QlikQvdLineageEntry(string? Discriminator, string? Statement);

/// <summary>What a QVD header told about the file: the app that wrote it and the loads that fed it, in order.</summary>
internal sealed class QlikQvdHeader
{
    public required string SourceKey { get; init; }
    public string? CreatorDoc { get; set; }
    public List<QlikQvdLineageEntry> Lineage { get; } = [];
}
