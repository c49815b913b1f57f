/*
 * Holds one field's metadata and validation figures as init-only properties and flattens them into
 * a positional row. ObjectKey doubles as the row's unique id.
 */
using Torlatro.Ingestion.Core.Provider.Providers.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub.Entity;

/// <summary>
/// A Visehub field node. <see cref="ObjectKey"/> is its unique id and
/// <see cref="ParentObjectKey"/> points at the owning object. Count-like
/// and percent columns stay dynamically typed.
/// </summary>
public sealed class VisehubField : IRowable
{
    public string? ObjectKey { get; init; }
    public string? ParentObjectKey { get; init; }
    public string? Name { get; init; }
    public long FieldId { get; init; }
    public string? DisplayName { get; init; }
    public string? Description { get; init; }
    public string? DataType { get; init; }
    /// <summary>
    /// Length and the count, score and percent properties are object? so each keeps whatever
    /// numeric or textual value it was given when it goes into the row.
    /// </summary>
    public object? Length { get; init; }
    public string? RequirementCode { get; init; }
    public string? Requirement { get; init; }
    public string? Dictionary { get; init; }
    public string? DictionaryLink { get; init; }
    public string? DocumentationUrl { get; init; }
    public string? RuleType { get; init; }
    public object? RulesCount { get; init; }
    public string? RuleText { get; init; }
    public string? Worksheet { get; init; }
    public object? HealthScore { get; init; }
    public object? ErrorsPercent { get; init; }
    public object? RowsCount { get; init; }
    public object? ValidCount { get; init; }
    public object? ErrorsCount { get; init; }
    public long? ValidationId { get; init; }

    public string? UniqueId => ObjectKey;

    /// <summary>
    /// Row positions follow the property declaration order, 23 values from ObjectKey to
    /// ValidationId. Adding or reordering a property here moves every later column.
    /// </summary>
    public object?[] ToRow() => new object?[]
    {
        ObjectKey, ParentObjectKey, Name, FieldId, DisplayName, Description, DataType, Length,
        RequirementCode, Requirement, Dictionary, DictionaryLink, DocumentationUrl, RuleType,
        RulesCount, RuleText, Worksheet, HealthScore, ErrorsPercent, RowsCount, ValidCount,
        ErrorsCount, ValidationId,
    };
}
