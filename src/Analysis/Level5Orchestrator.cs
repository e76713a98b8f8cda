/*
 * Runs the Level 5 analyzers over the state Level 4 returned and stores their output in a new
 * Level5Section attached to the payload. Most stages read the reachable methods, the
 * entry-ownership map and the symbol index from the Level 4 result. The results of
 * external-service-call and event-flow analysis are combined with the call graph into end-to-end
 * flows. The other stages read the payload or the Level 4 state directly. Each stage that throws
 * adds a warning diagnostic and is left out of the returned capability names, and the stages after
 * it still run.
 */
using RoslynAstCli.Analysis.Level5;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

public static class Level5Orchestrator
{
    /// <summary>
    /// Returns only the capability names; all analysis output goes into payload.Level5.
    /// </summary>
    public static List<string> Run(AstPayload payload, Level4RunResult level4)
    {
        var capabilities = new List<string>();
        // Attached up front, so stages that take the payload can see the Level 5 sections filled
        // in before them, and a later failure does not discard earlier results.
        var level5 = new Level5Section();
        payload.Level5 = level5;

        // Stays empty on failure, so end-to-end assembly still runs with no external calls.
        var externalServiceCalls = new List<ExternalServiceCallEntry>();
        try
        {
            externalServiceCalls = ExternalServiceCallAnalyzer.Analyze(level4.ReachableMethods, level4.EntryIdsByOwner, level4.Index, payload.Diagnostics);
            level5.ExternalServiceCalls = externalServiceCalls;
            capabilities.Add("external-service-calls");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 external-service-call analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 external-service-call analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        // Same fallback as above: an empty list lets end-to-end assembly proceed without events.
        var eventFlow = new List<EventFlowEntry>();
        try
        {
            eventFlow = EventFlowAnalyzer.Analyze(level4.ReachableMethods, level4.EntryIdsByOwner, level4.Index, payload.Diagnostics);
            level5.EventFlow = eventFlow;
            capabilities.Add("event-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 event-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 event-flow analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            // Uses the local lists rather than the level5 properties, so the empty fallbacks apply
            // when either earlier stage threw.
            level5.EndToEndFlows = EndToEndFlowBuilder.Build(level4.CallGraph, level4.EntryIdsByOwner, externalServiceCalls, eventFlow);
            capabilities.Add("end-to-end-flows");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 end-to-end-flow assembly failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 end-to-end-flow assembly failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            // Takes only the payload, so its input is whatever Level 4 and the earlier Level 5
            // stages stored there.
            level5.AdvancedPaths = AdvancedPathAnalyzer.Analyze(payload);
            capabilities.Add("advanced-paths");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 advanced-path analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 advanced-path analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            // Needs both the call graph and the reachable methods; after a Level 4 call-graph
            // failure these are the empty defaults.
            level5.ExceptionFlow = ExceptionFlowAnalyzer.Analyze(payload, level4.CallGraph, level4.EntryIdsByOwner, level4.ReachableMethods, level4.Index, payload.Diagnostics);
            capabilities.Add("exception-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 exception-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 exception-flow analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            level5.AuthFlow = AuthFlowAnalyzer.Analyze(payload, level4.EntryPoints, level4.Index, payload.Diagnostics);
            capabilities.Add("auth-flow");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 auth-flow analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 auth-flow analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            level5.DtoMappings = DtoMappingAnalyzer.Analyze(level4.ReachableMethods, level4.EntryIdsByOwner, level4.Index, payload.Diagnostics);
            capabilities.Add("dto-mappings");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 DTO-mapping analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 DTO-mapping analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            level5.ConfigDependencies = ConfigDependencyAnalyzer.Analyze(payload, level4.ReachableMethods, level4.EntryIdsByOwner, level4.Index, payload.Diagnostics);
            capabilities.Add("config-dependencies");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 config-dependency analysis failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 config-dependency analysis failed: {ex.Message}", "Level5Orchestrator");
        }

        try
        {
            // Runs last, so payload holds every section that earlier stages could store.
            level5.SymbolDependencyGraph = SymbolDependencyGraphBuilder.Build(payload, level4.CallGraph, level4.Index);
            capabilities.Add("symbol-dependency-graph");
        }
        catch (Exception ex)
        {
            payload.Diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 symbol-dependency-graph assembly failed: {ex.Message}" });
            Logging.DiagnosticLogger.Warn($"Level 5 symbol-dependency-graph assembly failed: {ex.Message}", "Level5Orchestrator");
        }

        // If every stage failed, the list is empty but payload.Level5 is still set to the empty
        // section.
        return capabilities;
    }
}
