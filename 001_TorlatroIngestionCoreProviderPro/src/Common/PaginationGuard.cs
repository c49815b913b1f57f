namespace Torlatro.Ingestion.Core.Provider.Providers.Common;

/// <summary>
///     Decides whether a provider may fetch the next page from the key the server returned.
///     A server may answer a page request by pointing the next page at any address it likes -
///     a redirect, a pagination bug, a tampered response - including the address of a host
///     outside the configured tenant or the host the ingestion platform runs on. The provider's
///     service key is sent with every request, on purpose - that is how the tenant authenticates -
///     and the platform's address is set at deployment. A key the provider already fetched from
///     is the other way a listing goes wrong: the server answers with the same page again, which
///     would make a provider that trusts the key page until the process stops. The guard lets a
///     page request go ahead only towards an address that is not the same key as an earlier page.
///     The authority comparison is deliberately against an absolute allowed origin, never a
///     relative resolution, so a host-relative key cannot be waved through as local. Requests at
///     page zero, which carry no key at all, are never the ones guarded
/// </summary>
/// <remarks>
///     Constructed once per listing and consulted once per received page. Not thread-safe on
///     purpose: a listing is a sequential walk of one cursor, and two walks over the same
///     endpoint range each get a fresh guard
/// </remarks>
public sealed class PaginationGuard
{
    /// <summary>
    /// Null leaves the origin check off, so only repetition is judged; IsOtherOrigin relies on this
    /// field being non-null whenever it is called.
    /// </summary>
    private readonly Uri? _allowedOrigin;
    private readonly bool _emptyPageEnds;
    /// <summary>
    /// Ordinal, so keys differing only in case count as different pages and are both followed.
    /// </summary>
    private readonly HashSet<string> _seenKeys = new(StringComparer.Ordinal);

    /// <summary>
    ///     Starts the walk at the page that told the caller another one exists, so the first
    ///     tokenised request is compared against more than the opening page
    /// </summary>
    /// <param name="endpoint">Listing endpoint named in the error message; no secrets in it</param>
    /// <param name="firstPageKey">Key of the page whose reply carried the next-page pointer</param>
    /// <param name="allowedOrigin">
    ///     Absolute origin the next key may point at. Tokens are sent on every request, so an
    ///     origin not named here never receives one. Null means the next key is validated for
    ///     repetition only
    /// </param>
    /// <param name="emptyPageEnds">
    ///     Whether a page carrying no items ends the walk even when a key is given. True for
    ///     link and scroll walks, where the pointer is the contract. False for the one-call
    ///     status listing this guard was written for: there a cell may be empty, so an
    ///     empty-and-uncut page has to page on rather than end the listing
    /// </param>
    public PaginationGuard(string endpoint, string firstPageKey, Uri? allowedOrigin = null, bool emptyPageEnds = true)
    {
        Endpoint = endpoint;
        _allowedOrigin = allowedOrigin;
        _emptyPageEnds = emptyPageEnds;
        // Seeding the opening page's key means a server that answers with that same key again is
        // caught on the very first call to Next.
        _seenKeys.Add(firstPageKey);
        PageNumber = 1;
    }

    public string Endpoint { get; }

    /// <summary>
    ///     Number of the page whose reply the walk last consulted, from 1 for the opening
    ///     request. After a refused segment it names the page that carried the bad pointer
    /// </summary>
    public int PageNumber { get; private set; }

    /// <summary>
    ///     Classification of a received page and of the pointer its reply carried. Transport
    ///     failures stay with the caller, which owns its retry policy
    /// </summary>
    public PageVerdict Next(int itemsOnPage, string? nextPageKey)
    {
        // A null key always ends the walk. An empty page ends it when emptyPageEnds is set, or
        // when it also carries an empty key; with emptyPageEnds false, an empty page with a real
        // key pages on.
        if (nextPageKey == null || (itemsOnPage == 0 && (_emptyPageEnds || nextPageKey.Length == 0)))
        {
            return PageVerdict.Exhausted;
        }

        // Checked before the origin test, so a repeated key reports Repeated even if it also
        // points off-host.
        if (_seenKeys.Contains(nextPageKey))
        {
            return PageVerdict.Repeated;
        }

        // No key at all is a degenerate server, not a next page: a request keyed by the empty
        // string is just the first one again, and emptyPageEnds only settles it when that page
        // is empty. A walk is opened because a tokenised page existed - a reference point, a
        // scroll token - and an empty one says the server has none left to send
        if (nextPageKey.Length == 0)
        {
            return PageVerdict.Exhausted;
        }

        // Only absolute http or https keys can be refused here; anything else falls through to
        // Continue and is recorded as seen.
        if (_allowedOrigin != null && IsOtherOrigin(nextPageKey))
        {
            return PageVerdict.OffHost;
        }

        // The key is recorded and the page counted only on Continue, so after any refusal
        // PageNumber still names the page whose reply carried the bad pointer.
        _seenKeys.Add(nextPageKey);
        PageNumber++;
        return PageVerdict.Continue;
    }

    /// <summary>
    ///     Reason a walk stopped, for throwing or logging. Null for a page the guard does not
    ///     object to
    /// </summary>
    public string? StopMessage(PageVerdict verdict) =>
        verdict switch
        {
            PageVerdict.Repeated => Stopped("the server sent a page it had already sent."),
            PageVerdict.OffHost => Stopped(
                "the server pointed the next page to a different host, which was not followed."),
            _ => null
        };

    /// <summary>Message for a next-page link the provider could not parse as an address at all</summary>
    public string InvalidNextLinkMessage() =>
        Stopped("the server sent a next-page link that is not a valid address.");

    /// <summary>
    /// The message names the endpoint and the page reached, for example "Paging of 'x' stopped
    /// after page 3: ...".
    /// </summary>
    private string Stopped(string reason) =>
        $"Paging of '{Endpoint}' stopped after page {PageNumber}: {reason} " +
        "The run fails because an incomplete listing would remove the objects on the missing pages from the catalog.";

    /// <summary>
    ///     True for an absolute address this walk must not follow. A relative key names the
    ///     host the request carried, so it can only be answering with something already fetched
    /// </summary>
    private bool IsOtherOrigin(string nextPageKey)
    {
        // A key that does not parse as an absolute address, or that uses another scheme, is
        // treated as relative and is not judged by origin.
        if (!Uri.TryCreate(nextPageKey, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https"))
        {
            return false;
        }

        // The port comparison uses the effective port, so an address without a port and one with
        // ":443" over https count as the same origin.
        return !string.Equals(uri.Scheme, _allowedOrigin!.Scheme, StringComparison.OrdinalIgnoreCase) ||
               !string.Equals(uri.IdnHost, _allowedOrigin.IdnHost, StringComparison.OrdinalIgnoreCase) ||
               uri.Port != _allowedOrigin.Port;
    }
}
