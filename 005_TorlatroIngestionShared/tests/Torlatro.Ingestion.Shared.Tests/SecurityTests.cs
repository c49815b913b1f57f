using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Torlatro.Ingestion.Shared.Logging;
using Torlatro.Ingestion.Shared.Scheduling;
using Torlatro.Ingestion.Shared.Security;

namespace Torlatro.Ingestion.Shared.Tests;

public sealed class BoundedZipExtractorTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("shared-tests-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string Zip(params (string Name, byte[] Data)[] entries)
    {
        var path = Path.Combine(_dir, Guid.NewGuid() + ".zip");
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(data);
        }

        return path;
    }

    [Fact]
    public async Task Extracts_entries_and_counts_their_bytes()
    {
        var zip = Zip(("a.json", Encoding.UTF8.GetBytes("{}")), ("sub/b.txt", new byte[10]));
        var target = Path.Combine(_dir, "out");

        var summary = await BoundedZipExtractor.ExtractAsync(zip, target, DecompressionLimits.Default);

        Assert.Equal(new ExtractionSummary(2, 12), summary);
        Assert.Equal(10, new FileInfo(Path.Combine(target, "sub", "b.txt")).Length);
    }

    [Fact]
    public async Task Refuses_archives_past_the_entry_size_ratio_and_count_caps()
    {
        var target = Path.Combine(_dir, "out");
        var big = Zip(("big.bin", new byte[4096]));
        await Assert.ThrowsAsync<DecompressionLimitExceededException>(() =>
            BoundedZipExtractor.ExtractAsync(big, target, new DecompressionLimits { MaxEntryBytes = 1024 }));
        await Assert.ThrowsAsync<DecompressionLimitExceededException>(() =>
            BoundedZipExtractor.ExtractAsync(big, target, new DecompressionLimits { MaxCompressionRatio = 2, RatioCheckThresholdBytes = 1 }));
        var many = Zip(("1", [1]), ("2", [2]), ("3", [3]));
        await Assert.ThrowsAsync<DecompressionLimitExceededException>(() =>
            BoundedZipExtractor.ExtractAsync(many, target, new DecompressionLimits { MaxArchiveEntries = 2 }));
    }

    [Fact]
    public async Task Refuses_an_entry_that_escapes_the_destination()
    {
        var zip = Zip(("../evil.txt", [1]));

        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            BoundedZipExtractor.ExtractAsync(zip, Path.Combine(_dir, "out"), DecompressionLimits.Default));
        Assert.False(File.Exists(Path.Combine(_dir, "evil.txt")));
    }

    [Fact]
    public void Path_containment_refuses_parent_segments_rooted_paths_and_sibling_prefixes()
    {
        var root = Path.Combine(_dir, "stage");

        Assert.Equal(Path.Combine(root, "a", "b.txt"), PathContainment.Resolve(root, "a/b.txt"));
        Assert.Throws<UnauthorizedAccessException>(() => PathContainment.Resolve(root, @"a\..\..\x"));
        Assert.Throws<UnauthorizedAccessException>(() => PathContainment.Resolve(root, "/etc/passwd"));
        Assert.Throws<UnauthorizedAccessException>(() => PathContainment.ResolveFileName(root, "a/b"));
        Assert.Equal("a_b", PathContainment.SanitizeComponent("a/b"));
    }
}

public class SecretMaskingTests
{
    [Fact]
    public void Json_masker_replaces_nested_secret_values_and_hides_unparseable_text()
    {
        var masked = SecretJsonMasker.MaskSecrets("""{"host":"db","auth":{"dbPassword":"hunter2","refresh_token":{"x":1}}}""");

        Assert.DoesNotContain("hunter2", masked);
        Assert.Contains("\"host\": \"db\"", masked);
        Assert.Equal(2, Regex.Matches(masked, Regex.Escape(SecretNames.Mask)).Count);
        Assert.Equal("[unparseable JSON, 12 chars]", SecretJsonMasker.MaskSecrets("{\"pwd\":\"abc\""));
    }

    [Fact]
    public void Text_masker_hides_known_secrets_and_uri_scrub_hides_user_info()
    {
        Assert.DoesNotContain("S3cr3tValue", SecretTextMasker.Mask("login failed with S3cr3tValue", ["S3cr3tValue"]));
        Assert.DoesNotContain("hunter22", SecretTextMasker.Mask("cannot reach postgres://bob:hunter22@db/app",
            SecretTextMasker.SecretsIn("""{"connectionString": "postgres://bob:hunter22@db/app"}""")));
        Assert.Equal("see https://***@host/x", UriUserInfo.Scrub("see https://bob:pw@host/x"));
    }
}

public class TenantPatternTests
{
    [Fact]
    public void Each_kind_compiles_to_a_whole_name_match()
    {
        var like = TenantPattern.CompileSqlLike("sales_%");
        Assert.Matches(like, "SALES1 EU");
        Assert.DoesNotMatch(like, "presales1");

        var glob = TenantPattern.CompileGlob("fin*.v?");
        Assert.Matches(glob, "Finance.v2");
        Assert.DoesNotMatch(glob, "finance.v22");
    }

    [Fact]
    public void A_catastrophic_pattern_is_stopped_by_the_match_timeout()
    {
        var evil = TenantPattern.Compile("^(a+)+$");

        var e = Assert.Throws<RegexMatchTimeoutException>(() => evil.IsMatch(new string('a', 40) + "!"));
        Assert.Equal(TenantPattern.MatchTimeout, evil.MatchTimeout);
        Assert.Contains("^(a+)+$", TenantPattern.DescribeTimeout(e));
    }
}

public class SsrfInspectorTests
{
    [Theory]
    [InlineData("http://127.0.0.1:8080/")]
    [InlineData("http://169.254.169.254/latest/meta-data")]
    [InlineData("http://[fd00:ec2::254]/")]
    [InlineData("http://[::ffff:127.0.0.1]/")]
    [InlineData("http://metadata.google.internal/")]
    [InlineData("file:///etc/passwd")]
    public async Task Refuses_internal_and_unparseable_targets(string url)
    {
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            SsrfInspector.ValidateAsync(url, SsrfPolicy.LENIENT, SsrfAllowList.Empty));
    }

    [Fact]
    public async Task The_guarded_handler_refuses_to_connect_to_loopback()
    {
        using var client = new HttpClient(SsrfGuardedHttpHandler.CreateLenient());

        var e = await Assert.ThrowsAsync<HttpRequestException>(() => client.GetAsync("http://127.0.0.1:9/"));
        Assert.IsType<UnauthorizedAccessException>(e.InnerException);
    }
}

public class CronScheduleTests
{
    [Fact]
    public void Next_occurrence_follows_five_and_six_field_expressions()
    {
        var from = new DateTimeOffset(2026, 1, 1, 10, 7, 30, TimeSpan.Zero);

        Assert.Equal(from.Date.AddHours(10).AddMinutes(15), CronSchedule.Parse("*/15 * * * *").GetNextOccurrence(from)!.Value.UtcDateTime);
        Assert.Equal(from.AddSeconds(10), CronSchedule.Parse("*/20 * * * * *").GetNextOccurrence(from));
        Assert.ThrowsAny<FormatException>(() => CronSchedule.Parse("61 * * * *"));
    }
}
