/*
 * Builds the writers that put query results into files. Each file stream is layered as file,
 * CountOutput, optional gzip and then CountPayload, so the options' PayloadCounter sees both sides
 * of compression. Row writers get a mapper: SimpleValueMapper when SimpleMapping is set, otherwise
 * a DatabaseValueMapper whose per-type mapping may turn booleans into 1 or 0. JSON document
 * writers also record each opened path in the file info.
 */
using System.IO.Compression;
using System.Text;

using Newtonsoft.Json;

using Torlatro.Ingestion.Core.Provider.Interface;
using Torlatro.Ingestion.Core.Provider.Operation.FileManager;
using Torlatro.Ingestion.Shared.Enums;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Builds the output writers of the operations: files are gzip-compressed for CompressionType.Zip,
/// and every byte written is counted into the options' PayloadCounter.
/// </summary>
public static class OutputWriterFactory
{
    /// <summary>
    /// No byte-order mark, so every file starts directly with JSON.
    /// </summary>
    private static readonly Encoding Utf8 = new UTF8Encoding(false);

    private static readonly JsonSerializer ValueSerializer = JsonSerializer.CreateDefault();

    public static IRowOutputWriter CreateJsonLiteWriter(FullTypeFileManager.FileInfo info, OutputWriterOptions options) =>
        new JsonLiteRowOutputWriter(WriterFactory(options.CompressionType, options.PayloadCounter), CreateMapper(options), info, options.BatchSize);

    /// <summary>
    /// The hash file is compressed like the output but is not wrapped by the PayloadCounter, and
    /// FileMode.Create overwrites an existing hash file.
    /// </summary>
    public static IRowOutputWriter CreateJsonLiteDiffWriter(HashFileInfo info, OutputWriterOptions options) =>
        new JsonLiteDiffRowOutputWriter(
            WriterFactory(options.CompressionType, options.PayloadCounter),
            new StreamWriter(Compress(new FileStream(info.HashPath, FileMode.Create), options.CompressionType), Utf8),
            CreateMapper(options),
            info,
            options.BatchSize);

    public static JsonOutputWriter CreateJsonOutputWriter(FullTypeFileManager.FileInfo info, CompressionType compressionType, int index, PayloadCounter counter) =>
        CreateJsonOutputWriter(info, compressionType, false, index, counter);

    /// <summary>
    /// Opens the file of one JSON document at the index-th output path and records the path.
    /// </summary>
    public static JsonOutputWriter CreateJsonOutputWriter(FullTypeFileManager.FileInfo info, CompressionType compressionType, bool useSystemJson, int index, PayloadCounter counter)
    {
        var path = info.OutputPathCreator(index);
        // CountOutput wraps the file stream below compression and CountPayload wraps the
        // compressed stream, so one counter sits on each side of the gzip layer.
        var stream = counter.CountPayload(Compress(counter.CountOutput(new FileStream(path, FileMode.Create)), compressionType), true);
        // The path is recorded with its index only after its file has been opened.
        info.OutputPaths.Add((index, path));

        return new JsonOutputWriter(stream, useSystemJson);
    }

    private static Func<Stream, JsonTextWriter> WriterFactory(CompressionType compressionType, PayloadCounter counter) =>
        file => new JsonTextWriter(new StreamWriter(counter.CountPayload(Compress(counter.CountOutput(file), compressionType), false), Utf8));

    private static Stream Compress(Stream stream, CompressionType compressionType) =>
        compressionType == CompressionType.Zip ? new GZipStream(stream, CompressionLevel.Optimal) : stream;

    private static IValueMapper CreateMapper(OutputWriterOptions options) =>
        options.SimpleMapping
            ? new SimpleValueMapper()
            : new DatabaseValueMapper(type => Mapping(type, options.ConvertBooleanToNumeric));

    private static Action<JsonTextWriter, object?> Mapping(Type type, bool convertBooleanToNumeric)
    {
        if (type == typeof(bool) && convertBooleanToNumeric)
        {
            // Called only for non-null values, so the cast holds for a bool column; true is
            // written as 1 and false as 0.
            return (writer, value) => writer.WriteValue((bool)value! ? 1 : 0);
        }

        // The serializer also writes values JsonTextWriter.WriteValue refuses, such as arrays.
        return (writer, value) => ValueSerializer.Serialize(writer, value);
    }
}
