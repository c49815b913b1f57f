/*
 * Extension methods that set up Serilog. The full logger first reads the configuration and then,
 * unless Logging:IncludeHealthPollTrace is true, drops routine health-poll trace events. It then
 * adds the application enrichers. The bootstrap logger only adds the enrichers. The startup
 * messages take version and commit data from BuildInfo.
 */
using System.Runtime.CompilerServices;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Versioning;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Settings.Configuration;

namespace Torlatro.Ingestion.Shared;

public static class StartupConfiguration {
	// Off by default: routine health-poll trace lines are filtered out. See
	// Logging.HealthPollLogFilter.
	private const string IncludeHealthPollTraceKey = "Logging:IncludeHealthPollTrace";
	public static LoggerConfiguration ConfigureLogger(this LoggerConfiguration loggerConfig, IConfiguration configuration, LoggerAppProperties properties) {
		// The configuration is read first, so the filter and enrichers added after it apply on top
		// of whatever it sets up.
		loggerConfig.ReadFrom.Configuration(configuration);
		// A missing or unset key counts as false, so the filter is on unless the key is set to
		// true.
		if (!configuration.GetValue(IncludeHealthPollTraceKey, false)) {
			loggerConfig.Filter.ByExcluding(HealthPollLogFilter.IsRoutinePollTrace);
		}

		properties.Apply(loggerConfig);
		return loggerConfig;
	}

	public static LoggerConfiguration ConfigureBootstrapLogger(this LoggerConfiguration loggerConfig, LoggerAppProperties properties) {
		properties.Apply(loggerConfig);
		return loggerConfig;
	}

	public static void LogStartup(this Microsoft.Extensions.Logging.ILogger logger, string appName) {
		// Each BuildInfo.Current access reads the assembly attributes again.
		logger.LogInformation("{AppName} application has started: v{AssemblyFileVersion} - From: {GitCommitDate} - Commit: {GitCommitId}", appName, BuildInfo.Current.Version, BuildInfo.Current.CommitDate, BuildInfo.Current.CommitId);
	}

	// Called once at startup: logs an error when the process-wide regex match timeout
	// was not applied.
	public static void LogMissingMatchTimeout(bool matchTimeoutApplied) {
		if (matchTimeoutApplied) {
			return;
		}

		// Goes through the static Serilog Log.Logger, so it must be set before this call for the
		// message to appear.
		Log.Error("REGEX_DEFAULT_MATCH_TIMEOUT was not applied: a Regex was constructed before Main set it, so regexes outside TenantPattern run with no match timeout in this process");
	}

	public sealed record LoggerAppProperties {
		public LoggerAppProperties(string appName) {
			ApplicationName = appName;
		}

		public string ApplicationName { get; }

		public void Apply(LoggerConfiguration configuration) {
			configuration.Enrich.WithProperty("SourceApplication", ApplicationName);
			configuration.Enrich.WithProperty("SourceApplicationVersion", $"{BuildInfo.Current.Version} - {BuildInfo.Current.CommitId}");
			configuration.Enrich.FromLogContext();
			configuration.Enrich.With(new SecretMaskingEnricher());
		}
	}
}
