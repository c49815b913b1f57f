/*
 * Defines a fixed set of OpenAPI entity and relation keys, each with a prefixed full name, a short
 * name and a numeric id handed to the SmartEnum base.
 */
using Torlatro.Ingestion.Shared.Common;

namespace Torlatro.Ingestion.Core.Provider.Providers.OpenApi;

public class OpenApiEntityKey : SmartEnum<OpenApiEntityKey>
{
    private const string CoreName = "core_openapi_";
    public string ShortName { get; }
    /// <summary>
    /// Each construction takes the current counter value and advances it, so ids follow the
    /// declaration order of the static fields below.
    /// </summary>
    private OpenApiEntityKey(string name, string shortName) : base(name, _id++)
    {
        ShortName = shortName;
    }

    /// <summary>
    /// Must stay above the static instances, because static initializers run in textual order.
    /// Moved below them, the keys would get ids from 0 and the counter would be reset afterwards.
    /// Here Schema gets 1 and IsReferencing gets 12.
    /// </summary>
    static int _id = 1;

    public static readonly OpenApiEntityKey Schema = new($"{CoreName}schema", "s");
    public static readonly OpenApiEntityKey SecuritySchema = new($"{CoreName}security_schema", "sec");
    public static readonly OpenApiEntityKey Information = new($"{CoreName}information", "i");
    public static readonly OpenApiEntityKey Tag = new($"{CoreName}tag", "t");
    public static readonly OpenApiEntityKey Method = new($"{CoreName}method", "m");
    public static readonly OpenApiEntityKey RequestBody = new($"{CoreName}request_body", "req");
    public static readonly OpenApiEntityKey Parameter = new($"{CoreName}parameter", "p");
    public static readonly OpenApiEntityKey Response = new($"{CoreName}response", "r");
    public static readonly OpenApiEntityKey BodyContent = new($"{CoreName}body_content", "crb");
    public static readonly OpenApiEntityKey ResponseContent = new($"{CoreName}response_content", "cr");

    public static readonly OpenApiEntityKey UsedIn = new ($"{CoreName}used_in", "usedIn");
    public static readonly OpenApiEntityKey IsReferencing = new ($"{CoreName}is_referencing", "isReferencing");
}
