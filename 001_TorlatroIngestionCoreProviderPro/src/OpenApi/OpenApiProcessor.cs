/*
 * Parses an OpenAPI 2 or 3 document held in a string, turns its info, tags, component schemas,
 * security schemes and operations into row objects, and saves each entity kind as an indented JSON
 * array of rows under outPath. Process drives the run, with GetMethod and GetContents building
 * each operation's parameters, request body, responses and media-type contents. As rows are built,
 * AddRelations walks their schemas for $ref targets and records UsedIn and IsReferencing relations
 * in the shared _relations list, deduplicated through _seenRelations. Both collections live on the
 * instance and are never cleared, so relations from every Process call on one instance accumulate.
 */
#region

using System.Text;

using Torlatro.Ingestion.Core.Provider.Providers.OpenApi.Entity;
using Torlatro.Ingestion.Shared.Enums;
using Torlatro.Ingestion.Shared.Logging;

using Microsoft.Extensions.Logging;
using Microsoft.OpenApi.Extensions;
using Microsoft.OpenApi.Models;
using Microsoft.OpenApi.Readers;
using Microsoft.OpenApi.Writers;
using Newtonsoft.Json;

#endregion

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

/// <summary>
/// Reads an OpenAPI 2 or 3 document (JSON or YAML) and writes one JSON file of rows per
/// <see cref="OpenApiEntityKey"/> into the output folder.
/// </summary>
public sealed class OpenApiProcessor(ILogger<OpenApiProcessor> logger, string outPath, IIngestionLogger ingestionLogger)
{
    /// <summary>
    /// Inline nesting allowed below one schema before its walk gives up; a $ref ends a branch, so
    /// cycles through references never reach this limit.
    /// </summary>
    internal const int MaxSchemaDepth = 20;

    /// <summary>
    /// Relations gathered by every schema walk of the instance, in the order first seen; Process
    /// splits the list by relation name into two files.
    /// </summary>
    private readonly List<SwaggerOpenApiRelation> _relations = [];
    /// <summary>
    /// Triples already in _relations, so a schema that many parameters or contents reference yields
    /// one relation per distinct pair and name.
    /// </summary>
    private readonly HashSet<(string From, string To, string Name)> _seenRelations = [];

    public async Task<IReadOnlyCollection<(string MessageType, string FilePath)>> Process(string document)
    {
        // The reader takes a stream, so the string is turned back into UTF-8 bytes before parsing.
        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(document));
        var read = await new OpenApiStreamReader().ReadAsync(stream);
        // Diagnostic errors are only logged, so a document with errors is still processed as long
        // as it has an Info block.
        foreach (var error in read.OpenApiDiagnostic.Errors)
        {
            logger.LogWarning("OpenAPI document: {Error}", error.ToString());
        }

        var openApi = read.OpenApiDocument;
        // A null document or a missing Info means the text was not read as OpenAPI; the diagnostic
        // errors are joined with "; " into the exception message.
        if (openApi?.Info is null)
        {
            throw new InvalidDataException($"The document is not an OpenAPI 2 or 3 description: {string.Join("; ", read.OpenApiDiagnostic.Errors)}");
        }

        var info = new SwaggerOpenApiInfo
        {
            Title = openApi.Info.Title,
            Description = openApi.Info.Description,
            TermsOfService = openApi.Info.TermsOfService?.ToString(),
            ContactName = openApi.Info.Contact?.Name,
            ContactEmail = openApi.Info.Contact?.Email,
            ContactUrl = openApi.Info.Contact?.Url?.ToString(),
            LicenseName = openApi.Info.License?.Name,
            LicenseUrl = openApi.Info.License?.Url?.ToString(),
            Version = openApi.Info.Version
        };

        // Tags named only on operations get a row too, so every method's parent exists.
        var tags = new Dictionary<string, SwaggerOpenApiTag>();
        // Document-level tags come first, so their descriptions win over a same-named operation
        // tag; keys are lowercased, so "Pets" and "pets" give one row carrying the name seen
        // first.
        foreach (var tag in openApi.Tags.Concat(openApi.Paths.Values.SelectMany(p => p.Operations.Values).SelectMany(o => o.Tags)))
        {
            tags.TryAdd(tag.Name.ToLower(), new SwaggerOpenApiTag { Name = tag.Name, Description = tag.Description });
        }

        var schemas = new List<SwaggerOpenApiSchema>();
        // Each component schema gives one row holding its full JSON. walkRoot lets the walk look
        // past the component's own reference into its children.
        foreach (var (name, schema) in openApi.Components?.Schemas ?? new Dictionary<string, OpenApiSchema>())
        {
            var row = new SwaggerOpenApiSchema { Name = name, Definition = Serialize(schema) };
            schemas.Add(row);
            // For example, a component Order with a property that refers to Customer gives an
            // IsReferencing relation from Order's row key to the schema key of "customer".
            await AddRelations(schema, row.UniqueId, SwaggerOpenApiRelation.IsReferencing, walkRoot: true);
        }

        var securitySchemes = (openApi.Components?.SecuritySchemes ?? new Dictionary<string, OpenApiSecurityScheme>())
            .Select(s => new SwaggerOpenApiSecurityScheme
            {
                Name = s.Key,
                Type = s.Value.Type.GetDisplayName(),
                BearerFormat = s.Value.BearerFormat,
                Description = s.Value.Description,
                // Only API keys have a location; the library's default would read as "query".
                In = s.Value.Type == SecuritySchemeType.ApiKey ? s.Value.In.GetDisplayName() : null
            })
            .ToList();

        var methods = new List<SwaggerOpenApiMethod>();
        // Methods are built after the component schemas, so parameter and content relations follow
        // the component ones in _relations, in path and operation order.
        foreach (var (path, pathItem) in openApi.Paths)
        {
            foreach (var (verb, operation) in pathItem.Operations)
            {
                methods.Add(await GetMethod(path, pathItem, verb.GetDisplayName(), operation, info));
            }
        }

        // There are twelve files in a fixed order. Each is written even with no rows, so an entity
        // kind the document lacks still produces a file holding an empty array.
        var result = new List<(string, string)>
        {
            SaveEntity([info.ToRow()], OpenApiEntityKey.Information),
            SaveEntity(tags.Values.Select(t => t.ToRow()), OpenApiEntityKey.Tag),
            SaveEntity(schemas.Select(s => s.ToRow()), OpenApiEntityKey.Schema),
            SaveEntity(securitySchemes.Select(s => s.ToRow()), OpenApiEntityKey.SecuritySchema),
            SaveEntity(methods.Select(m => m.ToRow()), OpenApiEntityKey.Method),
            SaveEntity(methods.SelectMany(m => m.Parameters ?? []).Select(p => p.ToRow()), OpenApiEntityKey.Parameter),
            SaveEntity(methods.Where(m => m.RequestBody != null).Select(m => m.RequestBody!.ToRow()), OpenApiEntityKey.RequestBody),
            SaveEntity(methods.SelectMany(m => m.Responses ?? []).Select(r => r.ToRow()), OpenApiEntityKey.Response),
            SaveEntity(methods.Where(m => m.RequestBody != null).SelectMany(m => m.RequestBody!.Contents).Select(c => c.ToRow()), OpenApiEntityKey.BodyContent),
            SaveEntity(methods.SelectMany(m => m.Responses ?? []).SelectMany(r => r.Contents).Select(c => c.ToRow()), OpenApiEntityKey.ResponseContent),
            SaveEntity(_relations.Where(r => r.Name == SwaggerOpenApiRelation.UsedIn).Select(r => r.ToRow()), OpenApiEntityKey.UsedIn),
            SaveEntity(_relations.Where(r => r.Name == SwaggerOpenApiRelation.IsReferencing).Select(r => r.ToRow()), OpenApiEntityKey.IsReferencing)
        };

        // The relation count covers both kinds together.
        logger.LogInformation("OpenAPI '{Title}': {Schemas} schemas, {Methods} methods, {Relations} relations",
            info.Title, schemas.Count, methods.Count, _relations.Count);
        return result;
    }

    private async Task<SwaggerOpenApiMethod> GetMethod(string path, OpenApiPathItem pathItem, string verb,
        OpenApiOperation operation, SwaggerOpenApiInfo info)
    {
        // For a get on /pets/{id} the key ends in ":get:/pets/{id}", and without an operationId
        // the name becomes "GET /pets/{id}".
        var methodKey = $"{OpenApiEntityKey.Method.ShortName}:{verb}:{path}";
        var name = operation.OperationId ?? $"{verb.ToUpper()} {path}";

        // Path-level parameters apply to every operation unless the operation redefines them.
        var parameters = new List<SwaggerOpenApiParameter>();
        // Operation parameters are listed first, so DistinctBy keeps the operation's own version
        // when both levels define the same location and name. A path parameter with a different
        // location is kept as well.
        foreach (var parameter in operation.Parameters.Concat(pathItem.Parameters).DistinctBy(p => (p.In, p.Name)))
        {
            // A parameter without In gets a null location, which appears in the key as an empty
            // segment, as in ":get:/pets::limit".
            var location = parameter.In?.GetDisplayName();
            var row = new SwaggerOpenApiParameter
            {
                UniqueId = $"{OpenApiEntityKey.Parameter.ShortName}:{methodKey}:{location}:{parameter.Name}",
                ParentKey = methodKey,
                Name = parameter.Name,
                Description = parameter.Description,
                In = location,
                Required = parameter.Required,
                Schema = SchemaText(parameter.Schema),
                SchemaType = parameter.Schema?.Type,
                SchemaFormat = parameter.Schema?.Format
            };
            parameters.Add(row);
            // Each schema a parameter references gets a UsedIn relation running from that schema
            // to this parameter row.
            await AddRelations(parameter.Schema, row.UniqueId, SwaggerOpenApiRelation.UsedIn);
        }

        SwaggerOpenApiRequestBody? requestBody = null;
        if (operation.RequestBody != null)
        {
            // The body key has no suffix beyond the method key, so a method has at most one
            // request body row.
            var bodyKey = $"{OpenApiEntityKey.RequestBody.ShortName}:{methodKey}";
            requestBody = new SwaggerOpenApiRequestBody
            {
                UniqueId = bodyKey,
                ParentKey = methodKey,
                Name = name,
                Description = operation.RequestBody.Description,
                IsRequired = operation.RequestBody.Required,
                Contents = await GetContents(operation.RequestBody.Content, bodyKey, OpenApiEntityKey.BodyContent)
            };
        }

        var responses = new List<SwaggerOpenApiResponse>();
        // Response keys end in the status code, so "200" and "default" responses of one method get
        // distinct rows.
        foreach (var (code, response) in operation.Responses)
        {
            var responseKey = $"{OpenApiEntityKey.Response.ShortName}:{methodKey}:{code}";
            responses.Add(new SwaggerOpenApiResponse
            {
                UniqueId = responseKey,
                ParentKey = methodKey,
                Name = code,
                Description = response.Description,
                Contents = await GetContents(response.Content, responseKey, OpenApiEntityKey.ResponseContent)
            });
        }

        return new SwaggerOpenApiMethod
        {
            UniqueId = methodKey,
            // A method hangs under its first tag, or under the document when it has none.
            ParentKey = operation.Tags.Count > 0
                ? $"{OpenApiEntityKey.Tag.ShortName}:{operation.Tags[0].Name.ToLower()}"
                : info.UniqueId,
            Name = name,
            Path = path,
            Method = verb,
            Summary = operation.Summary,
            Description = operation.Description,
            Deprecated = operation.Deprecated,
            Parameters = parameters,
            RequestBody = requestBody,
            Responses = responses
        };
    }

    /// <summary>
    /// Builds one content row per media type under parentKey. The entity key passed in sets both
    /// the key prefix and IsRequestBody, so body and response contents share this code.
    /// </summary>
    private async Task<List<SwaggerOpenApiContent>> GetContents(IDictionary<string, OpenApiMediaType> content,
        string parentKey, OpenApiEntityKey key)
    {
        var contents = new List<SwaggerOpenApiContent>();
        foreach (var (mediaType, media) in content)
        {
            var row = new SwaggerOpenApiContent
            {
                UniqueId = $"{key.ShortName}:{parentKey}:{mediaType}",
                ParentKey = parentKey,
                Name = mediaType,
                MediaType = mediaType,
                Schema = SchemaText(media.Schema),
                IsRequestBody = key == OpenApiEntityKey.BodyContent
            };
            contents.Add(row);
            // Each media type's schema adds UsedIn relations that point at this content row.
            await AddRelations(media.Schema, row.UniqueId, SwaggerOpenApiRelation.UsedIn);
        }

        return contents;
    }

    /// <summary>
    /// Adds one relation per schema that <paramref name="schema"/> references: used_in runs from
    /// the referenced schema to the object, is_referencing from the object to the referenced
    /// schema. A schema nested deeper than <see cref="MaxSchemaDepth"/> gets no relations and a
    /// warning.
    /// </summary>
    private async Task AddRelations(OpenApiSchema? schema, string objectKey, string relation, bool walkRoot = false)
    {
        // A parameter or media type without a schema adds no relations.
        if (schema is null)
        {
            return;
        }

        HashSet<string> referenced;
        try
        {
            // The walk throws on excess depth instead of returning partial results, so a too-deep
            // schema contributes no relations, not even those found before the limit.
            referenced = References(schema, objectKey, walkRoot);
        }
        catch (OpenApiSchemaTooDeepException ex)
        {
            logger.LogWarning(ex, "OpenAPI schema {SchemaKey} is skipped", ex.SchemaKey);
            // Besides the service log, the exception's message is written to the ingestion log at
            // warning severity.
            await ingestionLogger.Log(SeverityEnum.Warning, IngestionLog.Info(ex.Message, "OpenApi"));
            return;
        }

        foreach (var id in referenced)
        {
            // The referenced schema's key is its id lowercased under the Schema short name, so
            // "Pet" and "pet" resolve to one key.
            var schemaKey = $"{OpenApiEntityKey.Schema.ShortName}:{id.ToLower()}";
            var (from, to) = relation == SwaggerOpenApiRelation.UsedIn ? (schemaKey, objectKey) : (objectKey, schemaKey);
            // HashSet.Add returns false for a triple already recorded, so repeats never reach
            // _relations.
            if (_seenRelations.Add((from, to, relation)))
            {
                _relations.Add(new SwaggerOpenApiRelation { FromObjectKey = from, ToObjectKey = to, Name = relation });
            }
        }
    }

    /// <summary>
    /// Names of the schemas a schema points at through $ref. A component schema carries its own
    /// reference, so its walk starts at its children (<paramref name="walkRoot"/>).
    /// </summary>
    private static HashSet<string> References(OpenApiSchema schema, string objectKey, bool walkRoot)
    {
        // With ordinal comparison, ids that differ only in case stay separate here; they merge
        // only when lowercased into keys.
        var found = new HashSet<string>(StringComparer.Ordinal);
        // A schema that is itself a $ref adds only that id and is not walked, since its target is
        // walked as its own component.
        if (schema.Reference != null && !walkRoot)
        {
            found.Add(schema.Reference.Id);
            return found;
        }

        // The root is walked at depth 0 and its direct children at 1.
        Walk(schema, objectKey, 0, found);
        return found;
    }

    private static void Walk(OpenApiSchema schema, string objectKey, int depth, HashSet<string> found)
    {
        // With MaxSchemaDepth at 20, inline nesting may reach depth 20; a 21st level below the
        // root throws, carrying objectKey so the warning can name the skipped schema.
        if (depth > MaxSchemaDepth)
        {
            throw new OpenApiSchemaTooDeepException(objectKey);
        }

        // Children are the properties plus allOf, oneOf, anyOf, items, additionalProperties and
        // not; the single-valued ones may be null and are filtered out.
        var children = schema.Properties.Values
            .Concat(schema.AllOf).Concat(schema.OneOf).Concat(schema.AnyOf)
            .Append(schema.Items).Append(schema.AdditionalProperties).Append(schema.Not)
            .Where(c => c != null);
        foreach (var child in children)
        {
            // A reference ends the branch: the referenced schema is walked as its own component.
            if (child.Reference != null)
            {
                found.Add(child.Reference.Id);
                continue;
            }

            Walk(child, objectKey, depth + 1, found);
        }
    }

    /// <summary>
    /// The name of a referenced schema, or the JSON of an inline one.
    /// </summary>
    private static string? SchemaText(OpenApiSchema? schema) =>
        schema is null ? null : schema.Reference?.Id ?? Serialize(schema);

    private static string Serialize(OpenApiSchema schema)
    {
        using var text = new StringWriter();
        var writer = new OpenApiJsonWriter(text);
        // Writing without the reference emits the schema's own body rather than a $ref to itself,
        // so a component row holds its definition.
        schema.SerializeAsV3WithoutReference(writer);
        // Flush pushes the writer's buffered output into the StringWriter before its text is read.
        writer.Flush();
        return text.ToString();
    }

    private (string MessageType, string FilePath) SaveEntity(IEnumerable<object?[]> rows, OpenApiEntityKey entityKey)
    {
        // The file name is the entity key's name with a .json extension; File.CreateText
        // overwrites any existing file of that name.
        var fileName = Path.ChangeExtension(Path.Combine(outPath, entityKey.Name), "json");
        using var file = File.CreateText(fileName);
        using var writer = new JsonTextWriter(file) { Formatting = Formatting.Indented };
        // The rows are materialised and written as one indented JSON array of row arrays.
        new JsonSerializer().Serialize(writer, rows.ToList());

        // The returned message type is the same entity name that names the file.
        return (entityKey.Name, fileName);
    }
}
