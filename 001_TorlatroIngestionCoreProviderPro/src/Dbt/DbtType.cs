/*
 * Defines type-name constants for dbt API projects, environments and jobs, plus a helper for
 * building parameter lists conditionally.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.Dbt
{
    static class DbtType
    {
        public const string Project = "core_dbt_api_projects";
        public const string Environment = "core_dbt_api_environments";
        public const string Job = "core_dbt_api_jobs";


        public static IEnumerable<(string, object)> AddOptional(this IEnumerable<(string, object)> parameters, bool predicate, Func<(string, object)> func)
        {
            // func is called only when predicate is true, so its tuple is never built otherwise.
            if (!predicate)
                return parameters;
            else
                return parameters.Append(func());
        }
    }
}
