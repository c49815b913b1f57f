/*
 * Input model for a data source: DataAnnotations mark the required fields, and RuntimeTypeEnum
 * converts the RuntimeType text on each read.
 */
using System.ComponentModel.DataAnnotations;
using Torlatro.Ingestion.Shared.Common;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Model.DataSource;

public sealed class DataSourceInputVm
{
    [Required]
    public string? Name { get; init; }

    [Required]
    public string? DataSourceType { get; init; }

    [Required]
    public string? DataSourceVersion { get; init; }

    [Required]
    public string? Schedule { get; init; }

    [Required]
    public Guid ConnectionGuid { get; init; }

    [Required]
    public string? RuntimeType { get; init; }

    /// <summary>
    /// The ! only silences the compiler, so read this only after validation has ensured RuntimeType
    /// is set.
    /// </summary>
    public RuntimeTypeEnum RuntimeTypeEnum =>
        SmartEnum<RuntimeTypeEnum, int>.FromName(RuntimeType!, false);

    public string? Format { get; init; }

    public string? Description { get; init; }

    public string? Settings { get; init; }
}
