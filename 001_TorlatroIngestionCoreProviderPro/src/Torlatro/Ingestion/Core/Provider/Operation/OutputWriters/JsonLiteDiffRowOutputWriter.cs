using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Diffing version of <see cref="JsonLiteRowOutputWriter" />.
///
/// <para>
/// Phase 1 streams the new extraction, hashes every row, and classifies it as
/// "matched" by removing its hash from a map loaded up front from the previous
/// hash file. The map therefore starts with the previous snapshot's rows and
/// shrinks as the new one is walked — only previous-only rows remain in it.
/// </para>
///
/// <para>
/// Phase 2 (<see cref="HandleDeleted" />) streams whatever is still left in that
/// map — necessarily the previous-only rows — and writes the deleted files.
/// </para>
///
/// <para>
/// The map maps each 256-bit row identity to the single <b>unconsumed</b>
/// previous line carrying it, not a reference count, so two identical rows
/// are still two rows to be matched and consumed one-for-one. When two entries
/// do share an identity the later one is parked in
/// <see cref="_lastHashOverflow" />, which is allocated lazily and keeps
/// the common path dictionary-only.
/// </para>
/// </summary>
public sealed class JsonLiteDiffRowOutputWriter : IRowOutputWriter
{
    /// <summary>Characters in a SHA-256 hex digest.</summary>
    private const int HashHexLength = 64;

    private readonly JsonTextWriter _writer;                 // all rows
    private JsonTextWriter? _addedWriter;                    // new rows
    private JsonTextWriter? _deleteWriter;                   // old rows
    private readonly StreamWriter _hashMapWriter;            // per-row hash sink

    private readonly Func<Stream, JsonTextWriter> _writerFactory;
    private readonly IValueMapper _mapper;

    /// <summary>
    /// The four words are the 32 SHA-256 bytes, so equality is a full 256-bit comparison rather
    /// than a truncated prefix.
    /// </summary>
    private readonly record struct RowHash(ulong A, ulong B, ulong C, ulong D);

    /// <summary>
    /// Maps each row identity to the previous line number of its first occurrence.
    /// </summary>
    private Dictionary<RowHash, int>? _lastHashMap;
    private Dictionary<RowHash, Queue<int>>? _lastHashOverflow;     // repeated identical rows, lazy

    /// <summary>
    /// Accumulated counters for the diff this writer produced, for telemetry.
    ///
    /// <list type="bullet">
    /// <item><c>HashEntriesLoaded</c> — entries read from the previous hash file, so
    ///       the map's up-front footprint is visible.</item>
    /// <item><c>HashEntriesPeak</c> — the high-water mark of that map. The map only
    ///       shrinks as the extraction streams, so it equals <c>HashEntriesLoaded</c>.</item>
    /// <item><c>MaxRowBytes</c> — longest single row's serialized text, in UTF-8 bytes.</item>
    /// </list>
    /// </summary>
    public DiffCounters Counters => new(
        _totalAdded, _totalDeleted, _hashEntriesLoaded, _hashEntriesLoaded, _maxRowBytes);

    /// <summary>Snapshot of the telemetry counters. <c>HashEntriesPeak</c> equals
    /// <c>HashEntriesLoaded</c> because the map only ever shrinks.</summary>
    public sealed record DiffCounters(
        int Added,
        int Deleted,
        int HashEntriesLoaded,
        int HashEntriesPeak,
        long MaxRowBytes);

    private int _hashEntriesLoaded;
    private long _maxRowBytes;
    private int _totalAdded;
    private int _totalDeleted;

    /// <summary>
    /// Supplies the current output path, the previous extraction and hash paths, and the
    /// added/deleted path creators and path lists.
    /// </summary>
    private readonly HashFileInfo _hashFileInfo;
    private readonly SHA256 _sha = SHA256.Create();
    private readonly int _batchSize;
    private int _batchNumber;
    private int _rowCounter;
    private int _countBatchAdded;
    private int _countBatchDeleted;

    public JsonLiteDiffRowOutputWriter(
        Func<Stream, JsonTextWriter> writerFactory,
        StreamWriter hashMapWriter,
        IValueMapper mapper,
        HashFileInfo hashFileInfo,
        int batchSize)
    {
        _writerFactory = writerFactory;
        _hashFileInfo = hashFileInfo;
        _batchSize = batchSize;

        // The full extraction is one file, not batched. Only the added and deleted outputs rotate.
        _writer = _writerFactory(new FileStream(_hashFileInfo.OutputPath, FileMode.Create));
        _hashMapWriter = hashMapWriter;
        _mapper = mapper;

        Start();
    }

    private void Start()
    {
        // The previous hash map must be loaded before any row is written, because Write consumes
        // matches from it immediately.
        _lastHashMap = LoadHashMap();
        WriteStart(_writer);
    }

    private static void WriteStart(JsonWriter writer)
    {
        writer.WriteStartArray();
        writer.WriteWhitespace("\n");
    }

    /// <summary>
    /// Closes the current batch file if any, opens the next one, and records (batchNumber, path) so
    /// callers can list every batch produced.
    /// </summary>
    private void EndWriterAndCreateNew(
        ref JsonTextWriter? writer, Func<int, string> pathCreator, ICollection<(int, string)> paths, int batchNumber)
    {
        writer?.Close();

        var columnFilepath = pathCreator(batchNumber);
        writer = _writerFactory(new FileStream(columnFilepath, FileMode.Create));
        paths.Add((batchNumber, columnFilepath));

        WriteStart(writer);
    }

    public async Task Write(object?[] row)
    {
        _rowCounter++;
        await _writer.WriteStartArrayAsync();

        // Each value's standalone JSON text, with DBNull kept as null. string.Join renders null as
        // empty, so a null column hashes as nothing between two commas.
        List<string?> data = [];

        for (var i = 0; i < row.Length; i++)
        {
            var value = row[i];
            if (Convert.IsDBNull(value))
            {
                await _writer.WriteNullAsync();
                data.Add(null);
            }
            else
            {
                _mapper.Write(_writer, value, i);
                data.Add(JsonConvert.SerializeObject(value));
            }
        }

        await _writer.WriteEndArrayAsync();
        await _writer.WriteWhitespaceAsync("\n");

        // For example, the row [1, "a", DBNull] gives the text 1,"a", with a trailing empty field.
        string text = string.Join(",", data);

        // Second tuple component is the hex string written to the hash file
        (RowHash key, string hash) = HashRow(text);

        // A matched row is consumed from the previous map; an unmatched row is written to the added files.
        await _hashMapWriter.WriteLineAsync($"{_rowCounter}\t{hash}");

        if (!TakeMatch(key))
        {
            _totalAdded++;

            // The added file is opened lazily, so a run with no new rows creates no added files.
            CheckWriterLimit(
                ref _addedWriter, ref _countBatchAdded, _hashFileInfo.DiffAddedPathCreator, _hashFileInfo.DiffAddedPaths);

            await _addedWriter!.WriteStartArrayAsync();

            // The added row is written again through the same per-column mapper, so its values
            // match the main file.
            for (var i = 0; i < row.Length; i++)
            {
                var value = row[i];
                if (Convert.IsDBNull(value))
                {
                    await _addedWriter.WriteNullAsync();
                }
                else
                {
                    _mapper.Write(_addedWriter, value, i);
                }
            }

            _countBatchAdded++;

            await _addedWriter!.WriteEndArrayAsync();
            await _addedWriter!.WriteWhitespaceAsync("\n");
        }
    }

    public async Task Close()
    {
        // Phase 2: matched rows were removed from the map while streaming, so what
        // remains is exactly the previous-only rows. Then close all three writers.
        await HandleDeleted();

        // HandleDeleted must run first because it writes into _deleteWriter, and closing it
        // earlier would leave the deleted files incomplete.
        await Task.WhenAll(
            _writer.CloseAsync(),
            _addedWriter?.CloseAsync() ?? Task.CompletedTask,
            _deleteWriter?.CloseAsync() ?? Task.CompletedTask);

        _hashMapWriter.Close();

        // The SHA-256 instance is disposed here, so Write must not be called after Close.
        _sha.Dispose();
    }

    private void CheckWriterLimit(
        ref JsonTextWriter? writer, ref int counter,
        Func<int, string> pathCreator, ICollection<(int, string)> paths)
    {
        // The first call, when _batchNumber is 0, opens batch 1. After that a new file starts once
        // counter reaches _batchSize, so each file holds exactly _batchSize rows, with the last
        // holding the remainder.
        if (counter == _batchSize || _batchNumber == 0)
        {
            _batchNumber++;
            counter = 0;
            EndWriterAndCreateNew(ref writer, pathCreator, paths, _batchNumber);
        }
    }

    /// <summary>
    /// Writes the deleted set: exactly what is still in
    /// <see cref="_lastHashMap" /> and <see cref="_lastHashOverflow" />, i.e. the previous-only rows.
    ///
    /// Matched rows were removed as they were classified during streaming, so the
    /// previous extraction is read once and its remaining lines are copied as they are.
    /// </summary>
    private async Task HandleDeleted()
    {
        // With no previous extraction there is nothing to report as deleted, and no deleted files
        // are created.
        if (!File.Exists(_hashFileInfo.LastOutputPath))
        {
            return;
        }

        using var previousRows = OpenStreamReader(_hashFileInfo.LastOutputPath);

        // JSON preamble line of the previous extraction; no row content.
        await previousRows.ReadLineAsync();

        // Flattens the remaining line numbers from both the dictionary and the overflow queues
        // into one lookup set.
        var deletedHashes = _lastHashMap!.Values.ToHashSet();
        if (_lastHashOverflow is not null)
        {
            foreach (var queue in _lastHashOverflow.Values)
            {
                foreach (var line in queue)
                {
                    deletedHashes.Add(line);
                }
            }
        }

        // Batch numbering restarts, so deleted files are numbered from 1 independently of the
        // added files.
        _batchNumber = 0;
        // Line numbers start at 1 after the preamble, in the same space as the previous run's row
        // counters.
        var lineCounter = 1;

        string? row;
        while ((row = await previousRows.ReadLineAsync()) is not null)
        {
            // Blank lines do not advance lineCounter.
            if (string.IsNullOrEmpty(row))
            {
                continue;
            }

            if (deletedHashes.Contains(lineCounter))
            {
                CheckWriterLimit(ref _deleteWriter, ref _countBatchDeleted, _hashFileInfo.DiffDeletedPathCreator, _hashFileInfo.DiffDeletedPaths);

                // A previous row line may begin with a JSON separator comma. The comma is dropped
                // only for the first row of a batch, so every new file starts with a bare element
                // after its opening bracket.
                if (_countBatchDeleted == 0 && row[0] == ',')
                {
                    row = row[1..];
                }

                // The line is copied raw, without re-serializing, so deleted rows keep exactly the
                // text of the previous extraction.
                await _deleteWriter!.WriteRawAsync(row);
                await _deleteWriter!.WriteWhitespaceAsync("\n");

                _countBatchDeleted++;
                _totalDeleted++;
            }

            lineCounter++;
        }
    }

    /// <summary>
    /// Loads the whole previous hash file into memory. The first line carrying a
    /// hash owns the dictionary slot; later lines with the same hash are queued in
    /// <see cref="_lastHashOverflow" />.
    /// </summary>
    private Dictionary<RowHash, int> LoadHashMap()
    {
        var hashMap = new Dictionary<RowHash, int>();

        if (!File.Exists(_hashFileInfo.LastHashPath))
        {
            return hashMap;
        }

        // The reader decompresses according to the file extension, so a compressed previous hash
        // file reads the same way.
        using var reader = OpenStreamReader(_hashFileInfo.LastHashPath);

        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            if (string.IsNullOrWhiteSpace(line)) continue;

            // Each line is "rowCounter<TAB>hex". A line without a tab or with a non-numeric
            // counter throws here and aborts the load.
            var tabPosition = line.Split("\t");
            var rowCounter = int.Parse(tabPosition[0]);
            var values = ParseKey(tabPosition[1]);

            // Counts every parsed line, duplicates included, so it can exceed hashMap.Count.
            _hashEntriesLoaded++;

            // First occurrence owns the dictionary slot; later duplicates queue up.
            if (!hashMap.TryAdd(values, rowCounter))
            {
                _lastHashOverflow ??= [];

                if (!_lastHashOverflow.TryGetValue(values, out var queue))
                {
                    queue = [];
                    _lastHashOverflow[values] = queue;
                }

                queue.Enqueue(rowCounter);
            }
        }

        return hashMap;
    }

    /// <summary>Hashes the row's serialized text with SHA-256 and tracks the longest row seen.</summary>
    private (RowHash Hash, string Text) HashRow(string text)
    {
        // An empty row, such as a zero-column array, gets the default key and an empty hex string.
        // ParseKey maps an empty field back to the same default key, so empty rows still match
        // across runs.
        if (string.IsNullOrEmpty(text))
        {
            return (default, string.Empty);
        }

        var bytes = Encoding.UTF8.GetBytes(text);
        if (bytes.Length > _maxRowBytes)
        {
            _maxRowBytes = bytes.Length;
        }

        // The 32-byte digest becomes both the in-memory key and a 64-character uppercase hex
        // string for the hash file.
        var tab = _sha.ComputeHash(bytes);
        return (ToRowHash(tab), Convert.ToHexString(tab));
    }

    /// <summary>
    /// 256 bits of identity, taken as four big-endian ulong words straight off the
    /// digest, <c>A</c> being the first 8 bytes.
    /// </summary>
    private static RowHash ToRowHash(ReadOnlySpan<byte> digest) =>
        new(
            BinaryPrimitives.ReadUInt64BigEndian(digest[..8]),
            BinaryPrimitives.ReadUInt64BigEndian(digest[8..16]),
            BinaryPrimitives.ReadUInt64BigEndian(digest[16..24]),
            BinaryPrimitives.ReadUInt64BigEndian(digest[24..]));

    /// <summary>
    /// Classifies the current row, consuming the previous line it matched. Returns
    /// false when the row is new. Every old-only row therefore stays in the map to
    /// be reported deleted. <see cref="_lastHashOverflow" /> holds the line numbers
    /// of repeated rows and is consumed first.
    /// </summary>
    private bool TakeMatch(RowHash key)
    {
        // Duplicates are taken from the overflow first. Once a queue is empty, the dictionary
        // entry is the last remaining copy.
        if (_lastHashOverflow is not null
            && _lastHashOverflow.TryGetValue(key, out var queue)
            && queue.Count > 0)
        {
            queue.Dequeue();
            return true;
        }

        // Remove returns false for an unseen or already-consumed identity, which classifies the
        // row as added.
        return _lastHashMap!.Remove(key);
    }

    /// <summary>
    /// Turns a 64-character hex digest field of a previous hash file into the map key.
    /// Any other field is keyed by <see cref="FallbackKey" />.
    /// </summary>
    private static RowHash ParseKey(string hex)
    {
        if (hex.Length == 0)
        {
            return default;
        }

        // Each 16-hex-character word parses into one ulong in the same big-endian order as
        // ToRowHash, so a stored digest round-trips to an identical key.
        if (hex.Length == HashHexLength
            && TryParseWord(hex, 0, out var a)
            && TryParseWord(hex, 16, out var b)
            && TryParseWord(hex, 32, out var c)
            && TryParseWord(hex, 48, out var d))
        {
            return new RowHash(a, b, c, d);
        }

        return FallbackKey(hex);
    }

    private static bool TryParseWord(string hex, int offset, out ulong word) => ulong.TryParse(
        hex.AsSpan(offset, 16), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out word);

    /// <summary>
    /// 64-bit FNV-1a, for the fallback only. It keys the rows of a
    /// <i>previous</i> hash file that use another length or non-hex characters, so it need not
    /// agree with SHA-256: a mismatch costs those rows their Added/Deleted
    /// classification and nothing else, and every file this writer can produce
    /// is taken by the parse above.
    /// </summary>
    private static RowHash FallbackKey(string value)
    {
        // These are the standard 64-bit FNV offset basis and prime. Only the last word is filled,
        // so fallback keys do not coincide with a real digest unless its first 192 bits are zero.
        const ulong basis = 14695981039346656037ul;
        const ulong prime = 1099511628211ul;

        var hash = basis;
        foreach (var ch in value)
        {
            hash ^= ch;
            hash *= prime;
        }

        return new RowHash(default, default, default, hash);
    }

    private static StreamReader OpenStreamReader(string filepath)
    {
        var compression = CompressionType.FromExtension(Path.GetExtension(filepath));
        try
        {
            var fileStream = new FileStream(filepath, FileMode.Open);

            // Any file whose extension maps to CompressionType.Zip is read as a GZip stream.
            if (compression == CompressionType.Zip)
            {
                return new StreamReader(new GZipStream(fileStream, CompressionMode.Decompress), Encoding.UTF8);
            }

            return new StreamReader(fileStream, Encoding.UTF8);
        }
        catch (Exception exception)
        {
            // The original exception is not attached. Only its message is kept, together with the
            // path.
            throw new Exception($"Cannot read file [{filepath}]: {exception.Message}");
        }
    }
}
