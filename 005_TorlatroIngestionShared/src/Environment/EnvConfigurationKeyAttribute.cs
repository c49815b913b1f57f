/*
 * Tags a property with a configuration key and an optional namespace; Key stays settable, while
 * NameSpace is fixed at construction and may be null.
 */
namespace Torlatro.Ingestion.Shared.Environment;

[AttributeUsage(AttributeTargets.Property)]
public sealed class EnvConfigurationKeyAttribute : Attribute
{
    public EnvConfigurationKeyAttribute(string key, string? nameSpace = null)
    {
        Key = key;
        NameSpace = nameSpace;
    }

    public string Key { get; set; }

    public string? NameSpace { get; }
}
