using System.Net;
using System.Text.RegularExpressions;
using Azure;
using Microsoft.Identity.Client;

namespace Torlatro.Ingestion.Core.Provider.Providers.MicrosoftFabric;

/// <summary>
/// Turns the failures a Fabric connection or clone can hit into a sentence the user can act on.
/// </summary>
internal static partial class MicrosoftFabricConnectionFailure
{
    /// <summary>
    /// This sentence is shared by the Power BI and Fabric 401/403 messages, so edits change both.
    /// </summary>
    private const string AdminApiTenantSetting =
        "In the Fabric admin portal, turn on 'Service principals can access read-only admin APIs' " +
        "for a security group that contains this app. The change can take up to 15 minutes to apply.";

    /// <summary>
    /// Used for 429 from both the Power BI SDK and plain HttpClient calls.
    /// </summary>
    private const string RateLimited =
        "Microsoft limits how often the admin APIs can be called per tenant. Wait a few minutes and test again.";

    /// <summary>
    /// Keys are the digits after "AADSTS", without the prefix, because the regex captures only the
    /// number.
    /// </summary>
    private static readonly Dictionary<string, string> TokenErrors = new()
    {
        ["7000215"] = "The client secret is not valid. Use the secret's Value from the app registration, not its Secret ID.",
        ["7000222"] = "The client secret has expired. Create a new secret in the app registration and update the connection.",
        ["700016"] = "No application with this client ID exists in the tenant. Check the client ID and the tenant ID.",
        ["90002"] = "The tenant was not found. Check the tenant ID.",
        ["900023"] = "The tenant ID is not valid. Use the directory (tenant) ID GUID or the tenant's domain.",
    };

    /// <summary>
    /// Runs the steps that talk to Fabric and translates a known failure into the message above.
    /// Anything that is not recognised is rethrown unchanged.
    /// </summary>
    public static async Task ExplainAsync(Func<Task> steps)
    {
        // Only failures raised while awaiting steps are translated; anything thrown after this
        // returns is left alone.
        try
        {
            await steps();
        }
        catch (Exception ex) when (Explain(ex) is { } explanation)
        {
            // The original exception stays attached as the inner exception.
            throw new InvalidOperationException(explanation, ex);
        }
    }

    /// <summary>
    /// Returns the sentence to show for <paramref name="exception"/>, or <c>null</c> when it is not
    /// one this runtime can explain.
    /// </summary>
    public static string? Explain(Exception exception) => exception switch
    {
        MsalServiceException token => ExplainToken(token),

        RequestFailedException { Status: 401 or 403 } =>
            "The service principal is not allowed to call the Power BI admin APIs. " + AdminApiTenantSetting +
            " Also remove any Power BI Service permissions that need admin consent from the app registration.",
        RequestFailedException { Status: 429 } => RateLimited,

        HttpRequestException { StatusCode: HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden } =>
            "The service principal is not allowed to call the Fabric admin APIs. " + AdminApiTenantSetting,
        HttpRequestException { StatusCode: HttpStatusCode.TooManyRequests } => RateLimited,

        _ => null,
    };

    private static string? ExplainToken(MsalServiceException exception)
    {
        // Only the first AADSTS code in the message is looked up, so a message naming several
        // codes is judged by its first.
        var match = AadstsCode().Match(exception.Message);

        // A code missing from TokenErrors or a message with no code yields null, so ExplainAsync
        // rethrows the MSAL exception unchanged.
        return match.Success && TokenErrors.TryGetValue(match.Groups[1].Value, out var message)
            ? message
            : null;
    }

    // The AADSTS code is read back out of the exception's message.
    [GeneratedRegex(@"\bAADSTS(\d+)\b")]
    private static partial Regex AadstsCode();
}
