/*
 * Loads the data source configuration file as UTF-8 text, parses it into a JSON tree and logs each
 * environment-variable substitution the substitutor reports. It then deserializes the tree into
 * ExternalLoadConfiguration and checks its data-annotation attributes. Any failure leaves as a
 * RuntimeConfigurationException carrying the path and a message from Describe.
 */
using System.ComponentModel.DataAnnotations;
using Torlatro.Ingestion.Shared.Query;
using BelnoNex.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

namespace BelnoNex.Commands;

internal static class ConfigurationReader
{
    public static ExternalLoadConfiguration Read(string dataSourceConfigurationPath)
    {
        try
        {
            var raw = File.ReadAllText(dataSourceConfigurationPath, System.Text.Encoding.UTF8);

            var json = JObject.Parse(raw);
            // Substitution runs on the parsed tree before ToObject, so typed properties see the
            // substituted values; a missing variable only warns, and the placeholder text goes on
            // to validation.
            foreach (var substitution in EnvPlaceholderSubstitutor.Substitute(json, Environment.GetEnvironmentVariable))
            {
                if (substitution.Found)
                    Log.Information("Substituted env var '{Variable}' in config at '{Path}'", substitution.Variable, substitution.Path);
                else
                    Log.Warning("Env var '{Variable}' referenced in config at '{Path}' not found, leaving placeholder as-is", substitution.Variable, substitution.Path);
            }

            var configuration = json.ToObject<ExternalLoadConfiguration>(JsonSerializer.CreateDefault());
            if (configuration is null)
                throw new InvalidOperationException("Configuration deserialization returned null.");

            // Throws ValidationException at the first failing attribute; validateAllProperties
            // checks every attribute, not only Required, on the top-level object.
            Validator.ValidateObject(configuration, new ValidationContext(configuration), validateAllProperties: true);
            return configuration;
        }
        catch (Exception ex)
        {
            // Every failure, including the null result above, is wrapped here with the path.
            throw new RuntimeConfigurationException(dataSourceConfigurationPath, Describe(ex), ex);
        }
    }

    // Name the failing members alongside the validation message.
    private static string Describe(Exception e) => e switch
    {
        ValidationException { ValidationResult: { MemberNames: var members } } ve when members.Any()
            => $"{string.Join(", ", members)} — {ve.Message}",
        // JsonReaderException carries line, position and path.
        JsonReaderException jre => $"line {jre.LineNumber}, position {jre.LinePosition} ({jre.Path}): {jre.Message}",
        _ => e.Message
    };
}
