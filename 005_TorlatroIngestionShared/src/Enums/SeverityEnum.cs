/*
 * Severity levels information, warning and error take values 1 to 3, so the numeric value rises
 * with severity.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Shared.Enums;

/// <summary>
/// Severity of the issue.
/// </summary>
public sealed class SeverityEnum : SmartEnum<SeverityEnum>
{
    public static readonly SeverityEnum Information = new(1, "information");
    public static readonly SeverityEnum Warning = new(2, "warning");
    public static readonly SeverityEnum Error = new(3, "error");

    private SeverityEnum(int value, string name) : base(name, value)
    {
    }
}
