using System;
using System.Collections.Generic;
using Grpc.Core;

namespace Torlatro.Ingestion.Core.Provider.Providers.Sql
{
	/// <summary>
	/// Outcome of one lineage sweep: the emitted link rows plus the accounting of what was asked,
	/// skipped or never reached.
	/// </summary>
	public sealed record GoogleBigQueryLineageResult(
		List<object?[]> Rows,
		int Entities,
		int SkippedEntities,
		int NotProbedEntities,
		IReadOnlyDictionary<StatusCode, int> SkipStatusCounts,
		StatusCode? GlobalBreakerStatus,
		IReadOnlyDictionary<string, StatusCode> ProjectBreakers,
		int ColumnPassFailures,
		StatusCode? ColumnPassLastStatus,
		TimeSpan Elapsed,
		int QuotaBackoffs = 0,
		string? SampleError = null,
		bool EndpointAnsweredBeforeTrip = false,
		GoogleBigQueryLineageScope? Unconfirmed = null)
	{
		/// <summary>
		/// True when anything was skipped, left unprobed, failed in the column pass, or a breaker tripped.
		/// </summary>
		public bool IsIncomplete =>
			SkippedEntities > 0
			|| NotProbedEntities > 0
			|| ColumnPassFailures > 0
			|| GlobalBreakerStatus.HasValue
			|| ProjectBreakers.Count > 0;

		/// <summary>
		/// Defaults to an empty list rather than null, so callers can enumerate it even when no
		/// summaries were set.
		/// </summary>
		public IReadOnlyList<GoogleBigQueryLineageProjectSummary> ProjectSummaries { get; init; } = Array.Empty<GoogleBigQueryLineageProjectSummary>();

		public IReadOnlyList<GoogleBigQueryLineageForeignProject> ForeignProjects { get; init; } = Array.Empty<GoogleBigQueryLineageForeignProject>();

		public int TableEdges { get; init; }

		public int TableLinks { get; init; }

		public int DroppedLinks { get; init; }

		/// <summary>
		/// This count and its status breakdown are not part of IsIncomplete, so transport failures
		/// alone leave the result reported as complete.
		/// </summary>
		public int TransportFailedEntities { get; init; }

		/// <summary>
		/// Mutable and shared by reference, so a copy made with "with" points at the same
		/// dictionary; counts added after copying show up in both records.
		/// </summary>
		public Dictionary<StatusCode, int> TransportFailedStatusCounts { get; init; } = new Dictionary<StatusCode, int>();

		/// <summary>
		/// Null when no route was set.
		/// </summary>
		public string? Route { get; init; }
	}

	/// <summary>
	/// Per-project breakdown of a lineage sweep.
	/// </summary>
	public sealed record GoogleBigQueryLineageProjectSummary(
		string Project,
		int Tables,
		int FailedTables,
		int Links,
		int EdgesKept,
		int OrphanLinks,
		IReadOnlyList<string> ForeignSamples);
}
