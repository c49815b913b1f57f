using System.Globalization;

namespace Torlatro.Ingestion.Core.Provider.Providers.Visehub;

/// <summary>
/// The parameter-free GET paths documented in PDF section 6, and the
/// parameterised ones with the one query name each takes. Any other request
/// is refused before it is made.
/// </summary>
internal static class VisehubScope
{
    /// <summary>
    /// Matching is ordinal and exact, so the trailing slash and the case must be exactly as listed.
    /// "reports/sites" without the slash is refused.
    /// </summary>
    public static readonly IReadOnlySet<string> Section6 = new HashSet<string>(StringComparer.Ordinal)
    {
        "reports/constants/",
        "reports/clients/",
        "reports/sites/",
        "reports/status/",
        "reports/action/",
        "reports/completeness/",
        "reports/progress/",
        "reports/scorecard/",
        "reports/tab_counts/",
        "reports/timeline/",
        "reports/validation_run/",
        "reports/validation_history_fields/",
        "reports/validation_history_tag_fields/",
        "reports/validation_history_program_fields/",
        "reports/validation_history_rule_fields/",
        "reports/consolidated_flag_report/",
        "reports/plan_on_page/",
        "reports/validation_rules/",
        "reports/validation_rules/catalog/",
        "reports/cleansing_progress/",
        "reports/object_list/custom_site/",
        "reports/object_list/sap_object/",
        "reports/object_list/versions/",
        "reports/object_list/report_fields/",
        "manager/constants/",
        "manager/sap_object_list/",
        "manager/sub_object/",
    };

    /// <summary>
    /// The parameterised section 6 paths, each with the one query name it
    /// takes.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Section6Params = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["reports/validation_run/summary/"] = "source",
        ["reports/cleansing_progress/overview-with-scope/"] = "program",
        ["reports/dashboard/summary-bar-chart/"] = "program",
        ["reports/dashboard/summary-line-chart/"] = "program",
    };

    /// <summary>The identity string for the token cache and any log line.</summary>
    public static string RequestId(string path, (string Name, long Value)? param) =>
        param is { } p ? $"{path}?{p.Name}={p.Value.ToString(CultureInfo.InvariantCulture)}" : path;

    /// <summary>
    /// A call without a parameter must be in Section6. A call with one must use a path listed in
    /// Section6Params and the exact query name for that path. For example,
    /// "reports/dashboard/summary-bar-chart/" is accepted only with "program".
    /// </summary>
    public static void Check(string path, (string Name, long Value)? param)
    {
        if (param is null)
        {
            if (Section6.Contains(path)) return;
            throw new VisehubScanException($"{path}: not a parameter-free PDF section 6 path; refusing to call it");
        }

        // Checked before the HTTP call, so a path or name not listed here is
        // never requested.
        if (!Section6Params.TryGetValue(path, out var expected) || expected != param.Value.Name)
            throw new VisehubScanException($"{RequestId(path, param)}: not an allowed PDF section 6 request; refusing to call it");
        // Zero passes this check and only negative ids are refused. The check runs only after the
        // path and name have matched, so the message names the expected parameter.
        if (param.Value.Value < 0) throw new VisehubScanException($"{path}: {expected} must be a non-negative integer id; refusing to call it");
    }
}
