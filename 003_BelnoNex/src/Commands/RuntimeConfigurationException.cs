namespace BelnoNex.Commands;

/// <summary>
/// Failure to read, parse or validate the external load configuration (JSON syntax, missing or
/// invalid members).
/// </summary>
internal sealed class RuntimeConfigurationException : Exception
{
    /// <summary>
    /// The config path on its own, apart from the message that also includes it.
    /// </summary>
    public string ConfigPath { get; }

    public RuntimeConfigurationException(string configPath, string detail, Exception inner)
        : base($"{configPath}: {detail}", inner)
    {
        ConfigPath = configPath;
    }
}
