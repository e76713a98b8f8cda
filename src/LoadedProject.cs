using Microsoft.CodeAnalysis;

namespace RoslynAstCli;

/// <summary>
/// One successfully loaded project (one entry per build target framework) paired with the
/// <see cref="Compilation"/> its Roslyn project produced, plus its declared target framework(s)
/// and SDK so the output can carry that provenance per project.
/// </summary>
public sealed class LoadedProject
{
    /// <summary>Roslyn's <see cref="Microsoft.CodeAnalysis.Project"/> for this build target.</summary>
    public required Microsoft.CodeAnalysis.Project RoslynProject { get; init; }

    /// <summary>The semantic model for this build target.</summary>
    public required Compilation Compilation { get; init; }

    /// <summary>The <c>TargetFramework</c>/<c>TargetFrameworks</c> value(s) reported for this build target.</summary>
    public required IReadOnlyList<string> TargetFrameworks { get; init; }

    /// <summary>The project SDK identifier (e.g. <c>Microsoft.NET.Sdk.Web</c>).</summary>
    public string? Sdk { get; init; }

    /// <summary>
    /// Every compilation used to resolve types for this project, so that dependencies defined
    /// in a different project than this one can be resolved too.
    /// </summary>
    public required IReadOnlyList<Compilation> AllCompilations { get; init; }
}
