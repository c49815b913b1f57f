/*
 * Entity for an application version, identified by Major and Minor numbers, with the tenants that
 * refer to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class ApplicationVersion {

    [Column("Application_Version_Id")] public int ApplicationVersionId { get; set; }

    [Column("Major")] public int Major { get; set; }

    [Column("Minor")] public int Minor { get; set; }

    [Column("Created_At")] public DateTime CreatedAt { get; set; }

    /// <summary>
    /// Starts as an empty set, so code can add to it without a null check. EF fills it only when
    /// tenants are loaded.
    /// </summary>
    public ICollection<Tenant> Tenants { get; set; } = new HashSet<Tenant>();
}
