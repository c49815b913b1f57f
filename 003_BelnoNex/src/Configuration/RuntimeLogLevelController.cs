using System;
using Microsoft.Extensions.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace BelnoNex.Configuration;

// Central log-level switch for the runtime. Read Switch for the current level. The source starts
// at "default", may move to "appsettings" once configuration is applied, and is pinned to "cli"
// by ApplyCli for the rest of the process lifetime.
//
// Concurrency: Source and the CLI lock are not synchronized. The intended call order is
// construct, optional ApplyCli, then optional ApplyConfiguration.
internal sealed class RuntimeLogLevelController
{
    public LoggingLevelSwitch Switch { get; } = new(LogEventLevel.Information);

    public string Source { get; private set; } = "default";

    /// <summary>Pins the level to the command line. From this call on, ApplyConfiguration is a no-op.</summary>
    public void ApplyCli(LogEventLevel level)
    {
        // Pinning is unconditional: a later ApplyCli replaces the level again, but
        // ApplyConfiguration never will.
        Switch.MinimumLevel = level;
        Source = "cli";
        _lockedByCli = true;
    }

    /// <summary>Applies Serilog:MinimumLevel:Default from the host's effective IConfiguration.
    /// A missing or unparseable value keeps the current level.</summary>
    public void ApplyConfiguration(IConfiguration configuration)
    {
        if (_lockedByCli)
        {
            return;
        }

        // Example: "warning" parses to Warning. A numeric string such as "3" also parses, and so
        // does any integer outside the enum's range.
        var value = configuration["Serilog:MinimumLevel:Default"];
        if (Enum.TryParse(value, ignoreCase: true, out LogEventLevel level))
        {
            Switch.MinimumLevel = level;
            Source = "appsettings";
        }
    }

    private bool _lockedByCli;
}
