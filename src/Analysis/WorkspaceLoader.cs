/*
 * Loads one C# project and the compilations of every project it references, after making sure an
 * MSBuild toolset is registered for the process. LoadAsync calls EnsureMsBuildRegistered itself,
 * then opens and compiles the project, walks its project references breadth-first, and reads
 * target frameworks and the Sdk straight from the project file. The static registration flag is
 * shared process-wide, so only the first call's project path and SDK options decide which toolset
 * is used.
 */
using Microsoft.Build.Construction;
using Microsoft.Build.Locator;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.MSBuild;
using RoslynAstCli.Logging;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Loads a single C# project (and its directly referenced project compilations) using Roslyn's
/// MSBuildWorkspace. The headless CLI MUST call <see cref="EnsureMsBuildRegistered"/> before an
/// MSBuildWorkspace is created, otherwise MSBuild property/target/SDK resolution
/// produces an incomplete project view.
/// </summary>
public static class WorkspaceLoader
{
    // MSBuild registration must happen exactly once per process, before any MSBuild type
    // (including MSBuildWorkspace.Create) is first used.
    private static bool _msbuildRegistered;

    public static void EnsureMsBuildRegistered(string? csprojPath = null, string? explicitDotnetPath = null, string? explicitSdkVersionOverride = null)
    {
        if (_msbuildRegistered) return;
        // A toolset already registered through MSBuildLocator outside this method is adopted as it
        // stands, and the pinning arguments are ignored.
        if (MSBuildLocator.IsRegistered)
        {
            _msbuildRegistered = true;
            return;
        }
        // Pinning: prefer the SDK requested by the project's global.json (or an explicit
        // override) over the latest installed one; fall back to the latest instance otherwise.
        SdkResolution? pinned = null;
        // Pinning is tried only when a project path or an SDK version override is given; with only
        // an override, resolution starts from the current directory.
        if (!string.IsNullOrWhiteSpace(csprojPath) || !string.IsNullOrWhiteSpace(explicitSdkVersionOverride))
            pinned = DotnetSdkResolver.ResolveForProject(csprojPath ?? Directory.GetCurrentDirectory(), explicitDotnetPath, explicitSdkVersionOverride);
        if (pinned != null)
        {
            MSBuildLocator.RegisterMSBuildPath(pinned.SdkPath);
            DiagnosticLogger.Info($"Registered pinned MSBuild toolset: SDK {pinned.SdkVersion} at {pinned.SdkPath}" + (pinned.GlobalJsonPath != null ? $" (from {pinned.GlobalJsonPath})" : " (--sdk override)"), "WorkspaceLoader");
            _msbuildRegistered = true;
            return;
        }
        var instances = MSBuildLocator.QueryVisualStudioInstances().ToList();
        if (instances.Count == 0)
        {
            throw new InvalidOperationException(
                "No .NET SDK / MSBuild instance was found on this machine. RoslynAstCli requires the " +
                ".NET SDK to be installed on the machine running the analysis (the same one already " +
                "required by 'dotnet build' earlier in the pipeline) so it can evaluate the target " +
                "project the same way MSBuild would. Self-contained publishing of this CLI avoids a " +
                "*separate* .NET runtime dependency for running the CLI itself, but does not remove " +
                "the SDK/MSBuild requirement for project evaluation.");
        }
        // Without a pinned SDK, the installed instance with the highest version is registered, so
        // 8.0.100 would be chosen over 6.0.400.
        var instance = instances.OrderByDescending(i => i.Version).First();
        MSBuildLocator.RegisterInstance(instance);
        DiagnosticLogger.Info($"Registered MSBuild instance: {instance.Name} {instance.Version} at {instance.MSBuildPath}", "WorkspaceLoader");
        _msbuildRegistered = true;
    }

    /// <summary>
    /// Opens the requested project and also materializes compilations for every project it
    /// references (transitively), so later analysis is not limited to the requested project.
    /// </summary>
    public static async Task<LoadedProject> LoadAsync(string csprojPath, CancellationToken ct, string? explicitDotnetPath = null, string? explicitSdkVersionOverride = null)
    {
        EnsureMsBuildRegistered(csprojPath, explicitDotnetPath, explicitSdkVersionOverride);

        using var workspace = MSBuildWorkspace.Create();
        // The handler is attached before the project is opened so that problems reported during
        // the open are logged; it does not stop the load by itself.
        workspace.WorkspaceFailed += (_, e) =>
        {
            // Workspace diagnostics are logged as warnings rather than failing the whole parse,
            // since partial results are preferred over aborting.
            DiagnosticLogger.Warn($"Workspace diagnostic ({e.Diagnostic.Kind}): {e.Diagnostic.Message}", "WorkspaceLoader");
        };

        Project project;
        try
        {
            project = await workspace.OpenProjectAsync(csprojPath, cancellationToken: ct);
        }
        catch (Exception ex)
        {
            // Any failure while opening, cancellation included, surfaces as a
            // WorkspaceLoadException that keeps the original exception as its inner one.
            throw new WorkspaceLoadException($"Failed to open project '{csprojPath}' via MSBuildWorkspace. This usually means " +
                $"'dotnet restore'/'dotnet build' has not succeeded for this project yet, or the " +
                $"target SDK is missing. Underlying error: {ex.Message}", ex);
        }

        // Only a missing compilation for the requested project is fatal; referenced projects are
        // handled leniently below.
        var compilation = await project.GetCompilationAsync(ct);
        if (compilation == null)
        {
            throw new WorkspaceLoadException($"Project '{csprojPath}' does not produce a C# Compilation (it may not be a C# project, or MSBuild evaluation failed silently).");
        }

        // The requested compilation sits at index 0 of all. Its id is seeded into seen, so a
        // reference cycle leading back to it does not compile it again.
        var all = new List<Compilation> { compilation };
        var seen = new HashSet<ProjectId> { project.Id };
        var queue = new Queue<Project>(
            project.ProjectReferences.Select(r => project.Solution.GetProject(r.ProjectId)!).Where(p => p != null));
        while (queue.Count > 0)
        {
            var refProject = queue.Dequeue();
            // A project reached by more than one route is dropped here on later dequeues. If A
            // references B and C and both reference D, D is queued twice but compiled once.
            if (!seen.Add(refProject.Id)) continue;
            ct.ThrowIfCancellationRequested();
            Compilation? refCompilation = null;
            // A referenced project that throws while compiling is logged and left out, and one
            // returning null is skipped, but its own references are still queued.
            try { refCompilation = await refProject.GetCompilationAsync(ct); }
            catch (Exception ex) { DiagnosticLogger.Warn($"Could not compile referenced project '{refProject.Name}': {ex.Message}", "WorkspaceLoader"); }
            if (refCompilation != null) all.Add(refCompilation);
            foreach (var r in refProject.ProjectReferences)
            {
                var p = refProject.Solution.GetProject(r.ProjectId);
                if (p != null) queue.Enqueue(p);
            }
        }

        // Framework/SDK are read from the project file itself rather than guessed downstream.
        var (targetFrameworks, sdk) = ReadProjectFileMetadata(csprojPath);

        return new LoadedProject
        {
            RoslynProject = project,
            Compilation = compilation,
            TargetFrameworks = targetFrameworks,
            Sdk = sdk,
            AllCompilations = all,
        };
    }

    /// <summary>
    /// Reads the project XML as written, without MSBuild evaluation, so conditions are not applied
    /// and values such as $(X) stay unexpanded. It keeps the first non-blank TargetFrameworks and
    /// TargetFramework found across all property groups.
    /// </summary>
    private static (List<string> targetFrameworks, string? sdk) ReadProjectFileMetadata(string csprojPath)
    {
        try
        {
            var root = ProjectRootElement.Open(csprojPath);
            string? tfs = null;
            string? tf = null;
            foreach (var pg in root.PropertyGroups)
            {
                foreach (var prop in pg.Properties)
                {
                    if (tfs == null && prop.Name.Equals("TargetFrameworks", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(prop.Value))
                        tfs = prop.Value;
                    else if (tf == null && prop.Name.Equals("TargetFramework", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(prop.Value))
                        tf = prop.Value;
                }
            }
            List<string> targetFrameworks;
            // TargetFrameworks wins over TargetFramework; a value of "net8.0; net6.0;" yields
            // net8.0 and net6.0, with the trailing empty part removed.
            if (!string.IsNullOrWhiteSpace(tfs)) targetFrameworks = tfs.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            else if (!string.IsNullOrWhiteSpace(tf)) targetFrameworks = new List<string> { tf };
            else targetFrameworks = new List<string>();

            var sdk = root.Sdk;
            return (targetFrameworks, string.IsNullOrWhiteSpace(sdk) ? null : sdk);
        }
        catch (Exception ex)
        {
            // A read failure is not fatal: it is logged, and an empty framework list with no Sdk
            // is returned.
            DiagnosticLogger.Warn($"Could not read target framework(s)/Sdk from '{csprojPath}': {ex.Message}", "WorkspaceLoader");
            return (new List<string>(), null);
        }
    }
}

/// <summary>
/// Raised by LoadAsync when the project cannot be opened or yields no compilation, with the
/// underlying exception attached when there is one.
/// </summary>
public sealed class WorkspaceLoadException : Exception
{
    public WorkspaceLoadException(string message, Exception? inner = null) : base(message, inner) { }
}
