using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Torlatro.Ingestion.Core.Provider.Providers.SapBw
{
    /// <summary>
    /// Ingestion provider for SAP BW (BW/4HANA and BW 7.x) exposing its
    /// semantic-layer metadata model — InfoAreas, InfoObjects, InfoProviders,
    /// Queries with their fields, filters and variables, dependencies and ETL
    /// objects — following the JsonLite protocol: the provider writes its
    /// tables into the working folder and the server ingests them.
    ///
    /// The repository tables are read either from a directory of JSON fixtures
    /// (<c>fixture</c> mode) or over an SAP NW RFC connection (<c>rfc</c> mode).
    /// </summary>
    public sealed class SapBwProvider : IJsonLiteProvider
    {
        /// <summary>Stable provider key and version.</summary>
        public const string Key = "core_sap_bw";
        /// <summary>
        /// Stable provider version string, paired with Key above.
        /// </summary>
        public const string Version = "1.0.0";

        /// <summary>
        /// Mode names compare case-insensitively, so "Fixture" and "RFC" are accepted as well.
        /// </summary>
        private const string FixtureMode = "fixture";
        private const string RfcMode = "rfc";

        private readonly ILoggerFactory _loggerFactory;
        private readonly SapBwConnectionOptions _connectionOptions;
        private readonly SapBwSettings _settings;

        /// <summary>
        /// Holds the open reader only for the length of one TestConnection or FetchDataFromApis
        /// call; both reset it to null in their finally blocks.
        /// </summary>
        private IRfcTableReader _reader;

        public SapBwProvider(ILoggerFactory loggerFactory, SapBwConnectionOptions connectionOptions, SapBwSettings settings)
        {
            _loggerFactory = loggerFactory;
            _connectionOptions = connectionOptions;
            _settings = settings;
        }

        public int BatchSize => _settings.BatchSize;

        /// <summary>
        /// Case-insensitive match; a null Mode is neither fixture nor rfc, so ValidateMode rejects
        /// it.
        /// </summary>
        private bool IsFixtureMode => string.Equals(_connectionOptions.Mode, FixtureMode, StringComparison.OrdinalIgnoreCase);

        private void ValidateMode()
        {
            // Any Mode other than the two names fails here, before a reader is built, so a typo
            // never falls through to rfc.
            if (!IsFixtureMode && !string.Equals(_connectionOptions.Mode, RfcMode, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException($"SAP BW: unknown Mode '{_connectionOptions.Mode}' — expected '{FixtureMode}' or '{RfcMode}'.");
            }
        }

        /// <summary>Opens the table reader for the configured mode: <c>fixture</c> opens
        /// the JSON fixture directory, <c>rfc</c> opens the NW RFC connection. The NW RFC
        /// types are only instantiated in rfc mode.</summary>
        private void SetConnection()
        {
            ValidateMode();

            if (IsFixtureMode)
            {
                // Only emptiness is checked here; whether the directory exists is left to the
                // fixture reader or to TestConnection.
                if (string.IsNullOrWhiteSpace(_connectionOptions.FixturePath))
                {
                    throw new ArgumentException($"SAP BW fixture mode: FixturePath is required (directory of <TABLE>.json fixtures).");
                }

                _reader = new JsonFixtureTableReader(_connectionOptions.FixturePath);
                return;
            }

            // In rfc mode the reader takes the whole options object; opening the session is left
            // to NwRfcTableReader.
            _reader = new NwRfcTableReader(_connectionOptions);
        }

        /// <summary>Connectivity test for the Configure-tab check: fixture mode
        /// verifies the fixture directory and an RSDAREA fixture; rfc mode
        /// opens the session, pings and reads ONE row of the RSDAREA reference
        /// table (metadata, no business data).</summary>
        public Task TestConnection(CancellationToken cancellationToken)
        {
            // Fixture mode only checks files on disk and never builds a reader, so nothing needs
            // disposing on this path.
            if (IsFixtureMode)
            {
                string path = _connectionOptions.FixturePath;

                if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
                {
                    throw new DirectoryNotFoundException($"SAP BW fixture mode: FixturePath directory not found at '{path}'. Point it at a directory of <TABLE>.json fixtures (see poc/fixtures/).");
                }

                // RSDAREA.json is the marker for a fixture directory, matching the table rfc mode
                // reads for its check.
                if (!File.Exists(Path.Combine(path, "RSDAREA.json")))
                {
                    throw new FileNotFoundException($"SAP BW fixture mode: no RSDAREA.json in '{path}' — not a valid fixture directory.");
                }

                return Task.CompletedTask;
            }

            SetConnection();
            try
            {
                // The cast holds because SetConnection in rfc mode always assigns an
                // NwRfcTableReader.
                var rfc = (NwRfcTableReader)_reader;
                rfc.Ping();
                // Asks for one row of one column, so the check reaches the table without
                // transferring its contents.
                rfc.ReadTable("RSDAREA", new[] { "INFOAREA" }, null, 1);

                return Task.CompletedTask;
            }
            finally
            {
                (_reader as IDisposable)?.Dispose();
                // Clearing the field keeps a later call from reusing a disposed reader.
                _reader = null;
            }
        }

        public Task<IReadOnlyCollection<(string MessageType, string FilePath)>> FetchDataFromApis(string workingFolder)
        {
            // Output always goes into an "out" subfolder; CreateDirectory does nothing if the
            // folder already exists.
            string outFolder = Path.Combine(workingFolder, "out");
            Directory.CreateDirectory(outFolder);

            SetConnection();
            try
            {
                var processor = new SapBwProcessor(
                    _loggerFactory.CreateLogger<SapBwProcessor>(),
                    _reader,
                    _connectionOptions,
                    _settings,
                    outFolder);

                // Process runs synchronously to the end before the finally disposes the reader, so
                // the processor must not hold the reader for later use.
                return Task.FromResult<IReadOnlyCollection<(string Name, string Path)>>(processor.Process());
            }
            finally
            {
                (_reader as IDisposable)?.Dispose();
                _reader = null;
            }
        }
    }
}
