using CommandLine;

namespace BelnoNex.Commands;

/// <summary>
/// Internal flags of the hidden verb, passed by the upgrade command.
/// </summary>
[Verb("upgrade-apply", isDefault: false, Hidden = true,
    HelpText = "Internal: applies a staged upgrade. Started by the upgrade command.")]
internal sealed class UpgradeApplyOptions
{
    /// <summary>The directory being upgraded.</summary>
    [Option("target", Required = true)]
    public required string Target { get; init; }

    /// <summary>Where the handoff put the package.</summary>
    [Option("staging", Required = true)]
    public required string Staging { get; init; }

    /// <summary>The package file name inside <see cref="Staging"/>.</summary>
    [Option("package", Required = true)]
    public required string Package { get; init; }

    /// <summary>Expected SHA1 of the package, or absent.</summary>
    [Option("sha1", Required = false)]
    public string? Sha1 { get; init; }

    /// <summary>Build of the new code.</summary>
    [Option("build", Required = false)]
    public string? Build { get; init; }

    /// <summary>Build being replaced.</summary>
    [Option("old-build", Required = false)]
    public string? OldBuild { get; init; }

    /// <summary>The process that started the apply.</summary>
    [Option("parent-pid", Required = false, Default = 0)]
    public int ParentPid { get; init; }

    /// <summary>Kill runtime processes still running after the wait.</summary>
    [Option("force", Required = false, Default = false)]
    public bool Force { get; init; }

    /// <summary>
    /// The initializer matches Default so the value is still 30 when the object is built without
    /// the parser.
    /// </summary>
    [Option("wait", Required = false, Default = 30)]
    public int Wait { get; init; } = 30;

    /// <summary>
    /// These three mirror the other verbs so logging can be set the same way during an apply.
    /// </summary>
    [Option("log-level", Required = false)]
    public string? LogLevel { get; init; }

    [Option("verbose", Required = false, Default = false)]
    public bool Verbose { get; init; }

    [Option("log-format", Required = false)]
    public string? LogFormat { get; init; }

}
