/*
 * Writes one JToken as a single JSON value into a stream, either compact through System.Text.Json
 * or through a Newtonsoft JsonTextWriter. Close disposes the stream, which ends the file.
 */
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Torlatro.Ingestion.Core.Provider.Operation.OutputWriters;

/// <summary>
/// Writes one JSON document into one file.
/// </summary>
public sealed class JsonOutputWriter(Stream stream, bool useSystemJson)
{
    public async Task Write(JToken token)
    {
        if (useSystemJson)
        {
            // Utf8JsonWriter does not own the stream, so disposing it leaves the stream open for
            // Close.
            await using var writer = new System.Text.Json.Utf8JsonWriter(stream);
            writer.WriteRawValue(token.ToString(Formatting.None));
            await writer.FlushAsync();
            return;
        }

        // leaveOpen together with CloseOutput = false keeps the stream open after the writers are
        // disposed; the text is UTF-8 without a byte-order mark.
        await using var textWriter = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
        using var jsonWriter = new JsonTextWriter(textWriter) { CloseOutput = false };
        await token.WriteToAsync(jsonWriter);
        await jsonWriter.FlushAsync();
    }

    public async Task Close() => await stream.DisposeAsync();
}
