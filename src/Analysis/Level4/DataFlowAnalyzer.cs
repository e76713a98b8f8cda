/*
 * For each entry point, the method body is extracted and the compilation that holds the method is
 * looked up, and that compilation's semantic model runs Roslyn data-flow analysis over the body.
 * The resulting symbol sets are reduced to plain names and stored as one MethodDataFlow per entry,
 * keyed by the entry's owner key. Entries with no extractable body or no owning compilation are
 * dropped without any diagnostic.
 */
using System.Collections.Immutable;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using Microsoft.CodeAnalysis.FlowAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

// Runs semantic-model data-flow analysis over each entry-point method body
// (block bodies, expression bodies and arrow-expression clauses) and records
// the variables declared, flowing in / out, read and written inside it.
//
// Unsupported body shapes and failed analyses emit a diagnostic and continue —
// they do NOT fail the request.
public static class DataFlowAnalyzer
{
    /// <summary>
    /// Results follow the order of entryPoints, and each entry yields at most one MethodDataFlow.
    /// </summary>
    public static List<MethodDataFlow> Analyze(
        IReadOnlyList<EntryPoint> entryPoints,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<MethodDataFlow>();

        foreach (var entry in entryPoints)
        {
            var body = SyntaxBodyHelper.ExtractBody(entry.Method);
            if (body is null) continue;

            var compilation = index.FindCompilationContaining(entry.Method);
            if (compilation is null) continue;

            // Only the first declaring syntax reference is used, so for a method split across
            // partial declarations the semantic model comes from the tree of that first part.
            var declaringTree = entry.Method.DeclaringSyntaxReferences.First();
            var model = compilation.GetSemanticModel(declaringTree.SyntaxTree);

            try
            {
                // Arrow bodies are analysed through their inner expression, because
                // AnalyzeDataFlow accepts statements or expressions but not the clause node
                // itself. Any other body node maps to null and is reported as info.
                DataFlowAnalysis? analysis = body switch
                {
                    BlockSyntax block => model.AnalyzeDataFlow(block),
                    ExpressionSyntax expr => model.AnalyzeDataFlow(expr),
                    ArrowExpressionClauseSyntax arrow => model.AnalyzeDataFlow(arrow.Expression),
                    _ => null,
                };

                if (analysis is null)
                {
                    diagnostics.Add(new DiagnosticEntry
                    {
                        Severity = "info",
                        Message = $"Level 4 data-flow: unsupported body shape for '{entry.OwnerKey}' — skipped.",
                        FilePath = declaringTree.SyntaxTree.FilePath,
                    });
                    continue;
                }

                // Parameters come from the method symbol rather than from the analysis, so they
                // are listed even when no data flows through them. A result whose Succeeded is
                // false is still recorded, with its evidence lowered to medium.
                result.Add(new MethodDataFlow
                {
                    Owner = entry.OwnerKey,
                    Parameters = entry.Method.Parameters.Select(p => p.Name).ToList(),
                    VariablesDeclared = analysis.VariablesDeclared.Select(SafeDisplayName).ToList(),
                    DataFlowsIn = analysis.DataFlowsIn.Select(SafeDisplayName).ToList(),
                    DataFlowsOut = analysis.DataFlowsOut.Select(SafeDisplayName).ToList(),
                    ReadInside = analysis.ReadInside.Select(SafeDisplayName).ToList(),
                    WrittenInside = analysis.WrittenInside.Select(SafeDisplayName).ToList(),
                    Succeeded = analysis.Succeeded,
                    Evidence = EvidenceInfo.DataFlow(analysis.Succeeded ? "high" : "medium"),
                });
            }
            catch (Exception ex)
            {
                // The exception is recorded as a warning against the method's file, and the loop
                // moves on to the next entry.
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 4 data-flow analysis failed for '{entry.OwnerKey}': {ex.Message}",
                    FilePath = declaringTree.SyntaxTree.FilePath,
                });
            }
        }

        return result;
    }

    /// <summary>
    /// Only the bare name is kept, so two distinct locals that share a name in different scopes,
    /// such as two loops that each declare `item`, show up as repeated names in one list.
    /// </summary>
    private static string SafeDisplayName(ISymbol symbol) => symbol.Name;
}
