/*
 * Runs the built program in a child process and checks its exit codes, JSON output and error
 * output. Exit code 0 comes with a JSON payload on stdout, 2 with usage text on stderr, and 1 with
 * a single JSON log line on stderr; in both failure cases stdout is empty. These tests use only
 * SampleFixture's static members, so they stay outside the "sample" collection.
 */
using System.Text.Json;
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Job 1: the start, its output and its usage and load errors.</summary>
public class StartTests
{
    [Fact]
    public void Level5OnTheSamplePrintsEverySectionWithContent()
    {
        var (exit, stdout, _) = SampleFixture.RunCli(SampleFixture.SampleProject, "--level", "5", "--log-level", "error");

        Assert.Equal(0, exit);
        var root = JsonDocument.Parse(stdout).RootElement;
        // Each listed top-level section must be a non-empty array; the section name is passed as
        // the assertion message to show which one failed.
        foreach (var section in new[] { "controllers", "endpoints", "services", "repositories", "dependencies", "models", "executionFlows", "componentHierarchy" })
            Assert.True(root.GetProperty(section).GetArrayLength() > 0, section);
        Assert.Equal("Shop.Web", root.GetProperty("project").GetProperty("name").GetString());
        Assert.Equal(5, root.GetProperty("analysis").GetProperty("level").GetInt32());
        Assert.Equal(0, root.GetProperty("diagnostics").GetArrayLength());
        Assert.True(root.GetProperty("level4").GetProperty("callGraph").GetProperty("nodes").GetArrayLength() > 0);
        Assert.True(root.GetProperty("level5").GetProperty("endToEndFlows").GetArrayLength() > 0);
    }

    [Fact]
    public void Level3PrintsNoLevel4OrLevel5Section()
    {
        var (exit, stdout, _) = SampleFixture.RunCli(SampleFixture.SampleProject, "--level", "3");

        Assert.Equal(0, exit);
        var root = JsonDocument.Parse(stdout).RootElement;
        // Below level 4 the level4 and level5 properties are left out of the JSON entirely rather
        // than written as null.
        Assert.False(root.TryGetProperty("level4", out _));
        Assert.False(root.TryGetProperty("level5", out _));
        Assert.Contains("level-3-baseline", root.GetProperty("analysis").GetProperty("capabilities").EnumerateArray().Select(c => c.GetString()));
    }

    [Theory]
    [InlineData]
    [InlineData("app.csproj", "--verbose", "x")]
    [InlineData("app.csproj", "--level", "five")]
    [InlineData("app.csproj", "--max-depth")]
    public void UsageMistakesExitWithTwoAndTheUsage(params string[] args)
    {
        var (exit, stdout, stderr) = SampleFixture.RunCli(args);

        Assert.Equal(2, exit);
        Assert.Equal("", stdout);
        Assert.Contains("Usage:", stderr);
    }

    [Fact]
    public void AProjectThatDoesNotExistExitsWithOneAndOneErrorLine()
    {
        var (exit, stdout, stderr) = SampleFixture.RunCli(Path.Combine(Path.GetTempPath(), "missing", "App.csproj"));

        Assert.Equal(1, exit);
        Assert.Equal("", stdout);
        var line = Assert.Single(stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal("error", JsonDocument.Parse(line).RootElement.GetProperty("level").GetString());
    }

    [Fact]
    public void AnUnsatisfiablePinExitsWithOneNamingRequestedAndInstalledSdks()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The global.json pins an SDK version that the test expects no installed SDK to satisfy,
        // even with latestFeature roll-forward.
        File.WriteAllText(Path.Combine(dir, "global.json"), """{"sdk":{"version":"10.0.499","rollForward":"latestFeature"}}""");
        File.WriteAllText(Path.Combine(dir, "App.csproj"), """<Project Sdk="Microsoft.NET.Sdk" />""");

        var (exit, stdout, stderr) = SampleFixture.RunCli(Path.Combine(dir, "App.csproj"));

        Assert.Equal(1, exit);
        Assert.Equal("", stdout);
        // The single stderr line is a JSON log entry whose msg names the requested version and
        // lists the installed SDKs.
        var message = JsonDocument.Parse(Assert.Single(stderr.Split('\n', StringSplitOptions.RemoveEmptyEntries))).RootElement.GetProperty("msg").GetString();
        Assert.Contains("10.0.499", message);
        Assert.Contains("Installed SDKs:", message);
    }
}
