/*
 * Runs the Level 4 analyzers in a fixed order and stores each analyzer's output in a new
 * Level4Section attached to the payload. A SymbolIndex over all loaded compilations and the
 * discovered entry points are built first and shared by every stage. The call-graph stage produces
 * the reachable-method and entry-ownership maps that database flow consumes, and database flow
 * feeds cross-file flow. Data flow, control flow, validation flow and pipeline analysis read only
 * the shared inputs. A stage that throws adds a diagnostic and is left out of the capability list,
 * and the stages after it still run.
 */
using Microsoft.CodeAnalysis;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Output of the Level 4 stage. Carries the constructed payload sections plus the analytical
/// state Level 5 needs (entry-point → reachable-method mapping, resolved call targets, and the
/// unified symbol index). Each analyzer is wrapped in its own try/catch so a failure in one
/// does not break the rest of Level 4.
/// </summary>
public sealed class Level4RunResult
{
    /// <summary>
    /// Holds the names of the stages that finished without throwing, in run order; a stage that
    /// failed leaves no name here.
    /// </summary>
    public required List<string> Capabilities { get; init; }
    public required SymbolIndex Index { get; init; }
    public required List<EntryPoint> EntryPoints { get; init; }
    public required CallGraph CallGraph { get; init; }
    public required Dictionary<string, List<string>> EntryIdsByOwner { get; init; }
    /// <summary>
    /// If call-graph construction threw, this is the empty dictionary Run starts with, so Level 5
    /// consumers get no methods rather than null.
    /// </summary>
    public required IReadOnlyDictionary<string, IMethodSymbol> ReachableMethods { get; init; }
    public required List<DatabaseOperationEntry> DatabaseFlow { get; init; }
}

public static class Level4Orchestrator
{
    public static Level4RunResult Run(LoadedProject loaded, AstPayload payload, int maxDepth)
    {
        var capabilities = new List<string>();
        // The section is attached before any analyzer runs, so the payload keeps the results of
        // stages that succeed even when later ones throw.
        var level4 = new Level4Section();
        payload.Level4 = level4;

        // These two steps sit outside every try block, so an exception here leaves the payload
        // without sections from any stage and propagates to the caller.
        var index = new SymbolIndex(loaded.AllCompilations);
        var entryPoints = EntryPointDiscovery.DiscoverAll(loaded.Compilation, index);
        var callGraph = new CallGraph();
        var entryIdsByOwner = new Dictionary<string, List<string>>();
        // Empty defaults let the later stages run over no methods when call-graph construction
        // fails.
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods = new Dictionary<string, IMethodSymbol>();

        try
        {
            (callGraph, entryIdsByOwner, reachableMethods) = CallGraphBuilder.Build(loaded.Compilation, index, maxDepth, payload.Diagnostics);
            level4.CallGraph = callGraph;
            capabilities.Add("call-graph");
        }
        catch (Exception ex)
        {
            // Only this stage's failure is recorded as an error; every other stage reports a
            // warning, since losing the call graph leaves database flow with empty input.
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "error", Message = $"Level 4 call graph construction failed: {ex.Message}" });
            Logging.DiagnosticLogger.Error("Level 4 call graph construction failed", "Level4Orchestrator", ex);
        }

        // Stays empty if the analyzer throws, so cross-file flow still runs and just sees no
        // database operations.
        var databaseFlow = new List<DatabaseOperationEntry>();
        try
        {
            databaseFlow = DatabaseFlowAnalyzer.Analyze(reachableMethods, entryIdsByOwner, index, payload.Diagnostics);
            level4.DatabaseFlow = databaseFlow;
            capabilities.Add("database-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 database-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 database-flow analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        try
        {
            // Gets the payload itself, so it can read whatever earlier stages have already stored
            // in level4.
            level4.CrossFileFlows = CrossFileFlowAnalyzer.Analyze(payload, databaseFlow, index);
            capabilities.Add("cross-file-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 cross-file-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 cross-file-flow analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        try
        {
            // Works from the entry points rather than the call graph, so it does not depend on the
            // call-graph stage.
            level4.DataFlows = DataFlowAnalyzer.Analyze(entryPoints, index, payload.Diagnostics);
            capabilities.Add("data-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 data-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 data-flow analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        try
        {
            level4.ControlFlow = ControlFlowAnalyzer.Analyze(entryPoints, payload.Diagnostics);
            capabilities.Add("control-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 control-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 control-flow analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        try
        {
            level4.ValidationFlow = ValidationFlowAnalyzer.Analyze(payload, entryPoints, loaded.Compilation, payload.Diagnostics);
            capabilities.Add("validation-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 validation-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 validation-flow analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        try
        {
            level4.Pipeline = PipelineAnalyzer.Analyze(loaded.Compilation, index, payload.Diagnostics);
            capabilities.Add("pipeline");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 4 pipeline analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 4 pipeline analysis failed: {ex.Message}", "Level4Orchestrator");
        }

        // Hands Level 5 the shared index, entry points and call-graph products, whether those came
        // from successful stages or from the empty defaults.
        return new Level4RunResult
        {
            Capabilities = capabilities,
            Index = index,
            EntryPoints = entryPoints,
            CallGraph = callGraph,
            EntryIdsByOwner = entryIdsByOwner,
            ReachableMethods = reachableMethods,
            DatabaseFlow = databaseFlow,
        };
    }
}
