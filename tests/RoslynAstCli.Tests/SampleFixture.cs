/*
 * Builds the single analysis payload that all level 4 and level 5 tests share, and runs the built
 * command-line program as a child process for the start tests. xUnit creates SampleFixture once
 * for the "sample" collection. Test parallelization is turned off for the whole assembly, so tests
 * run one at a time.
 */
using System.Diagnostics;
using RoslynAstCli.Analysis;
using RoslynAstCli.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RoslynAstCli.Tests;

/// <summary>
/// Loads the sample web project once and analyses it at level 5, as the start does.
/// </summary>
public sealed class SampleFixture
{
    public static string RepoRoot { get; } = FindRepoRoot();
    public static string SampleProject { get; } = Path.Combine(RepoRoot, "tests", "Sample", "Shop.Web", "Shop.Web.csproj");

    public AstPayload Payload { get; }

    public SampleFixture()
    {
        var loaded = WorkspaceLoader.LoadAsync(SampleProject, CancellationToken.None).GetAwaiter().GetResult();
        Payload = AnalysisLevelFactory.Create(5).Run(loaded, 5, "test", 10);
    }

    public ActionNode Action(string name) =>
        Payload.Controllers.Single(c => c.Name == "BooksController").Actions.Single(a => a.Name == name);

    public EndpointNode Endpoint(string verb, string route) =>
        Payload.Endpoints.Single(e => e.HttpMethod == verb && e.Route == route);

    /// <summary>Runs the built start in its own process and returns its exit code and output.</summary>
    public static (int ExitCode, string Stdout, string Stderr) RunCli(params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RoslynAstCli.dll"));
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        using var process = Process.Start(psi)!;
        // Both streams are read asynchronously before WaitForExit, so a child that fills one
        // pipe's buffer cannot stall while the test waits for it to exit.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "RoslynAstCli.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }
}

[CollectionDefinition("sample")]
public sealed class SampleCollection : ICollectionFixture<SampleFixture>
{
}
