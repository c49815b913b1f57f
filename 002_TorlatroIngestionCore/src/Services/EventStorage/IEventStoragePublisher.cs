namespace Torlatro.Ingestion.Core.Services.EventStorage;

/// <summary>
/// Appends the events the publisher had to store locally to their streams again.
/// </summary>
public interface IEventStoragePublisher
{
	/// <summary>
	/// Each stored batch is deleted once appended.
	/// </summary>
	Task Publish(CancellationToken cancellationToken);
}
