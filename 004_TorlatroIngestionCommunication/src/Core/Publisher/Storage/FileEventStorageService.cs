using Torlatro.Ingestion.Shared.Services;
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Communication.Core.Publisher.Storage;

/// <summary>
/// Stores failed-publish events in a JSON file under <c>{workingFolder}/Events</c>. Kept in RAM, persisted on dispose and on each save or delete.
/// Access is serialized by a single gate.
/// </summary>
public sealed class FileEventStorageService : IEventStorageService, IAsyncDisposable
{
    /// <summary>
    /// Holds every queued event in memory keyed by id; the file is rewritten in full on each
    /// change.
    /// </summary>
    private readonly ITimeService _timeService;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SortedList<int, PersistedEvent> _events = new();
    private int _nextEventId = 1;

    public FileEventStorageService(ITimeService timeService, string workingFolder)
    {
        _timeService = timeService;
        // Example: a working folder of "/data" gives "/data/Events/events.json".
        _path = Path.Combine(workingFolder, "Events", "events.json");
        // Runs synchronously in the constructor, so a large file is read before the service is
        // usable.
        Initialize();
    }

    private void Initialize()
    {
        var directory = Path.GetDirectoryName(_path);
        Directory.CreateDirectory(directory);
        if (File.Exists(_path))
        {
            LoadFromStorage();
        }
    }

    public async Task<PersistedEvent> Save(string streamName, string eventType, string content)
    {
        await _gate.WaitAsync();
        try
        {
            var @event = new PersistedEvent
            {
                EventId = _nextEventId++,
                TimeStamp = _timeService.GetUtcNow(),
                StreamName = streamName,
                EventType = eventType,
                JsonData = content,
            };
            // Ids only grow while the process runs, so the sorted list keeps events oldest first
            // and Add does not meet a duplicate key.
            _events.Add(@event.EventId, @event);
            // The event stays in memory even if this write throws, and the next successful write
            // includes it.
            await SaveToStorage();
            return @event;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<IReadOnlyCollection<PersistedEvent>> Load(int take = 10)
    {
        await _gate.WaitAsync();
        try
        {
            // Returns the lowest ids first; a take of zero or less gives an empty list.
            return _events.Values.Take(take).ToList();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task Delete(PersistedEvent @event)
    {
        await _gate.WaitAsync();
        try
        {
            // Remove returns false when the id is already gone — that's a no-op, not an error.
            if (_events.Remove(@event.EventId))
            {
                await SaveToStorage();
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Persist one last time so events held in RAM survive a graceful shutdown without a following Save/Delete.
        await _gate.WaitAsync();
        try
        {
            await SaveToStorage();
        }
        finally
        {
            _gate.Release();
        }
        // The gate is disposed only after the final write, so a call still waiting on it would
        // fail.
        _gate.Dispose();
    }

    private async Task SaveToStorage()
    {
        // The JSON is an array in id order, which LoadFromStorage reads back as a list.
        var json = JsonConvert.SerializeObject(_events.Values);
        // Atomic write: temp file then rename, so a partial write can never leave the queue corrupted.
        var tempPath = _path + ".tmp";
        await File.WriteAllTextAsync(tempPath, json);
        File.Move(tempPath, _path, overwrite: true);
    }

    private void LoadFromStorage()
    {
        try
        {
            var json = File.ReadAllText(_path);
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            var stored = JsonConvert.DeserializeObject<List<PersistedEvent>>(json) ?? new List<PersistedEvent>();
            foreach (var @event in stored)
            {
                // The indexer rather than Add lets a repeated id in the file overwrite the earlier
                // entry instead of throwing.
                _events[@event.EventId] = @event;
            }
            // Example: stored ids 3, 7 and 9 give a next id of 10, so new saves never reuse a
            // loaded id.
            _nextEventId = _events.Count == 0 ? 1 : _events.Keys.Max() + 1;
        }
        catch (Exception)
        {
            // Corrupt/unreadable file: keep it aside under a unique name, then start empty rather
            // than refusing to run. A failed move does not stop the start either, so new events
            // are still accepted.
            try
            {
                File.Move(_path, _path + "." + Guid.NewGuid().ToString("N") + ".bad");
            }
            catch (Exception)
            {
            }
            _events.Clear();
            _nextEventId = 1;
        }
    }
}
