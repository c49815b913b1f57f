using System.Collections.Generic;
using Microsoft.Extensions.Options;

namespace Torlatro.Ingestion.Core.Model.Settings;

/// <summary>
/// Registered at startup so a missing <c>FileService</c> section fails the
/// host instead of surfacing on the first archive upload.
/// </summary>
public sealed class FileServiceSettingsValidator : IValidateOptions<FileServiceSettings>
{
    public ValidateOptionsResult Validate(string? name, FileServiceSettings options)
    {
        // The list is only allocated when a first error appears.
        List<string>? errors = null;

        // Whitespace-only values are rejected as well as null or empty.
        if (string.IsNullOrWhiteSpace(options.UrlAddress))
        {
            errors ??= [];
            errors.Add("Option 'FileService.UrlAddress' must not be null or empty.");
        }

        if (string.IsNullOrWhiteSpace(options.BearerToken))
        {
            errors ??= [];
            errors.Add("Option 'FileService.BearerToken' must not be null or empty.");
        }

        // A null list means no errors, so the null-conditional count falls through to Success.
        return errors?.Count > 0 ? ValidateOptionsResult.Fail(errors) : ValidateOptionsResult.Success;
    }
}
