using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Providers.DatabricksOld;

/// <summary>
/// A <see cref="JRaw"/> backed by a JSON file on disk. Writing the token streams the file's
/// content to the writer instead of holding it in memory; <see cref="Dispose"/> deletes the file.
/// </summary>
internal sealed class JsonFileToken : JRaw, IDisposable
{
    private readonly string _filePath;

    /// <summary>
    /// The base JRaw holds an empty string; the real content is read from the file each time the
    /// token is written.
    /// </summary>
    public JsonFileToken(string filePath)
        : base(string.Empty)
    {
        _filePath = filePath;
    }

    public override void WriteTo(JsonWriter writer, params JsonConverter[] converters)
    {
        using JsonTextReader reader = OpenReader();
        writer.WriteToken(reader);
    }

    public override async Task WriteToAsync(JsonWriter writer, CancellationToken cancellationToken, params JsonConverter[] converters)
    {
        // The reader is disposed in finally so the file handle is released even when the write is
        // cancelled or fails.
        JsonTextReader reader = OpenReader();
        try
        {
            await writer.WriteTokenAsync(reader, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ((IDisposable)reader)?.Dispose();
        }
    }

    /// <summary>
    /// Deletes the backing file.
    /// </summary>
    public void Dispose()
    {
        try
        {
            File.Delete(_filePath);
        }
        catch
        {
            // Ignore cleanup failures (file may already be removed).
        }
    }

    private JsonTextReader OpenReader()
    {
        // Writing after Dispose has deleted the file fails here with the path in the exception.
        if (!File.Exists(_filePath))
        {
            throw new FileNotFoundException(
                "JsonFileToken backing file is missing; cannot stream result data_array.", _filePath);
        }

        return new JsonTextReader(new StreamReader(_filePath, Encoding.UTF8));
    }
}
