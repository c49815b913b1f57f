/*
 * Exercises BelnoNex's upgrade path against copies of its own build output in temp folders. The
 * first test zips a copy into the class fixture's packages folder and runs `upgrade` from a second
 * copy with TMPDIR redirected. It checks that the staged copy is removed, that the
 * installed-package manifest records the zip's SHA-1 and file list, and that a repeat run reports
 * nothing to do. The second test starts the hand-over helper directly with a mismatched build id
 * and checks that the install is restored. The third checks that OldFileCleaner keeps aside files
 * while the upgrade marker exists and removes them once it is gone.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using BelnoNex.Upgrade;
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
        // Walks up from the test's bin folder to the first ancestor that holds 003_BelnoNex/src.
        // It then reuses the test bin's last two folder names, so .../bin/X/Y maps to
        // 003_BelnoNex/bin/X/Y under that ancestor.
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
            // Relative paths starting with "Logs" are skipped, so log output from earlier runs of
            // the build is not copied. File.Copy throws if a target file already exists, so the
            // target must start empty.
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
    public void UpgradeStagesHandsOverAppliesAndIsThenUpToDate()
    {
        var folder = Harness.NewFolder();
        var install = CopyOfBuild(Path.Combine(folder, "install"));
        var package = Path.Combine(Directory.CreateDirectory(Path.Combine(_cloud.DataFolder, "packages")).FullName, PlatformInfo.LinuxPackage);
        // ZipFile.CreateFromDirectory throws when the destination already exists, and the
        // fixture's data folder is shared by the class's tests, so any earlier package is deleted
        // first.
        File.Delete(package);
        ZipFile.CreateFromDirectory(install, package, CompressionLevel.Fastest, includeBaseDirectory: false);
        // The hash is lowercase hex, which is the form the manifest's Sha1 is compared against.
        var sha1 = Convert.ToHexStringLower(SHA1.HashData(File.ReadAllBytes(package)));

        // extractOnly is false and the IngestionCloud section points at the fixture's URL and
        // token. The data folder is simply the test folder.
        var config = Harness.CsvConfig(folder, Guid.NewGuid(), folder, extractOnly: false);
        config["IngestionCloud"] = JObject.FromObject(new { UrlAddress = _cloud.Url, ApiToken = CloudStandIn.ApiToken });
        string[] upgrade = ["upgrade", "-c", Harness.Write(folder, config), "--wait", "5"];
        // This folder is passed as TMPDIR, so the staged dir-upgrade-* copy lands where the test
        // can check that it was removed.
        var temp = Directory.CreateDirectory(Path.Combine(folder, "tmp")).FullName;

        var (exitCode, output) = Harness.RunFrom(install, upgrade, temp);

        Assert.True(exitCode == 0, output);
        // The staged copy is gone.
        Assert.Empty(Directory.GetFileSystemEntries(temp, "dir-upgrade-*"));
        // The logging callback passed to TryRead discards its messages.
        var manifest = InstalledPackage.TryRead(install, _ => { });
        Assert.NotNull(manifest);
        Assert.Equal(sha1, manifest.Sha1);
        Assert.Contains("BelnoNex.dll", manifest.Files);
        // A successful swap leaves no renamed-aside *.old* files in the install folder.
        Assert.Empty(Directory.GetFiles(install, "*.old*"));

        (exitCode, output) = Harness.RunFrom(install, upgrade, temp);

        // The second run uses the same package that is now installed, and must succeed with the
        // up-to-date message.
        Assert.True(exitCode == 0, output);
        Assert.Contains("Already up to date", output);
    }

    [Fact]
    public void UpgradeApplyRollsBackWhenTheSmokeTestFails()
    {
        var folder = Harness.NewFolder();
        var install = CopyOfBuild(Path.Combine(folder, "install"));
        var staging = CopyOfBuild(Path.Combine(folder, "staging"));
        // The staged build also has this file, with different content, so a restore of the install
        // is visible.
        File.WriteAllText(Path.Combine(install, "BelnoNex.pdb"), "previous build");

        // The staged build is started as upgrade does it; the build id it announces is not the one it reports.
        var start = UpgradeHandOver.CreateStartInfo(
            new HandOverRequest(new StagedUpgrade(folder, staging, PlatformInfo.LinuxPackage, new string('0', 40), "no-such-build"),
                install, "0.9", Environment.ProcessId, 5, false, null, false, null),
            PlatformInfo.Detect());
        start.RedirectStandardOutput = true;
        using var helper = UpgradeHandOver.Start(start);
        // Output is read asynchronously before WaitForExit, so the helper cannot stall on a full
        // stdout pipe.
        var output = helper.StandardOutput.ReadToEndAsync();
        helper.StandardInput.Close();
        helper.WaitForExit();

        // Exit code 1 and a rollback message naming the version given in the request, "0.9".
        Assert.Equal(1, helper.ExitCode);
        Assert.Contains("Rolled back to 0.9", output.Result);
        Assert.Equal("previous build", File.ReadAllText(Path.Combine(install, "BelnoNex.pdb")));
        Assert.Empty(Directory.GetFiles(install, "*.old*"));
        // After the rollback, the original file content is back, no aside files remain and no
        // manifest is left in the install.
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
        // While this marker file exists, the cleaner keeps every aside file.
        File.WriteAllText(UpgradeMarker.PathIn(folder), "{}");

        OldFileCleaner.Run(folder, Log.Logger);
        Assert.All(aside, name => Assert.True(File.Exists(Path.Combine(folder, name))));

        File.Delete(UpgradeMarker.PathIn(folder));
        OldFileCleaner.Run(folder, Log.Logger);
        // With the marker gone, all three aside names are deleted and only the current
        // BelnoNex.dll stays.
        Assert.Equal(["BelnoNex.dll"], Directory.GetFiles(folder).Select(Path.GetFileName));
    }
}
