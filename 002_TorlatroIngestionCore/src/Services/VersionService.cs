/*
 * Creates and saves a new MetaVersion row stamped with the current UTC time from ITimeService,
 * returning the saved entity or just its VersionId.
 */
using Torlatro.Ingestion.Core.Model.Meta;
using Torlatro.Ingestion.Shared.Services;
using Microsoft.EntityFrameworkCore;

namespace Torlatro.Ingestion.Core.Services;

public sealed class VersionService<TContext> : IVersionService
	where TContext : DbContext
{
	private readonly TContext _db;
	private readonly ITimeService _timeService;

	public VersionService(TContext db, ITimeService timeService)
	{
		_db = db;
		_timeService = timeService;
	}

	public async Task<int> GetNewVersionId() => (await GetNewVersion()).VersionId;

	public async Task<MetaVersion> GetNewVersion()
	{
		var newVersion = new MetaVersion
		{
			Created = _timeService.GetUtcNow()
		};

		DbSet.Add(newVersion);

		await _db.SaveChangesAsync();

		// Detaching stops the context tracking the returned entity, so later edits to it are not
		// written by subsequent SaveChanges calls on this context.
		_db.Entry(newVersion).State = EntityState.Detached;

		return newVersion;
	}

	private DbSet<MetaVersion> DbSet => _db.Set<MetaVersion>();

	private IQueryable<MetaVersion> Query(bool asNoTracking = true)
		=> asNoTracking ? DbSet.AsNoTracking() : DbSet;
}
