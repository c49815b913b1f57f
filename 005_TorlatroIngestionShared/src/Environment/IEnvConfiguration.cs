namespace Torlatro.Ingestion.Shared.Environment;

/// <summary>
/// Marks a settings class that the env configuration provider fills; instances are made by Activator.
/// </summary>
public interface IEnvConfiguration
{
}
