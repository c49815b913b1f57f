/*
 * Runs every registered IOnStartupInitialization when the host starts, one at a time in
 * registration order, inside a single service scope so initializers that depend on scoped services
 * can be resolved.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Torlatro.Ingestion.Core.Services.Hosted;

public sealed class InitializationHostedService :  IHostedService
{
	private readonly IServiceScopeFactory _serviceScopeFactory;
	
	public InitializationHostedService(
		IServiceScopeFactory serviceScopeFactory)
	{
		_serviceScopeFactory = serviceScopeFactory;
	}
	
	public async Task StartAsync(CancellationToken cancellationToken)
	{
		// The scope and the scoped services it created are disposed once all initializers finish.
		using var scope = _serviceScopeFactory.CreateScope();

		var initializations = scope.ServiceProvider.GetServices<IOnStartupInitialization>();

		foreach (var initialization in initializations)
		{
			await initialization.Initialize(cancellationToken);
		}
	}
	
	public Task StopAsync(CancellationToken cancellationToken)
	{
		return Task.CompletedTask;
	}
}
