/*
 * JsonReader helpers that skip comments and throw on an unexpected token or an early end of
 * stream; they drive the element-by-element array parsing.
 */
using Newtonsoft.Json;

namespace Torlatro.Ingestion.Core.Provider.Operation;

public static class JsonReaderExtension
{
    /// <summary>
    /// When the token matches, the reader is returned for chaining.
    /// </summary>
    public static JsonReader AssertTokenType(this JsonReader reader, JsonToken tokenType)
    {
        if (reader.TokenType != tokenType)
        {
            throw new JsonSerializationException($"Unexpected token {reader.TokenType}, expected {tokenType}");
        }
        return reader;
    }
    
    public static JsonReader ReadToContentAndAssert(this JsonReader reader) =>
        ReadAndAssert(reader).MoveToContentAndAssertAsync();
    
    public static JsonReader MoveToContentAndAssertAsync(this JsonReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof (reader));

        // A reader that has not read yet is advanced once to its first token.
        if (reader.TokenType == JsonToken.None)
        {
            ReadAndAssert(reader);
        }
        while (reader.TokenType == JsonToken.Comment)
          ReadAndAssert(reader);

        return reader;
    }

    private static JsonReader ReadAndAssert(this JsonReader reader)
    {
        if (reader == null)
            throw new ArgumentNullException(nameof (reader));
        // Read returning false means the stream ended, which these helpers treat as an error.
        if (!reader.Read())
            throw new JsonReaderException("Unexpected end of JSON stream.");
        
        return reader;
    }
}
