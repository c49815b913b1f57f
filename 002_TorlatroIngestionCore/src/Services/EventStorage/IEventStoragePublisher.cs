namespace Torlatro.Ingestion.Core.Services.EventStorage;

/// <summary>
/// Appends the events the publisher had to store locally to their streams again.
/// </summary>
public interface IEventStoragePublisher
{
	/// <summary>
	/// Returns the number of stored batches appended; each is deleted once appended.
	/// </summary>
	Task<int> Publish(CancellationToken cancellationToken);
}
