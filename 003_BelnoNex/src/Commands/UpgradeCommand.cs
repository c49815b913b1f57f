/*
 * Reads the data source configuration and stops with exit code 1 when it has no IngestionCloud
 * section. It then builds an UpgradeContext from the install folder, the temp path, a container
 * flag, the detected platform and the current build. Prepare builds a short-lived host that
 * registers HttpPackageSource with a proxy-aware handler and resilience settings, then runs
 * UpgradeWorkflow.PrepareAsync with it. When no build is staged, the command ends with the
 * workflow's exit code. Otherwise HandOver starts the elevated process for the staged build, warms
 * it up, flushes the log and releases it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using BelnoNex.Configuration;
using BelnoNex.Upgrade;
using Torlatro.Ingestion.Core.Provider.Common;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Torlatro.Ingestion.Shared;
using Torlatro.Ingestion.Shared.Query;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Extensions.Logging;

#pragma warning disable CA2007

namespace BelnoNex.Commands;

/// <summary>Runs a full package upgrade: stage the new build and hand over to the elevated phase.</summary>
internal static class UpgradeCommand
{
	/// <summary>Runs the command.</summary>
	/// <param name="options">The command options.</param>
	public static async Task Run(UpgradeOptions options)
	{
		ExternalLoadConfiguration configuration = ConfigurationReader.Read(options.DataSourceConfigurationPath);
		if (configuration.IngestionCloud == null)
		{
			Environment.ExitCode = 1;
			Log.Error("IngestionCloud configuration is required for upgrade");
			return;
		}

		string installFolder = Path.GetFullPath(AppContext.BaseDirectory);
		var context = new UpgradeContext(installFolder,
			Path.GetTempPath(),
			Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true",
			PlatformInfo.Detect(),
			UpgradeContext.DetectCurrentBuild());

		PrepareResult prepared = await Prepare(options, configuration, context);
		// A null Staged means the workflow finished without a build to hand over, so its Finished
		// exit code becomes the process exit code.
		if (prepared.Staged == null)
		{
			Environment.ExitCode = prepared.Finished.ExitCode;
			return;
		}

		// The request carries this process's id and the original logging and wait/force options
		// across to the elevated process.
		var request = new HandOverRequest(prepared.Staged,
			installFolder,
			context.CurrentBuild,
			Environment.ProcessId,
			options.Wait,
			options.Force,
			options.LogLevel,
			options.Verbose,
			options.LogFormat);
		HandOver(request, context.Platform);
	}

	private static async Task<PrepareResult> Prepare(UpgradeOptions options,
		ExternalLoadConfiguration configuration,
		UpgradeContext context)
	{
		using IHost host = Host.CreateDefaultBuilder()
			.ConfigureHostConfiguration(builder => builder.AddEnvironmentVariables())
			.ConfigureServices((hostContext, services) =>
			{
				services.AddSingleton(configuration);
				services.AddSingleton(new SensitiveLoggingOptions(hostContext.Configuration.GetValue<bool>("Development:SensitiveLogging")));
				ServiceConfiguration.AddServices(services, hostContext.Configuration);
				services.AddScoped<IPackageBaseUrlResolver, CloudPackageBaseUrlResolver>();
				RetryPolicy.AddDefaultHttpResilience(services.AddHttpClient<HttpPackageSource>(client =>
						{
							// Disables HttpClient's default per-request timeout, so that timeout
							// cannot cut off a long package download.
							client.Timeout = Timeout.InfiniteTimeSpan;
						})
						.ConfigurePrimaryHttpMessageHandler(CreateHandler),
					3,
					TimeSpan.FromMinutes(10));
			})
			.UseSerilog()
			.Build();
		using IServiceScope scope = host.Services.CreateScope();
		var workflow = new UpgradeWorkflow(context,
			scope.ServiceProvider.GetRequiredService<HttpPackageSource>(),
			Log.Logger);
		return await workflow.PrepareAsync(new UpgradeRequest(options.Wait, options.Force, options.Reinstall), CancellationToken.None);
	}

	private static void HandOver(HandOverRequest request, PlatformInfo platform)
	{
		Process? elevated;
		try
		{
			elevated = UpgradeHandOver.Start(UpgradeHandOver.CreateStartInfo(request, platform));
		}
		catch (Exception exception) when (exception is UpgradeException or Win32Exception)
		{
			Log.Error(exception, "The new build could not be started");
			// If the elevated process cannot be started, the staged temp folder is deleted and the
			// command fails with exit code 1.
			UpgradeHandOver.TryDelete(request.Staged.TempFolder);
			Environment.ExitCode = 1;
			return;
		}

		// WarmUp and Release report exit codes through this callback.
		Action<int> setExitCode = code => Environment.ExitCode = code;
		UpgradeHandOver.WarmUp(elevated, setExitCode);
		// The log is flushed after warm-up and before release.
		Log.CloseAndFlush();
		UpgradeHandOver.Release(elevated, request.Staged.TempFolder, setExitCode);
		// Tells Program that control has passed to the elevated process.
		Program.HandedOver = true;
	}

	private static HttpMessageHandler CreateHandler()
	{
		var handler = new SocketsHttpHandler
		{
			UseProxy = true,
			Proxy = HttpClient.DefaultProxy
		};
		// The current user's default credentials go to the proxy only when
		// ProxyHttpClientFactory.SendDefaultProxyCredentials is set.
		if (ProxyHttpClientFactory.SendDefaultProxyCredentials)
		{
			handler.DefaultProxyCredentials = CredentialCache.DefaultCredentials;
		}

		return handler;
	}
}
#pragma warning restore CA2007
