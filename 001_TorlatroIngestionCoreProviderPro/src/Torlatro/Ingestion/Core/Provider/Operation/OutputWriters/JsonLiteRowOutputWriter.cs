/*
 * Streams rows as JSON arrays, one per line, into a series of batch files, each opened with an
 * array bracket and newline. Write bumps a shared counter that CheckWriterLimit compares with the
 * batch size to roll over to a new file named by the path creator, and each batch number is
 * recorded with its path. Earlier files are closed on rollover; Close handles only the last one.
 */
using System.IO;

using Newtonsoft.Json;

using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

public sealed class JsonLiteRowOutputWriter : IRowOutputWriter
{
    private readonly Func<Stream, JsonTextWriter> _writerFactory;
    private readonly IValueMapper _mapper;
    private JsonTextWriter? _writer;

    private readonly FullTypeFileManager.FileInfo _outputFileInfo;
    private readonly int _batchSize;
    private int _batchNumber;
    private int _count;

    public JsonLiteRowOutputWriter(
        Func<Stream, JsonTextWriter> writerFactory,
        IValueMapper mapper,
        FullTypeFileManager.FileInfo outputFileInfo,
        int batchSize)
    {
        _writerFactory = writerFactory;
        _outputFileInfo = outputFileInfo;
        _batchSize = batchSize;

        _mapper = mapper;
    }

    private static void WriteStart(JsonWriter writer)
    {
        writer.WriteStartArray();
        writer.WriteWhitespace("\n");
    }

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
        _count++;
        // The first call always opens batch 1 and resets the counter. With a batch size of 3, rows
        // 1 to 3 go to file 1 and row 4 opens file 2. A batch size of zero or below never rolls
        // over.
        CheckWriterLimit(ref _writer, ref _count, _outputFileInfo.OutputPathCreator, _outputFileInfo.OutputPaths);
        await _writer!.WriteStartArrayAsync();

        for (var i = 0; i < row.Length; i++)
        {
            var value = row[i];
            // DBNull skips the mapper and becomes a JSON null, and the index lets the mapper keep
            // per-column state.
            if (Convert.IsDBNull(value))
            {
                await _writer!.WriteNullAsync();
            }
            else
            {
                _mapper.Write(_writer, value, i);
            }
        }

        await _writer!.WriteEndArrayAsync();
        await _writer!.WriteWhitespaceAsync("\n");
    }

    public async Task Close()
    {
        // With no rows written no file was ever opened, so there is nothing to close.
        await (_writer?.CloseAsync() ?? Task.CompletedTask);
    }

    private void CheckWriterLimit(
        ref JsonTextWriter? writer, ref int counter,
        Func<int, string> pathCreator, ICollection<(int, string)> paths)
    {
        if (counter == _batchSize || _batchNumber == 0)
        {
            _batchNumber++;
            counter = 0;
            EndWriterAndCreateNew(ref writer, pathCreator, paths, _batchNumber);
        }
    }
}
