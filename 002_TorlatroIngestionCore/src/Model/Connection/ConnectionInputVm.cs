/*
 * Input model whose four strings each carry [Required], so data-annotation validation fails when
 * any of them is null or empty.
 */
using System.ComponentModel.DataAnnotations;

namespace Torlatro.Ingestion.Core.Model.Connection;

public sealed class ConnectionInputVm
{
    [Required]
    public string           Name                {get; init; }

    [Required]
    public string           Type                {get; init; }

    [Required]
    public string           Provider            {get; init; }

    [Required]
    public string           DefinitionJson      {get; init; }
}
