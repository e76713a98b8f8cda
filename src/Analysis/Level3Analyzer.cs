/*
 * Picks and runs the analysis pipeline for a requested level. Every level first builds the
 * baseline payload with ProjectAnalyzer.Analyze; level 4 adds the Level4Orchestrator passes, and
 * level 5 feeds the level 4 result into Level5Orchestrator. Each analyzer then replaces
 * payload.Analysis with metadata holding the requested level, the capability list, the elapsed
 * time and the count of diagnostics whose severity is warning or error.
 */
using System;
using System.Linq;
using System.Diagnostics;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Level 3 = baseline project analysis.
/// </summary>
public sealed class Level3Analyzer : IAnalysisLevel
{
    public AstPayload Run(LoadedProject loaded, int requestedLevel, string toolVersion, int maxDepth)
    {
        // At this level the timing covers the baseline analysis itself.
        var sw = Stopwatch.StartNew();
        var payload = ProjectAnalyzer.Analyze(loaded, requestedLevel, toolVersion);
        sw.Stop();

        payload.Analysis = new AnalysisMetadata
        {
            Level = requestedLevel,
            Capabilities = ["level-3-baseline"],
            DurationMs = sw.ElapsedMilliseconds,
            UnresolvedSymbolCount = payload.Diagnostics.Count(d => d.Severity is "warning" or "error"),
        };

        return payload;
    }
}

/// <summary>
/// Level 4 = Level 3 spine + Level 4 orchestrator passes.
/// </summary>
public sealed class Level4Analyzer : IAnalysisLevel
{
    public AstPayload Run(LoadedProject loaded, int requestedLevel, string toolVersion, int maxDepth)
    {
        var payload = ProjectAnalyzer.Analyze(loaded, requestedLevel, toolVersion);

        // The stopwatch starts after the baseline analysis, so DurationMs here measures only the
        // orchestrator passes.
        var sw = Stopwatch.StartNew();
        var l4 = Level4Orchestrator.Run(loaded, payload, maxDepth);
        sw.Stop();

        payload.Analysis = new AnalysisMetadata
        {
            Level = requestedLevel,
            Capabilities = l4.Capabilities,
            DurationMs = sw.ElapsedMilliseconds,
            UnresolvedSymbolCount = payload.Diagnostics.Count(d => d.Severity is "warning" or "error"),
        };

        return payload;
    }
}

/// <summary>
/// Level 5 = Level 4 + Level 5 orchestrator passes; capabilities of both
/// levels are reported together.
/// </summary>
public sealed class Level5Analyzer : IAnalysisLevel
{
    public AstPayload Run(LoadedProject loaded, int requestedLevel, string toolVersion, int maxDepth)
    {
        var payload = ProjectAnalyzer.Analyze(loaded, requestedLevel, toolVersion);

        var sw = Stopwatch.StartNew();
        var l4 = Level4Orchestrator.Run(loaded, payload, maxDepth);
        // Level 5 passes take the level 4 result as input, so they must run second; their
        // capabilities are appended after the level 4 ones.
        var l5Capabilities = Level5Orchestrator.Run(payload, l4);
        sw.Stop();

        payload.Analysis = new AnalysisMetadata
        {
            Level = requestedLevel,
            Capabilities = l4.Capabilities.Concat(l5Capabilities).ToList(),
            DurationMs = sw.ElapsedMilliseconds,
            UnresolvedSymbolCount = payload.Diagnostics.Count(d => d.Severity is "warning" or "error"),
        };

        return payload;
    }
}

public static class AnalysisLevelFactory
{
    /// <summary>
    /// Any level of 3 or lower, including zero or negatives, maps to the baseline, and any level
    /// above 4 maps to level 5; e.g. 7 runs level 5 while Analysis.Level records whatever number is
    /// passed to Run.
    /// </summary>
    public static IAnalysisLevel Create(int requestedLevel) => requestedLevel switch
    {
        <= 3 => new Level3Analyzer(),
        4 => new Level4Analyzer(),
        _ => new Level5Analyzer(),
    };
}
