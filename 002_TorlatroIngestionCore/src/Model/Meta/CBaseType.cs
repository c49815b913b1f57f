/*
 * Lookup entity for a base type, named by EnumKey and carrying a TenantId, the VersionEntity
 * fields and its message types.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using Torlatro.Ingestion.Core.Model.Meta.Base;

namespace Torlatro.Ingestion.Core.Model.Meta;

public sealed class CBaseType : VersionEntity {
    [Column("Base_Type_Id")] public int BaseTypeId { get; set; }

    [Column("Enum_Key")] public string EnumKey { get; set; } = null!;

    [Column("Tenant_Id")] public int TenantId { get; set; }

    /// <summary>
    /// Starts empty. EF fills it only when message types are loaded.
    /// </summary>
    public ICollection<CMessageType> MessageTypes { get; set; } = new HashSet<CMessageType>();
}
