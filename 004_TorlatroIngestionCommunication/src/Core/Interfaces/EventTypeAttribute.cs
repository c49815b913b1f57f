/*
 * Repeatable attribute naming an event type; isPrimary defaults to true, so aliases must pass
 * false explicitly.
 */
namespace Torlatro.Ingestion.Communication.Core.Interfaces;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct, AllowMultiple = true)]
public sealed class EventTypeAttribute : Attribute
{
    public EventTypeAttribute(string type, bool isPrimary = true)
    {
        Type = type;
        IsPrimary = isPrimary;
    }

    public string Type { get; }

    public bool IsPrimary { get; }
}
