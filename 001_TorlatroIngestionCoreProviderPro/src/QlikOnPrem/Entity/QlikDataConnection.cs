using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>
/// Row shape for a QRS data connection. A personal connection carries its owner in its name, as
/// "Name (directory_user)".
/// </summary>
public class QlikDataConnection : IRowable
{
    public string? Id { get; set; }
    public string Name { get; set; } = "";
    public string? ConnectionString { get; set; }
    public string? ConnectionType { get; set; }
    public string? EngineObjectId { get; set; }
    public int Architecture { get; set; }
    public int LogOn { get; set; }
    public string? OwnerId { get; set; }
    public string? OwnerName { get; set; }
    public string? OwnerUserDirectory { get; set; }
    public string? OwnerUserId { get; set; }
    public DateTime CreatedDate { get; set; }
    public DateTime ModifiedDate { get; set; }
    public List<string> Tags { get; set; } = [];
    public List<string> CustomProperties { get; set; } = [];

    public bool IsPersonal => !string.IsNullOrEmpty(OwnerUserDirectory) && !string.IsNullOrEmpty(OwnerUserId)
        && Name.EndsWith($" ({OwnerUserDirectory}_{OwnerUserId})", StringComparison.OrdinalIgnoreCase);

    public string UniqueId => Id ?? throw new InvalidOperationException(
        "QlikDataConnection.Id must be set.");

    public object?[] ToRow() =>
    [
        Id,
        QlikNames.NameOr(Name, Id),
        ConnectionType,
        ConnectionString,
        EngineObjectId,
        Architecture,
        LogOn,
        OwnerId,
        OwnerName,
        QlikRowValues.YesNo(IsPersonal),
        CreatedDate,
        ModifiedDate,
        Tags.Count == 0 ? null : string.Join(",", Tags),
        CustomProperties.Count == 0 ? null : string.Join("; ", CustomProperties),
    ];
}
