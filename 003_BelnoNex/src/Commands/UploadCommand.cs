/*
 * Checks the configuration and the archive path, and uploads a local zip file for the configured
 * data source. Each failed check logs an error, sets exit code 1 and returns before any host is
 * built. The upload goes through IIngestionCloudServiceClient as application/zip.
 */
using BelnoNex.Configuration;
using BelnoNex.Services;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace BelnoNex.Commands;

internal static class UploadCommand
{
	public static async Task Run(UploadOptions options)
	{
		ExternalLoadConfiguration configuration = ConfigurationReader.Read(options.DataSourceConfigurationPath);

		if (configuration.IngestionCloud == null)
		{
			Environment.ExitCode = 1;
			Log.Error("IngestionCloud configuration is required for upload");
			return;
		}

		if (configuration.DataSource.Uuid == null)
		{
			Environment.ExitCode = 1;
			Log.Error("DataSource.Uuid is required for upload");
			return;
		}

		string zipPath = options.Path;
		// Existence is checked before the extension, so a missing file is reported as not found
		// even when its name lacks .zip.
		if (!File.Exists(zipPath))
		{
			Environment.ExitCode = 1;
			Log.Error("File not found: {Path}", zipPath);
			return;
		}

		// The comparison ignores case, so a name ending in .ZIP passes.
		if (!zipPath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
		{
			Environment.ExitCode = 1;
			Log.Error("File must be a .zip archive: {Path}", zipPath);
			return;
		}

		IHost host = Host.CreateDefaultBuilder()
			.ConfigureHostConfiguration(builder => builder.AddEnvironmentVariables())
			.ConfigureServices((context, services) =>
			{
				services.AddSingleton(configuration);
				services.AddSingleton(new SensitiveLoggingOptions(context.Configuration.GetValue<bool>("Development:SensitiveLogging")));
				ServiceConfiguration.AddServices(services, context.Configuration);
			})
			.UseSerilog()
			.Build();

		using IServiceScope scope = host.Services.CreateScope();
		IIngestionCloudServiceClient client = scope.ServiceProvider.GetRequiredService<IIngestionCloudServiceClient>();

		Log.Information("Uploading {Path} for data source {DataSourceUuid}", zipPath, configuration.DataSource.Uuid);
		// Uuid.Value cannot throw because a null Uuid returned earlier. The content is passed as a
		// factory, so each call opens a fresh read stream on the file.
		await client.UploadDataToIngestionCloud(configuration.DataSource.Uuid.Value, "application/zip", Path.GetFileName(zipPath), () => File.OpenRead(zipPath));
		Log.Information("Upload completed successfully");
	}
}
