using System.IO.Compression;
using System.Security.Cryptography;
using BelnoNex.Services;
using BelnoNex.Upgrade;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Serilog;

namespace BelnoNex.Tests;

[Collection("program")]
public sealed class UpgradeTests : IClassFixture<CloudStandIn>
{
    private readonly CloudStandIn _cloud;

    public UpgradeTests(CloudStandIn cloud)
    {
        _cloud = cloud;
    }

    /// <summary>The program's own build output (003's bin folder of this configuration).</summary>
    private static string BuildOutput()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory);
        var root = bin;
        while (!Directory.Exists(Path.Combine(root.FullName, "003_BelnoNex", "src")))
        {
            root = root.Parent!;
        }

        return Path.Combine(root.FullName, "003_BelnoNex", "bin", bin.Parent!.Name, bin.Name);
    }

    private static string CopyOfBuild(string target)
    {
        var source = BuildOutput();
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            if (relative.StartsWith("Logs"))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(target, relative))!);
            File.Copy(file, Path.Combine(target, relative));
        }

        return target;
    }

    [Fact]
    public async Task UpgradeStagesHandsOverAppliesAndIsThenUpToDate()
    {
        var folder = Harness.NewFolder();
        var install = CopyOfBuild(Path.Combine(folder, "install"));
        var package = Path.Combine(Directory.CreateDirectory(Path.Combine(_cloud.DataFolder, "packages")).FullName, PlatformInfo.LinuxPackage);
        File.Delete(package);
        ZipFile.CreateFromDirectory(install, package, CompressionLevel.Fastest, includeBaseDirectory: false);
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(package)));

        var config = Harness.CsvConfig(folder, Guid.NewGuid(), folder, extractOnly: false);
        config["IngestionCloud"] = JObject.FromObject(new { UrlAddress = _cloud.Url, ApiToken = CloudStandIn.ApiToken });
        using var host = Harness.Build(Harness.Write(folder, config), services: s =>
        {
            s.AddHttpClient<IIngestionCloudServiceClient, IngestionCloudServiceClient>().ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler());
            s.AddHttpClient<IAccessTokenProvider, AccessTokenProvider>().ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler());
        });
        using var scope = host.Services.CreateScope();
        var source = new HttpPackageSource(new HttpClient(), new CloudPackageBaseUrlResolver(scope.ServiceProvider.GetRequiredService<IIngestionCloudServiceClient>()));
        var context = new UpgradeContext(install, Directory.CreateDirectory(Path.Combine(folder, "tmp")).FullName, false, PlatformInfo.Detect(), "0.9");

        var prepared = await new UpgradeWorkflow(context, source, Log.Logger).PrepareAsync(new UpgradeRequest(5, false, false), CancellationToken.None);

        var staged = Assert.IsType<StagedUpgrade>(prepared.Staged);
        Assert.Equal(sha1, staged.Sha1);
        var helper = UpgradeHandOver.Start(UpgradeHandOver.CreateStartInfo(
            new HandOverRequest(staged, install, "0.9", Environment.ProcessId, 5, false, null, false, null), context.Platform));
        var exitCode = -1;
        UpgradeHandOver.Release(helper, staged.TempFolder, code => exitCode = code);

        Assert.Equal(0, exitCode);
        Assert.False(Directory.Exists(staged.TempFolder));
        var manifest = InstalledPackage.TryRead(install, _ => { });
        Assert.NotNull(manifest);
        Assert.Equal(sha1, manifest.Sha1);
        Assert.Equal(staged.NewBuild, manifest.Build);
        Assert.Contains("BelnoNex.dll", manifest.Files);
        Assert.Empty(Directory.GetFiles(install, "*.old*"));

        var again = await new UpgradeWorkflow(context, source, Log.Logger).PrepareAsync(new UpgradeRequest(5, false, false), CancellationToken.None);

        Assert.Null(again.Staged);
        Assert.Equal(0, again.Finished!.ExitCode);
        Assert.Contains(again.Finished.Messages, m => m.StartsWith("Already up to date"));
    }

    [Fact]
    public void UpgradeApplyRollsBackWhenTheSmokeTestFails()
    {
        var folder = Harness.NewFolder();
        var install = CopyOfBuild(Path.Combine(folder, "install"));
        var staging = CopyOfBuild(Path.Combine(folder, "staging"));
        File.WriteAllText(Path.Combine(install, "BelnoNex.pdb"), "previous build");

        // The staged build is started as upgrade does it; the build id it announces is not the one it reports.
        var start = UpgradeHandOver.CreateStartInfo(
            new HandOverRequest(new StagedUpgrade(folder, staging, PlatformInfo.LinuxPackage, new string('0', 40), "no-such-build"),
                install, "0.9", Environment.ProcessId, 5, false, null, false, null),
            PlatformInfo.Detect());
        start.RedirectStandardOutput = true;
        using var helper = UpgradeHandOver.Start(start);
        var output = helper.StandardOutput.ReadToEndAsync();
        helper.StandardInput.Close();
        helper.WaitForExit();

        Assert.Equal(1, helper.ExitCode);
        Assert.Contains("Rolled back to 0.9", output.Result);
        Assert.Equal("previous build", File.ReadAllText(Path.Combine(install, "BelnoNex.pdb")));
        Assert.Empty(Directory.GetFiles(install, "*.old*"));
        Assert.False(File.Exists(InstalledPackage.PathIn(install)));
    }

    [Fact]
    public void AsideFilesOfAnEarlierSwapStayWhileAnUpgradeIsInProgress()
    {
        var folder = Harness.NewFolder();
        string[] aside = ["BelnoNex.dll.old", "BelnoNex.dll.old-20260101000000", "appsettings.json.failed-20260101000000"];
        foreach (var name in aside)
        {
            File.WriteAllText(Path.Combine(folder, name), name);
        }

        File.WriteAllText(Path.Combine(folder, "BelnoNex.dll"), "current");
        File.WriteAllText(UpgradeMarker.PathIn(folder), "{}");

        OldFileCleaner.Run(folder, Log.Logger);
        Assert.All(aside, name => Assert.True(File.Exists(Path.Combine(folder, name))));

        File.Delete(UpgradeMarker.PathIn(folder));
        OldFileCleaner.Run(folder, Log.Logger);
        Assert.Equal(["BelnoNex.dll"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
