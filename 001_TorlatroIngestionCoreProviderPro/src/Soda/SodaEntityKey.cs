using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.Soda
{
    /// <summary>
    /// Entity keys for the Soda Core provider. Mirrors the dbt provider's
    /// DbtEntityKey convention (core_{provider}_{type} + numeric suffix for
    /// legacy specification keys) without depending on it: this provider is
    /// self-contained.
    /// </summary>
    public sealed class SodaEntityKey : SmartEnum<SodaEntityKey>
    {
        /// <summary>
        /// Private constructor keeps the set of keys closed to the instances declared below.
        /// </summary>
        SodaEntityKey(string name, int order) : base(name, order) { }

        // Suffix ordering 1..6 preserves the Python enum values for legacy
        // specifications; relation gets the dbt-style late suffix.
        public static readonly SodaEntityKey Instance = new SodaEntityKey("core_soda_instance", 1);
        public static readonly SodaEntityKey Datasource = new SodaEntityKey("core_soda_datasource", 2);
        public static readonly SodaEntityKey Dataset = new SodaEntityKey("core_soda_dataset", 3);
        public static readonly SodaEntityKey Column = new SodaEntityKey("core_soda_column", 4);
        public static readonly SodaEntityKey Check = new SodaEntityKey("core_soda_check", 5);
        public static readonly SodaEntityKey CheckRun = new SodaEntityKey("core_soda_check_run", 6);

        /// <summary>
        /// Order 90 keeps relation apart from the numbered entity range.
        /// </summary>
        public static readonly SodaEntityKey Relation = new SodaEntityKey("core_soda_relation", 90);
    }
}
