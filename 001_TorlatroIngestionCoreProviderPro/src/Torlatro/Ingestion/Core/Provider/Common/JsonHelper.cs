using Newtonsoft.Json.Linq;
namespace Torlatro.Ingestion.Core.Provider.Common;

public static class JsonHelper
{
    public static JObject MergeJObjects(IReadOnlyCollection<JObject> objectsToMerge)
    {
        if (!objectsToMerge.Any())
        {
            return new JObject();
        }

        // The first object is modified in place and returned, so the caller's first input also
        // holds the merged result.
        return objectsToMerge.Aggregate((f, s) =>
                                        {
                                            // Union appends array items from later objects only
                                            // when no equal item is already present.
                                            f.Merge(s, new JsonMergeSettings
                                            {
                                                MergeArrayHandling = MergeArrayHandling.Union
                                            });

                                            return f;
                                        });
    }

    public static string ToIndentedJsonString(JToken jToken)
    {
        var json = jToken.ToString(Newtonsoft.Json.Formatting.Indented);

        return json;
    }

    /// <summary>
    ///     Removes all null children (property values and array items) from a <see cref="JToken" />.
    /// </summary>
    /// <param name="token">The JSON token to remove the children from.</param>
    /// <returns>The JSON token without any nested null children.</returns>
    /// <remarks>
    ///     This method recursively walks nested objects and arrays of the <see cref="JToken" />.
    /// </remarks>
    public static JToken RemoveEmptyChildren(JToken token)
    {
        // Check if the token is of type JTokenType.Object
        if (token.Type == JTokenType.Object)
        {
            var childProperties = new JObject();
            foreach (var property in token.Children<JProperty>())
            {
                var child = property.Value;

                // Only tokens with children are walked; leaf values are kept as they are,
                // including empty strings.
                if (child.HasValues)
                {
                    child = RemoveEmptyChildren(child);
                }

                // Only JSON null is removed; an object or array that becomes empty after cleanup
                // is kept as an empty container.
                if (!IsEmpty(child))
                {
                    childProperties.Add(property.Name, child);
                }
            }

            // A new container is returned; the input token is left unchanged.
            return childProperties;
        }

        // Check if the token is of type JTokenType.Array
        if (token.Type == JTokenType.Array)
        {
            var childProperties = new JArray();

            foreach (var child in token.Children())
            {
                var childToken = child;
                if (childToken.HasValues)
                {
                    childToken = RemoveEmptyChildren(childToken);
                }

                if (!IsEmpty(childToken))
                {
                    childProperties.Add(childToken);
                }
            }

            return childProperties;
        }

        return token;
    }

    public static bool IsEmpty(JToken token) => token.Type == JTokenType.Null;
}
