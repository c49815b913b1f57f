namespace Torlatro.Ingestion.Core.Provider.Providers.QlikOnPrem.Entity;

/// <summary>Cell values shared by the row shapes.</summary>
public static class QlikRowValues
{
    /// <summary>A flag as "Yes" or "No"; an unknown flag stays null.</summary>
    public static string? YesNo(bool? value) => value switch
    {
        true => "Yes",
        false => "No",
        null => null
    };
}
