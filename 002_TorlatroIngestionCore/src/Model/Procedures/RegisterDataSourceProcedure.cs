/*
 * Validates a data source registration and packs it into the single JSON parameter of
 * di.p_API_Register_Data_Source. The ident is checked first. Next, the optional settings JSON is
 * parsed into a dictionary and the format is merged into it. Finally everything is serialized as a
 * one-element data_sources array.
 */
using System;
using System.Collections.Generic;
using Torlatro.Ingestion.Core.Services;
using Torlatro.Ingestion.Shared.Exceptions;
using Torlatro.Ingestion.Shared.Security;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Model.Procedures;

[Procedure("p_API_Register_Data_Source", "di")]
public sealed class RegisterDataSourceProcedure {
    [Parameter("JSON")]
    public string InputJson { get; }

    /// <summary>
    /// Throws BadRequestException before any parsing when the ident fails
    /// MetadataIdentifier.IsIdent, so an invalid ident never reaches the procedure.
    /// </summary>
    public RegisterDataSourceProcedure(Guid connectionUuid, Guid uuid, string ident, string name, string? description, string type, string version, string state,
        string runtimeType, bool generateStores, string? format, string workerIdent, string schedule, string? settings) 
    {
        // Only plain identifiers are accepted as data source idents.
        if (!MetadataIdentifier.IsIdent(ident))
            throw new BadRequestException($"Data source ident '{ident}' is not a valid identifier");

        // A null settings string becomes empty text, which Newtonsoft deserializes to null; the ??
        // [] then turns it into an empty dictionary. A JSON null behaves the same way, and
        // malformed settings throw from the parser.
        var settingsDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(settings ?? string.Empty) 
                           ?? [];
        
        // Stash the ingestion file format inside the settings blob.
        if (format is not null)
            settingsDict["Format"] = format;

        // Example: settings {"A":1} with format "csv" is sent as {"A":1,"Format":"csv"}. A Format
        // key already in the settings is overwritten, and a null format leaves the settings as
        // given.
        InputJson = JsonConvert.SerializeObject(new {
            data_sources = new[] {
                new {
                    // GUIDs serialize as hyphenated strings and a null description as JSON null.
                    // Formatting.Indented changes only whitespace.
                    connection_uuid = connectionUuid,
                    uuid            = uuid,
                    ident           = ident,
                    name            = name,
                    description     = description,
                    type            = type,
                    runtime_type    = runtimeType,
                    version         = version,
                    state           = state,
                    generate_stores = generateStores,
                    worker_ident    = workerIdent,
                    schedule        = schedule,
                    settings        = settingsDict
                }
            }
        }, Formatting.Indented);
    }
}
