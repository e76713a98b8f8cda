/*
 * Turns command-line arguments into a project path and options, loads the project, runs the
 * analyser for the chosen level and prints the payload as indented JSON on stdout. Usage errors
 * and diagnostics go to stderr, so stdout carries only the JSON document. The steps run in a fixed
 * order: register MSBuild, load the workspace, build the payload through AnalysisLevelFactory,
 * then serialize. Only the SDK resolution, workspace load and invalid-operation exceptions become
 * exit code 1; any other exception propagates out of Main.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using RoslynAstCli.Analysis;
using RoslynAstCli.Logging;

namespace RoslynAstCli;

/// <summary>
/// The command-line start: parses the arguments, loads the project and writes the payload of the
/// requested analysis level as JSON to stdout. Exit codes: 0 success, 1 load error, 2 usage error.
/// </summary>
public static class Program
{
    private const string Usage =
        "Usage: RoslynAstCli <path/to/App.csproj> [--level 3|4|5] [--max-depth N] [--sdk X.Y.Z] [--dotnet PATH] [--log-level debug|info|warn|error]";

    public static async Task<int> Main(string[] args)
    {
        string? projectPath = null, sdk = null, dotnet = null;
        // Defaults apply when an option is absent. A repeated option is simply overwritten, so the
        // last value wins.
        int level = 3, maxDepth = 10;
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Any argument without a leading "--" counts as positional, including one that follows
            // an option whose value was already consumed.
            if (!arg.StartsWith("--", StringComparison.Ordinal))
            {
                // Only one positional argument, the project, is accepted.
                if (projectPath is not null) return UsageError($"unexpected argument '{arg}'");
                projectPath = arg;
                continue;
            }

            // Every option takes exactly one value. "--level" as the last argument is rejected
            // here before its value is read.
            if (i + 1 >= args.Length) return UsageError($"option '{arg}' needs a value");
            // The value is taken as-is even if it starts with "--", so "--sdk --level" sets sdk to
            // "--level".
            var value = args[++i];
            // Case order matters. The guarded cases try the parse first, and an option whose parse
            // fails falls through to the "invalid value" case below rather than to "unknown
            // option".
            switch (arg)
            {
                // The two guarded labels share one break. int.TryParse writes the out variable
                // directly, so "--level 5" sets level to 5. A failed parse leaves 0, but the
                // invalid-value case then returns 2 anyway.
                case "--level" when int.TryParse(value, out level):
                case "--max-depth" when int.TryParse(value, out maxDepth):
                    break;
                case "--sdk":
                    sdk = value;
                    break;
                case "--dotnet":
                    dotnet = value;
                    break;
                // The log level is applied while parsing, so it already filters messages logged by
                // later steps of this same run.
                case "--log-level" when Enum.TryParse<LogLevel>(value, ignoreCase: true, out var logLevel):
                    DiagnosticLogger.MinLevel = logLevel;
                    break;
                case "--level" or "--max-depth" or "--log-level":
                    return UsageError($"invalid value '{value}' for option '{arg}'");
                default:
                    return UsageError($"unknown option '{arg}'");
            }
        }

        // A missing project is a usage error (2), while a path that doesn't exist is a load error
        // (1).
        if (projectPath is null) return UsageError("no project given");
        if (!File.Exists(projectPath))
        {
            DiagnosticLogger.Error($"Project file '{projectPath}' does not exist.");
            return 1;
        }

        try
        {
            // Registration must come before any method that touches MSBuild types is compiled.
            WorkspaceLoader.EnsureMsBuildRegistered(projectPath, dotnet, sdk);
            var loaded = await WorkspaceLoader.LoadAsync(projectPath, CancellationToken.None, dotnet, sdk);
            // Falls back to "0.0.0" when the assembly carries no version.
            var toolVersion = typeof(Program).Assembly.GetName().Version?.ToString() ?? "0.0.0";
            // The level is not range-checked here; any integer reaches the factory and the
            // analyser it returns.
            var payload = AnalysisLevelFactory.Create(level).Run(loaded, level, toolVersion, maxDepth);
            Console.Out.WriteLine(JsonSerializer.Serialize(payload, new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            }));
            return 0;
        }
        catch (Exception ex) when (ex is DotnetSdkResolutionException or WorkspaceLoadException or InvalidOperationException)
        {
            DiagnosticLogger.Error(ex.Message);
            return 1;
        }
    }

    private static int UsageError(string problem)
    {
        // Both lines go to stderr so stdout never holds anything but the JSON payload.
        Console.Error.WriteLine($"error: {problem}");
        Console.Error.WriteLine(Usage);
        return 2;
    }
}
