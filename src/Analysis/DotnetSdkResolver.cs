using System.Diagnostics;
using System.Text.Json;
using RoslynAstCli.Logging;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Resolves the .NET SDK that may be used to build a project.
///
/// Some repositories ship a global.json pinning a semantic version such as 10.0.101.
/// MSBuildWorkspace inherits the global MSBuild host SDK version and can ignore that pin,
/// producing spurious BC30002/CS0234 errors later in the run. This class discovers an
/// installed SDK matching the global.json so the caller can pin MSBuild to a concrete SDK.
///
/// SDK resolution scans `dotnet --list-sdks` and the SDK directory layout.
/// </summary>
public static class DotnetSdkResolver
{
    /// <summary>
    /// Finds the `dotnet` host executable. Checks, in order:
    ///   1. DOTNET_ROOT (and DOTNET_ROOT(x86))
    ///   2. Each PATH entry
    ///   3. Well-known install locations (/usr/share/dotnet, /usr/lib/dotnet, ~/.dotnet,
    ///      /usr/local/share/dotnet, Homebrew, Program Files\dotnet)
    /// Returns null when no host can be found.
    /// </summary>
    public static string? FindDotnetExecutable(IDictionary<string, string>? env = null)
    {
        // With no dictionary passed in, the live process environment is copied once, so every
        // lookup below reads the same snapshot. Names are case-insensitive on Windows, where the
        // search path is often stored as "Path".
        env ??= Environment.GetEnvironmentVariables().Cast<System.Collections.DictionaryEntry>()
            .ToDictionary(e => (string)e.Key, e => (string)e.Value!,
                OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

        var dotnetBinaryName = OperatingSystem.IsWindows() ? "dotnet.exe" : "dotnet";

        // 1. DOTNET_ROOT, as set by the .NET installer.
        foreach (var key in new[] { "DOTNET_ROOT", "DOTNET_ROOT(x86)" })
        {
            // Blank or unset roots are skipped so Path.Combine never builds a bare relative
            // "dotnet" path that could match a file in the current directory.
            if (env.TryGetValue(key, out var root) && !string.IsNullOrWhiteSpace(root))
            {
                var candidate = Path.Combine(root, dotnetBinaryName);
                if (File.Exists(candidate)) return candidate;
            }
        }

        // 2. PATH.
        if (env.TryGetValue("PATH", out var path) && !string.IsNullOrWhiteSpace(path))
        {
            // Empty PATH segments are dropped for the same reason: an empty entry would resolve
            // against the current directory.
            foreach (var entry in path.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                // Path.Combine can throw on characters that are illegal in a path, so each entry
                // is guarded on its own and one bad entry does not stop the scan.
                try
                {
                    var candidate = Path.Combine(entry, dotnetBinaryName);
                    if (File.Exists(candidate)) return candidate;
                }
                catch
                {
                    // PATH entries can contain invalid characters; skip.
                }
            }
        }

        // 3. Well-known locations.
        foreach (var candidate in WellKnownInstallLocations())
        {
            if (File.Exists(candidate)) return candidate;
        }

        return null;
    }

    /// <summary>
    /// Candidates are only yielded and never checked here; the caller tests each one with
    /// File.Exists and stops at the first that exists.
    /// </summary>
    private static IEnumerable<string> WellKnownInstallLocations()
    {
        if (OperatingSystem.IsWindows())
        {
            var programFiles = Environment.GetEnvironmentVariable("ProgramFiles");
            var programFilesX86 = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (!string.IsNullOrEmpty(programFiles))
                yield return Path.Combine(programFiles, "dotnet", "dotnet.exe");
            if (!string.IsNullOrEmpty(programFilesX86))
                yield return Path.Combine(programFilesX86, "dotnet", "dotnet.exe");
            // On Windows only the two Program Files roots are tried; the Unix paths below never
            // apply.
            yield break;
        }

        if (OperatingSystem.IsMacOS())
        {
            yield return "/usr/local/share/dotnet/dotnet";
            yield return "/opt/homebrew/opt/dotnet/bin/dotnet";
            yield break;
        }

        // Linux and other Unix.
        yield return "/usr/share/dotnet/dotnet";
        yield return "/usr/lib/dotnet/dotnet";
        // A per-user install under HOME is tried last, after the system-wide locations.
        var home = Environment.GetEnvironmentVariable("HOME");
        if (!string.IsNullOrEmpty(home)) yield return Path.Combine(home, ".dotnet", "dotnet");
    }

    /// <summary>
    /// Runs `dotnet --list-sdks` and parses its output. Each line has the form
    /// `&lt;version&gt; [&lt;directory&gt;]`. Returns an empty list if dotnet produces
    /// no SDK output.
    /// </summary>
    public static List<InstalledSdk> ListInstalledSdks(string dotnetExecutablePath, int timeoutMs = 15000)
    {
        var psi = new ProcessStartInfo
        {
            FileName = dotnetExecutablePath,
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        psi.ArgumentList.Add("--list-sdks");

        using var process = Process.Start(psi)
            ?? throw new InvalidOperationException($"Failed to start '{dotnetExecutablePath} --list-sdks'.");

        // All of stdout is read before waiting. Waiting first could deadlock if the child filled
        // the pipe buffer while nothing was reading it.
        var stdout = process.StandardOutput.ReadToEnd();
        // ReadToEnd has already returned at end of stream, so this timeout mostly covers a child
        // that closes stdout but keeps running.
        if (!process.WaitForExit(timeoutMs))
        {
            // The kill is best effort because the process may already have exited; the timeout is
            // reported either way.
            try { process.Kill(entireProcessTree: true); } catch { /* ignore */ }
            throw new TimeoutException($"'{dotnetExecutablePath} --list-sdks' did not exit within {timeoutMs}ms.");
        }

        return ParseListSdksOutput(stdout);
    }

    /// <summary>
    /// Parses the text emitted by `dotnet --list-sdks`. Each line is expected to be
    /// `&lt;version&gt; [&lt;directory&gt;]` where &lt;version&gt; may include a pre-release
    /// suffix such as `-preview.2`. Unparseable lines are skipped.
    /// </summary>
    public static List<InstalledSdk> ParseListSdksOutput(string stdout)
    {
        var result = new List<InstalledSdk>();
        if (string.IsNullOrWhiteSpace(stdout)) return result;

        foreach (var rawLine in stdout.Split('\n'))
        {
            // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF output.
            var line = rawLine.Trim().TrimEnd('\r');
            if (line.Length == 0) continue;

            var bracketIdx = line.IndexOf('[');
            var closeBracketIdx = line.IndexOf(']');
            // A line needs an opening bracket followed later by a closing one, otherwise it is
            // skipped. Example: "8.0.100 [/usr/share/dotnet/sdk]".
            if (bracketIdx < 0 || closeBracketIdx < 0 || closeBracketIdx < bracketIdx) continue;

            var versionRepresentation = line[..bracketIdx].Trim();
            var directory = line[(bracketIdx + 1)..closeBracketIdx].Trim();
            if (versionRepresentation.Length == 0 || directory.Length == 0) continue;

            // The base version always has three dot-separated numeric components, optionally
            // followed by a pre-release suffix.
            if (!TryParseSdkVersion(versionRepresentation, out var major, out var minor, out var patch, out var preRelease))
                continue;

            // The SDK folder is the listed directory plus the raw version, e.g.
            // "/usr/share/dotnet/sdk/8.0.100".
            var fullPath = Path.Combine(directory, versionRepresentation);
            result.Add(new InstalledSdk(versionRepresentation, major, minor, patch, preRelease, fullPath));
        }

        return result;
    }

    /// <summary>
    /// Parses a version string such as `10.0.105` or `10.0.100-preview.2` into its numeric
    /// components and an optional pre-release suffix. Returns false for malformed input.
    /// </summary>
    public static bool TryParseSdkVersion(string raw, out int major, out int minor, out int patch, out string? preRelease)
    {
        patch = minor = major = 0;
        preRelease = null;
        if (string.IsNullOrWhiteSpace(raw)) return false;

        // Only the first '-' splits the string, so "10.0.100-preview.2" gives core "10.0.100" and
        // preRelease "preview.2".
        var dashIndex = raw.IndexOf('-');
        var core = dashIndex >= 0 ? raw[..dashIndex] : raw;
        preRelease = dashIndex >= 0 ? raw[(dashIndex + 1)..] : null;

        var parts = core.Split('.');
        if (parts.Length < 3) return false;
        return int.TryParse(parts[0], out major)
            && int.TryParse(parts[1], out minor)
            && int.TryParse(parts[2], out patch);
    }

    /// <summary>
    /// Walks up from <paramref name="startDir"/> to the filesystem root looking for a
    /// `global.json` file, matching the SDK's own global.json discovery rules. Returns null
    /// if none is found.
    /// </summary>
    public static string? FindGlobalJson(string startDir)
    {
        try
        {
            var dir = new DirectoryInfo(startDir);
            // The walk ends when DirectoryInfo.Parent returns null at the filesystem root. The
            // nearest global.json found wins.
            while (dir is not null)
            {
                var candidate = Path.Combine(dir.FullName, "global.json");
                if (File.Exists(candidate)) return candidate;
                dir = dir.Parent;
            }
        }
        catch
        {
            // Fall through to null on any IO error.
        }
        return null;
    }

    /// <summary>
    /// Parses a global.json file and extracts the `sdk` section. Returns null if the file is
    /// missing a `sdk` section entirely (valid) or is unparseable (logged as a warning).
    /// </summary>
    public static GlobalJsonSdkRequirement? ParseGlobalJson(string globalJsonPath)
    {
        string raw;
        try
        {
            raw = File.ReadAllText(globalJsonPath);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Warn($"Could not read global.json at '{globalJsonPath}': {ex.Message}", "DotnetSdkResolver");
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(raw);
            if (!doc.RootElement.TryGetProperty("sdk", out var sdkElement)) return null;
            if (!sdkElement.TryGetProperty("version", out var versionElement)) return null;

            var version = versionElement.GetString();
            if (string.IsNullOrWhiteSpace(version)) return null;
            if (!TryParseSdkVersion(version, out var major, out var minor, out var patch, out _))
            {
                DiagnosticLogger.Warn($"global.json at '{globalJsonPath}' has an unparseable sdk.version '{version}'.", "DotnetSdkResolver");
                return null;
            }

            // With no rollForward property, latestPatch is used. Unknown values also fall back to
            // latestPatch rather than failing.
            var rollForward = RollForwardPolicy.LatestPatch;
            if (sdkElement.TryGetProperty("rollForward", out var policyElement))
            {
                // Names are lowercased and trimmed so "LatestFeature" and " latestfeature " map
                // the same way.
                var policy = policyElement.GetString()?.Trim().ToLowerInvariant();
                rollForward = policy switch
                {
                    "disable" => RollForwardPolicy.Disable,
                    "patch" or "latestpatch" => RollForwardPolicy.LatestPatch,
                    "feature" or "latestfeature" => RollForwardPolicy.LatestFeature,
                    "minor" or "latestminor" => RollForwardPolicy.LatestMinor,
                    "major" or "latestmajor" => RollForwardPolicy.LatestMajor,
                    _ => RollForwardPolicy.LatestPatch,
                };
            }

            return new GlobalJsonSdkRequirement(version, major, minor, patch, rollForward, globalJsonPath);
        }
        catch (Exception ex)
        {
            DiagnosticLogger.Warn($"global.json at '{globalJsonPath}' is not valid JSON: {ex.Message}", "DotnetSdkResolver");
            return null;
        }
    }

    /// <summary>
    /// Picks the best installed SDK to satisfy a given requirement. Returns null when no
    /// installed SDK matches.
    ///
    /// Among otherwise equal candidates, stable SDKs are preferred over prerelease SDKs.
    /// </summary>
    public static InstalledSdk? PickBestMatch(GlobalJsonSdkRequirement requirement, IReadOnlyList<InstalledSdk> installed)
    {
        // Stable SDKs (no pre-release suffix) are ordered ahead of prerelease SDKs.
        IEnumerable<InstalledSdk> Candidates() => installed.OrderBy(s => s.IsPreRelease);

        bool SameMajorAndMinor(InstalledSdk s) => s.Major == requirement.Major && s.Minor == requirement.Minor;
        // The feature band is the hundreds of the patch number: patch 105 gives band 100 and patch
        // 203 gives band 200.
        var requestedFeatureBand = requirement.Patch / 100 * 100;

        switch (requirement.RollForward)
        {
            case RollForwardPolicy.Disable:
                // Disable allows only an exact numeric match. A prerelease with the same numbers
                // can still match, but a stable one is ordered first.
                return Candidates().FirstOrDefault(s =>
                    s.Major == requirement.Major && s.Minor == requirement.Minor && s.Patch == requirement.Patch);

            case RollForwardPolicy.LatestPatch:
                // Example: a request for 8.0.105 accepts 8.0.105 through 8.0.199 and picks the
                // highest patch. It never accepts 8.0.2xx.
                return Candidates()
                    .Where(s => SameMajorAndMinor(s) && s.FeatureBand == requestedFeatureBand && s.Patch >= requirement.Patch)
                    .OrderByDescending(s => s.Patch)
                    .FirstOrDefault();

            case RollForwardPolicy.LatestFeature:
                // Any band at or above the requested one is allowed, but within the requested band
                // the patch must not be lower: a request for 10.0.405 rejects 10.0.401. Comparing
                // the whole patch covers both, since a higher band always has a higher patch.
                return Candidates()
                    .Where(s => SameMajorAndMinor(s) && s.Patch >= requirement.Patch)
                    .OrderByDescending(s => s.FeatureBand)
                    .ThenByDescending(s => s.Patch)
                    .FirstOrDefault();

            case RollForwardPolicy.LatestMinor:
                return Candidates()
                    .Where(s => s.Major == requirement.Major && CompareNumeric(s, requirement) >= 0)
                    .OrderByDescending(s => s.Minor)
                    .ThenByDescending(s => s.FeatureBand)
                    .ThenByDescending(s => s.Patch)
                    .FirstOrDefault();

            case RollForwardPolicy.LatestMajor:
                return Candidates()
                    .Where(s => CompareNumeric(s, requirement) >= 0)
                    .OrderByDescending(s => s.Major)
                    .ThenByDescending(s => s.Minor)
                    .ThenByDescending(s => s.Patch)
                    .FirstOrDefault();

            default:
                return null;
        }
    }

    /// <summary>
    /// Pre-release suffixes are not considered; only the three numbers are compared.
    /// </summary>
    private static int CompareNumeric(InstalledSdk sdk, GlobalJsonSdkRequirement req)
    {
        return (sdk.Major, sdk.Minor, sdk.Patch).CompareTo((req.Major, req.Minor, req.Patch));
    }

    /// <summary>
    /// Resolves the SDK to use for a given project. Returns null if no global.json applies and no
    /// explicit override was provided, meaning the normal MSBuild host SDK resolution should be
    /// used unchanged.
    ///
    /// Throws <see cref="DotnetSdkResolutionException"/> when a global.json requests an SDK we
    /// cannot satisfy — the user explicitly wants to know.
    /// </summary>
    public static SdkResolution? ResolveForProject(string csprojPath, string? explicitDotnetPath = null, string? explicitSdkVersionOverride = null)
    {
        // GetFullPath makes a relative csproj path anchor the global.json search in a real
        // directory.
        var projectDir = Path.GetDirectoryName(Path.GetFullPath(csprojPath)!) ?? Directory.GetCurrentDirectory();
        var globalJsonPath = FindGlobalJson(projectDir);

        // With no pin and no override, the MSBuild host's own SDK choice is left untouched.
        if (globalJsonPath is null && string.IsNullOrWhiteSpace(explicitSdkVersionOverride))
        {
            return null;
        }

        var dotnetPath = explicitDotnetPath ?? FindDotnetExecutable();
        if (dotnetPath is null)
        {
            throw new DotnetSdkResolutionException(
                ".NET SDK was not found. RoslynAstCli could not locate a `dotnet` executable " +
                "(checked DOTNET_ROOT, PATH, and common install locations) needed to honor " +
                $"{(globalJsonPath is not null ? $"'{globalJsonPath}'" : "the requested --sdk override")}. " +
                "Please install a supported .NET SDK and ensure it is available to the extension.");
        }

        List<InstalledSdk> installed;
        try
        {
            installed = ListInstalledSdks(dotnetPath);
        }
        catch (Exception ex)
        {
            throw new DotnetSdkResolutionException(
                $"Failed to run `dotnet --list-sdks` at '{dotnetPath}': {ex.Message}");
        }

        if (installed.Count == 0)
        {
            throw new DotnetSdkResolutionException(
                $"'{dotnetPath} --list-sdks' reported no installed .NET SDKs. Please install a supported .NET SDK.");
        }

        // An explicit --sdk value takes priority over global.json and ignores its rollForward
        // setting; only an exact numeric match is accepted.
        if (!string.IsNullOrWhiteSpace(explicitSdkVersionOverride))
        {
            if (!TryParseSdkVersion(explicitSdkVersionOverride, out var overrideMajor, out var overrideMinor, out var overridePatch, out _))
            {
                throw new DotnetSdkResolutionException(
                    $"--sdk value '{explicitSdkVersionOverride}' is not a valid SDK version.");
            }

            var exact = installed.FirstOrDefault(s => s.Major == overrideMajor && s.Minor == overrideMinor && s.Patch == overridePatch);
            if (exact is null)
            {
                throw new DotnetSdkResolutionException(
                    $"Requested .NET SDK {explicitSdkVersionOverride} (via --sdk) was not found. " +
                    $"Installed SDKs: {string.Join(", ", installed.Select(s => s.RawVersion))}");
            }

            return new SdkResolution(exact.Path, exact.RawVersion, globalJsonPath);
        }

        // globalJsonPath is non-null here, because a null path with no override already returned
        // above.
        var requirement = ParseGlobalJson(globalJsonPath!);
        if (requirement is null)
        {
            // global.json existed but didn't declare a usable sdk.version. Treat it as "no pin".
            return null;
        }

        var resolved = PickBestMatch(requirement, installed);
        if (resolved is null)
        {
            throw new DotnetSdkResolutionException(
                $"The project requires .NET SDK {requirement.RequestedRawVersion} " +
                $"(from '{requirement.GlobalJsonPath}', rollForward={requirement.RollForward}), " +
                $"but a compatible .NET SDK was not found. " +
                $"Installed SDKs: {string.Join(", ", installed.Select(s => s.RawVersion))}");
        }

        DiagnosticLogger.Info(
            $"global.json at '{requirement.GlobalJsonPath}' resolved to SDK {resolved.RawVersion} at '{resolved.Path}' " +
            $"(requested {requirement.RequestedRawVersion}, rollForward={requirement.RollForward}).",
            "DotnetSdkResolver");

        return new SdkResolution(resolved.Path, resolved.RawVersion, requirement.GlobalJsonPath);
    }
}

/// <summary>
/// Thrown when a pin or override cannot be honoured, so callers can stop before loading the
/// project.
/// </summary>
public sealed class DotnetSdkResolutionException : Exception
{
    public DotnetSdkResolutionException(string message) : base(message) { }
}
