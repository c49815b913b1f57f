/*
 * Tests WebhookClient.Deliver against an HttpMessageHandler that records every request and answers
 * from a callback, so each test can inspect the body, Authorization and Cookie headers and choose
 * the status it gets back. Given the three-part Jwt, Deliver posts it as the bearer. Given
 * opaque-refresh, it first exchanges it at /api/auth/refresh-token for a jwt cookie. It reuses
 * that JWT across calls on the same client and exchanges again after a 401. Every outcome carries
 * a WebhookDeliveryKind and the reply status, which is null when no reply came.
 */
using System.Net;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Torlatro.Ingestion.Core.ExternalClient;

namespace Torlatro.Ingestion.Core.Tests;

public class WebhookClientTests
{
    // A documentation-range address answered by the in-process handler; nothing leaves the process.
    private const string WebhookUrl = "http://203.0.113.10/hooks/ingestion";
    private const string Jwt = "eyJhbGciOiJIUzI1NiJ9.eyJzdWIiOiJ0In0.c2ln";

    [Fact]
    public async Task Deliver_PostsTheContentWithTheBearerJwt()
    {
        var handler = new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK));

        // The anonymous object is posted as its JSON serialization, as the Body assertion shows.
        var outcome = await NewClient(handler).Deliver(new { runId = 42 }, WebhookUrl, Jwt);

        Assert.Equal(WebhookDeliveryKind.SUCCESS, outcome.Kind);
        var request = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal($"Bearer {Jwt}", request.Authorization);
        Assert.Equal("""{"runId":42}""", request.Body);
    }

    /// <summary>
    /// A 404 with a JSON error code counts as permanent, while a 404 with an empty body counts as
    /// the service being unavailable. Also: 403 is an auth rejection, 503 transient, and 400 with
    /// an unparseable body permanent.
    /// </summary>
    [Theory]
    [InlineData(404, """{"code":"DATA_SOURCE_NOT_FOUND"}""", WebhookDeliveryKind.PERMANENT_FAILURE)]
    [InlineData(404, "", WebhookDeliveryKind.SERVICE_UNAVAILABLE)]
    [InlineData(403, "", WebhookDeliveryKind.AUTH_REJECTION)]
    [InlineData(503, "", WebhookDeliveryKind.TRANSIENT_FAILURE)]
    [InlineData(400, "not json", WebhookDeliveryKind.PERMANENT_FAILURE)]
    public async Task Deliver_ClassifiesTheReply(int status, string body, WebhookDeliveryKind expected)
    {
        var handler = new Handler(_ => new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body) });

        var outcome = await NewClient(handler).Deliver(new { }, WebhookUrl, Jwt);

        Assert.Equal(expected, outcome.Kind);
        // The raw reply status is kept in every case, whatever kind it was classed as.
        Assert.Equal(status, outcome.StatusCode);
    }

    [Fact]
    public async Task Deliver_WithoutAResponse_IsTransient()
    {
        // The handler throws instead of answering, the way HttpClient fails when no connection can
        // be made.
        var handler = new Handler(_ => throw new HttpRequestException("connection refused"));

        var outcome = await NewClient(handler).Deliver(new { }, WebhookUrl, Jwt);

        Assert.Equal(WebhookDeliveryKind.TRANSIENT_FAILURE, outcome.Kind);
        Assert.Null(outcome.StatusCode);
    }

    [Fact]
    public async Task Deliver_WithARefreshToken_ExchangesItOnce_AndAgainAfterA401()
    {
        // Every exchange takes the next JWT from the queue, so the bearer values in the trace show
        // how many exchanges happened.
        var jwts = new Queue<string>(["a.b.first", "a.b.second"]);
        var webhookCalls = 0;
        var handler = new Handler(request =>
        {
            if (request.Uri.AbsolutePath == "/api/auth/refresh-token")
            {
                // The refresh token travels in a refresh_token cookie, and the new JWT comes back
                // in a Set-Cookie named jwt.
                Assert.Equal("refresh_token=opaque-refresh", request.Cookie);
                var reply = new HttpResponseMessage(HttpStatusCode.OK);
                reply.Headers.Add("Set-Cookie", $"jwt={jwts.Dequeue()}; Path=/; HttpOnly");
                return reply;
            }

            // The third webhook call is refused once, as a webhook does when its access token expired.
            return new HttpResponseMessage(++webhookCalls == 3 ? HttpStatusCode.Unauthorized : HttpStatusCode.OK);
        });
        var client = NewClient(handler);

        await client.Deliver(new { }, WebhookUrl, "opaque-refresh");
        await client.Deliver(new { }, WebhookUrl, "opaque-refresh");
        var outcome = await client.Deliver(new { }, WebhookUrl, "opaque-refresh");

        Assert.Equal(WebhookDeliveryKind.SUCCESS, outcome.Kind);
        // Expected trace: one exchange, then three deliveries with the first JWT (the third
        // refused with 401), a second exchange, and a resend with the second JWT, all within the
        // third Deliver. Refresh requests carry no Authorization, so their path stands in the
        // trace.
        Assert.Equal(
            ["/api/auth/refresh-token", "Bearer a.b.first", "Bearer a.b.first", "Bearer a.b.first", "/api/auth/refresh-token", "Bearer a.b.second"],
            handler.Requests.Select(x => x.Authorization ?? x.Uri.AbsolutePath));
    }

    /// <summary>
    /// A new MemoryCache per client keeps a cached JWT from carrying over between tests.
    /// </summary>
    private static WebhookClient NewClient(Handler handler) =>
        new(new HttpClient(handler), new MemoryCache(new MemoryCacheOptions()), NullLogger<WebhookClient>.Instance);

    private sealed record Seen(HttpMethod Method, Uri Uri, string? Authorization, string? Cookie, string? Body);

    private sealed class Handler(Func<Seen, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<Seen> Requests { get; } = [];

        /// <summary>
        /// Each request is recorded before the callback runs, so one whose reply throws is still
        /// listed. Several Cookie values are joined with "; ".
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var seen = new Seen(
                request.Method,
                request.RequestUri!,
                request.Headers.Authorization?.ToString(),
                request.Headers.TryGetValues("Cookie", out var cookies) ? string.Join("; ", cookies) : null,
                request.Content is null ? null : await request.Content.ReadAsStringAsync(cancellationToken));
            Requests.Add(seen);
            return reply(seen);
        }
    }
}
