/*
 * Fluent helpers that add an API token header to an outgoing request and return the same request,
 * so the calls can be chained.
 */
using System.Diagnostics.CodeAnalysis;
using Torlatro.Ingestion.Core.Provider.Providers.Common;
using Microsoft.Extensions.Logging;

namespace Torlatro.Ingestion.Core.Provider.Providers.Keboola;

public static class HttpExtensions
{
    [SuppressMessage(
        "ReSharper", "IdentifierTypo")]
    public static HttpRequestMessage AddOrganizationHeaders(this HttpRequestMessage request, string token)
    {
        // Organization-level calls carry the management token header.
        request.Headers.Add("x-kbc-manageapitoken", token); // https://help.keboola.com/management/org-api/makeapicall/
        return request;
    }

    [SuppressMessage(
        "ReSharper", "IdentifierTypo")]
    public static HttpRequestMessage AddProjectHeaders(this HttpRequestMessage request, string token)
    {
        // Project-level calls use the storage token header instead.
        request.Headers.Add("x-storageapi-token", token);  // https://keboola.docs.apiary.io/#reference/authentication
        return request;
    }
}
