using System;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql;

/// <summary>
/// A scan query does not have the shape its provider promises, so a schema selection cannot
/// be applied to it. Fail closed: a silently unconfined query under a selection is a
/// cross-database metadata leak.
/// </summary>
public sealed class SchemaScopeNotAppliedException(string dialect)
    : InvalidOperationException($"The {dialect} schema selection could not be applied to a scan query. Clear the schema selection or update the scan definition.");
