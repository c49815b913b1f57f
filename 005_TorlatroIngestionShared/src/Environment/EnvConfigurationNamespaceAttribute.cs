/*
 * Tags a class with a configuration namespace name that stays settable after construction.
 */
namespace Torlatro.Ingestion.Shared.Environment;

[AttributeUsage(AttributeTargets.Class)]
public sealed class EnvConfigurationNamespaceAttribute : Attribute
{
    public EnvConfigurationNamespaceAttribute(string name) => Name = name;

    public string Name { get; set; }
}
