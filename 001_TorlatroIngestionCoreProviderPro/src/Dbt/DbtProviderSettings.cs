using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Core.Provider.Providers.Dbt;
    /// <param name="ProjectFilterRegexp">see Projects section in documentation</param>
    /// <param name="EnvironmentFilterRegexp">importer imports all `environments`, the filters is evaluated from its name</param>
    /// <param name="ScanOnlyProductionDeploymentType">in true importer imports only `production` environments</param>
    /// <param name="JobFilterRegexp"><see cref="params"/> property Job is evaluated as match from its names</param>
    /// <param name="Variables"><see cref="params"/> property specific on given Project Filter Regexp</param>
    public sealed record DbtProviderSettings : ISetting<DbtProviderSettings>
    {
        /// <summary>
        /// One shared empty read-only map, so settings without variables never hand out null and
        /// nobody can add entries to the default.
        /// </summary>
        private static readonly ReadOnlyDictionary<string, object> EmptyVariables = new(new Dictionary<string, object>());

        /// <summary>
        /// Marked as a regex pattern so the tenant layer can treat the value as an expression
        /// rather than literal text.
        /// </summary>
        [TenantPattern(TenantPatternKind.Regex)]
        public string ProjectFilterRegexp { get; init; }

        [TenantPattern(TenantPatternKind.Regex)]
        public string EnvironmentFilterRegexp { get; init; }

        /// <summary>
        /// When true, only environments of production deployment type are scanned.
        /// </summary>
        public bool ScanOnlyProductionDeploymentType { get; init; }

        [TenantPattern(TenantPatternKind.Regex)]
        public string JobFilterRegexp { get; init; }

        public string AccountId { get; init; }


        /// <summary>
        /// Defaults to the shared empty map; an init that sets null replaces it.
        /// </summary>
        public IReadOnlyDictionary<string, object> Variables { get; init; } = EmptyVariables;
        /// <summary>
        /// A single shared instance with every filter unset and no variables.
        /// </summary>
        public static DbtProviderSettings Default { get; } = new DbtProviderSettings();
    }
