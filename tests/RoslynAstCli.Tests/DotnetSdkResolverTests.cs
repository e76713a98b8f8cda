/*
 * Tests how the SDK is chosen for a project: by a global.json pin with a roll-forward policy, by
 * an explicit version, or through a given dotnet path. It also tests the parsing of `dotnet
 * --list-sdks` output and of global.json, and the version matching that the choice rests on. The
 * first test runs against the machine's real dotnet and its installed SDKs. The other tests feed
 * synthetic text or SDK lists to the parsing and matching helpers.
 */
using RoslynAstCli.Analysis;
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Job 2: the SDK choice, and the parsing and matching rules it rests on.</summary>
public class DotnetSdkResolverTests
{
    /// <summary>
    /// Discovered once per class from the real environment; the null-forgiving operator means these
    /// tests assume dotnet can be found.
    /// </summary>
    private static readonly string Dotnet = DotnetSdkResolver.FindDotnetExecutable()!;
    private static readonly List<InstalledSdk> Installed = DotnetSdkResolver.ListInstalledSdks(Dotnet);

    /// <summary>
    /// Creates a fresh temporary directory, optionally holding a global.json, and returns the path
    /// of a project file there. The project file itself is never created; only its directory
    /// matters for finding global.json.
    /// </summary>
    private static string ProjectBeside(string? globalJson)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        if (globalJson is not null) File.WriteAllText(Path.Combine(dir, "global.json"), globalJson);
        return Path.Combine(dir, "App.csproj");
    }

    /// <summary>
    /// Builds an InstalledSdk by parsing a one-line fake list-sdks output. Single fails if the
    /// version text doesn't yield exactly one entry.
    /// </summary>
    private static InstalledSdk Sdk(string version) =>
        DotnetSdkResolver.ParseListSdksOutput($"{version} [/sdk]").Single();

    /// <summary>
    /// Splits the version into numbers for the requirement record. The last out value is discarded,
    /// and "global.json" stands as the requirement's source path.
    /// </summary>
    private static GlobalJsonSdkRequirement Pin(string version, RollForwardPolicy policy)
    {
        DotnetSdkResolver.TryParseSdkVersion(version, out var major, out var minor, out var patch, out _);
        return new GlobalJsonSdkRequirement(version, major, minor, patch, policy, "global.json");
    }

    [Fact]
    public void PinOverrideAndDotnetPathChooseTheSdk()
    {
        // Needs at least one 10.0 SDK installed. The expected answer is the 10.0 SDK with the
        // highest Patch.
        var newest = Installed.Where(s => s.Major == 10 && s.Minor == 0).MaxBy(s => s.Patch)!;

        // A 10.0.100 pin with latestFeature rolls forward to that newest 10.0 SDK.
        var pinned = DotnetSdkResolver.ResolveForProject(ProjectBeside("""{"sdk":{"version":"10.0.100","rollForward":"latestFeature"}}"""), Dotnet);
        Assert.Equal(newest.RawVersion, pinned!.SdkVersion);
        Assert.Equal(newest.Path, pinned.SdkPath);

        // An explicit version is honoured with no global.json present, so no global.json path is
        // reported.
        var exact = DotnetSdkResolver.ResolveForProject(ProjectBeside(null), Dotnet, newest.RawVersion);
        Assert.Equal(newest.RawVersion, exact!.SdkVersion);
        Assert.Null(exact.GlobalJsonPath);

        var bogusDotnet = Path.Combine(Path.GetTempPath(), "no-such-dotnet");
        // A dotnet path that doesn't exist raises a resolution error naming that path.
        var error = Assert.Throws<DotnetSdkResolutionException>(() => DotnetSdkResolver.ResolveForProject(ProjectBeside(null), bogusDotnet, newest.RawVersion));
        Assert.Contains(bogusDotnet, error.Message);

        // An impossible pin with rollForward disabled throws. The message names both the requested
        // version and the installed versions.
        var unsatisfiable = Assert.Throws<DotnetSdkResolutionException>(() =>
            DotnetSdkResolver.ResolveForProject(ProjectBeside("""{"sdk":{"version":"99.0.100","rollForward":"disable"}}"""), Dotnet));
        Assert.Contains("99.0.100", unsatisfiable.Message);
        Assert.Contains(newest.RawVersion, unsatisfiable.Message);
        // With neither a pin nor an explicit version, no choice is made and the result is null.
        Assert.Null(DotnetSdkResolver.ResolveForProject(ProjectBeside(null), Dotnet));
    }

    [Fact]
    public void ListSdksOutputAcceptsCrlfAndPrereleaseAndSkipsMalformedLines()
    {
        var sdks = DotnetSdkResolver.ParseListSdksOutput(
            "8.0.100 [/usr/share/dotnet/sdk]\r\nnot a version [/x]\r\n9.0.100-preview.2 [/opt/sdk]\r\n9.0.101 no brackets\r\n] 9.0.102 [\n");

        Assert.Equal(["8.0.100", "9.0.100-preview.2"], sdks.Select(s => s.RawVersion));
        // The SDK's path is the bracketed directory joined with the version.
        Assert.Equal(Path.Combine("/usr/share/dotnet/sdk", "8.0.100"), sdks[0].Path);
        Assert.False(sdks[0].IsPreRelease);
        Assert.Equal("preview.2", sdks[1].PreRelease);
        // The prerelease suffix doesn't stop feature-band parsing: 9.0.100-preview.2 is in band
        // 100.
        Assert.Equal(100, sdks[1].FeatureBand);
    }

    /// <summary>
    /// A missing or unrecognised rollForward, such as "sideways", falls back to LatestPatch.
    /// </summary>
    [Theory]
    [InlineData("""{"sdk":{"version":"10.0.105","rollForward":"latestMinor"}}""", RollForwardPolicy.LatestMinor)]
    [InlineData("""{"sdk":{"version":"10.0.105"}}""", RollForwardPolicy.LatestPatch)]
    [InlineData("""{"sdk":{"version":"10.0.105","rollForward":"sideways"}}""", RollForwardPolicy.LatestPatch)]
    public void GlobalJsonReadsVersionAndRollForward(string json, RollForwardPolicy expected)
    {
        var path = Path.Combine(Path.GetDirectoryName(ProjectBeside(json))!, "global.json");

        var requirement = DotnetSdkResolver.ParseGlobalJson(path)!;

        Assert.Equal((10, 0, 105), (requirement.Major, requirement.Minor, requirement.Patch));
        Assert.Equal(expected, requirement.RollForward);
    }

    /// <summary>
    /// Three ways to lack a usable pin: no sdk section, truncated JSON, and a non-numeric version.
    /// Each yields null rather than an exception.
    /// </summary>
    [Theory]
    [InlineData("""{"msbuild-sdks":{}}""")]
    [InlineData("""{"sdk": """)]
    [InlineData("""{"sdk":{"version":"ten"}}""")]
    public void GlobalJsonWithoutAUsablePinGivesNoRequirement(string json)
    {
        var path = Path.Combine(Path.GetDirectoryName(ProjectBeside(json))!, "global.json");

        Assert.Null(DotnetSdkResolver.ParseGlobalJson(path));
    }

    /// <summary>
    /// Traced against the installed list: with Disable, only an exact install matches. LatestPatch
    /// stays in the same feature band, so 101 goes to 108 and 109 finds nothing. LatestFeature
    /// takes the highest band in 10.0, so 100 goes to 401 and 405 finds nothing. LatestMinor
    /// reaches 10.1.100, and LatestMajor reaches 11.0.100 from 9, but nothing from 12.
    /// </summary>
    [Theory]
    [InlineData("10.0.105", RollForwardPolicy.Disable, null)]
    [InlineData("10.0.101", RollForwardPolicy.Disable, "10.0.101")]
    [InlineData("10.0.101", RollForwardPolicy.LatestPatch, "10.0.108")]
    [InlineData("10.0.109", RollForwardPolicy.LatestPatch, null)]
    [InlineData("10.0.100", RollForwardPolicy.LatestFeature, "10.0.401")]
    [InlineData("10.0.401", RollForwardPolicy.LatestFeature, "10.0.401")]
    [InlineData("10.0.405", RollForwardPolicy.LatestFeature, null)]
    [InlineData("10.0.100", RollForwardPolicy.LatestMinor, "10.1.100")]
    [InlineData("9.0.100", RollForwardPolicy.LatestMajor, "11.0.100")]
    [InlineData("12.0.100", RollForwardPolicy.LatestMajor, null)]
    public void BestMatchFollowsTheRollForwardPolicy(string requested, RollForwardPolicy policy, string? expected)
    {
        var installed = new[] { "10.0.101", "10.0.108", "10.0.401", "10.1.100", "11.0.100" }.Select(Sdk).ToList();

        Assert.Equal(expected, DotnetSdkResolver.PickBestMatch(Pin(requested, policy), installed)?.RawVersion);
    }

    [Fact]
    public void BestMatchPrefersAStableSdkOverAPrereleaseWithTheSameNumbers()
    {
        // The stable SDK wins even though the prerelease is listed first.
        var installed = new[] { "10.0.100-rc.1", "10.0.100" }.Select(Sdk).ToList();

        Assert.Equal("10.0.100", DotnetSdkResolver.PickBestMatch(Pin("10.0.100", RollForwardPolicy.Disable), installed)!.RawVersion);
    }
}
