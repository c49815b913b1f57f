using Newtonsoft.Json.Linq;
namespace Torlatro.Ingestion.Shared.Settings;
/// <summary>
/// Provides easy access to common settings properties
/// </summary>
public interface ISettingReader
{
    /// <summary>
    /// Returns raw value of the setting
    /// </summary>
    string Get(string key);

    /// <summary>
    /// Returns setting value as <see cref="JToken"/>, which is a source for many helper methods
    /// for extracting the json value as string, int etc..
    /// </summary>
    JToken GetToken(string path);
}
