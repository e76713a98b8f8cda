using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// A pluggable analysis pass that produces the AST payload for a loaded project.
/// </summary>
public interface IAnalysisLevel
{
    /// <param name="loaded">The loaded project to scan.</param>
    /// <param name="requestedLevel">The requested analysis level.</param>
    /// <param name="toolVersion">The active tool version.</param>
    /// <param name="maxDepth">The maximum analysis depth.</param>
    AstPayload Run(LoadedProject loaded, int requestedLevel, string toolVersion, int maxDepth);
}
