using System;
using System.Collections.Generic;
using Microsoft.Extensions.Configuration;

namespace BelnoNex.Configuration;

// Turns LogFormatSetting into IConfiguration overrides on the host's own Serilog:WriteTo sections.
// Only Console and File entries are touched; any other configured sink is left as it is.
internal static class SerilogFormatOverrides
{
    // Serilog:WriteTo is the Serilog.Settings.Configuration sink array.
    private const string WriteToSection = "Serilog:WriteTo";

    // Text output templates for the Console and File sinks; both render the
    // IngestionCorrelationId property on every line.
    private const string ConsoleTextTemplate =
        "[{Timestamp:HH:mm:ss} {Level:u3}] {IngestionCorrelationId} {Message:lj}{NewLine}{Exception}";
    private const string FileTextTemplate =
        "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {IngestionCorrelationId} {Message:lj}{NewLine}{Exception}";

    // Assembly-qualified formatter type set as the sink's formatter argument for json output.
    private const string CompactJsonFormatter =
        "Serilog.Formatting.Compact.CompactJsonFormatter, Serilog.Formatting.Compact";

    public static Dictionary<string, string> For(LogFormatSetting setting, IConfiguration configuration)
    {
        var overrides = new Dictionary<string, string>();
        // Children are array indices such as Serilog:WriteTo:0, and child.Path keeps that index,
        // so each override lands on the same array element.
        foreach (var child in configuration.GetSection(WriteToSection).GetChildren())
        {
            var name = child["Name"];
            // Sink names match without regard to case, and an entry with no Name is skipped.
            if (name != null && TextTemplateBySinkName.TryGetValue(name, out var textTemplate))
            {
                // Json mode sets only the formatter and text mode only the outputTemplate, so
                // whatever value the other key already has in appsettings stays in place.
                if (setting.Format == LogFormatSetting.Json)
                {
                    overrides[child.Path + ":Args:formatter"] = CompactJsonFormatter;
                }
                else
                {
                    overrides[child.Path + ":Args:outputTemplate"] = textTemplate;
                }
            }
        }

        // Empty when no Console or File sink is configured, in which case the format setting has
        // no effect.
        return overrides;
    }

    private static readonly Dictionary<string, string> TextTemplateBySinkName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Console"] = ConsoleTextTemplate,
        ["File"] = FileTextTemplate,
    };
}
