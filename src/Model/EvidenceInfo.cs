/*
 * Provenance record serialized with analysis results: a source tag, a confidence string and a
 * resolved flag, with static factories that preset the source for each kind of analysis.
 */
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// Explicit evidence attached to semantic analysis outputs (CallGraphEdge,
/// CrossFileFlowEdge, MethodDataFlow, EndToEndFlow, etc.) so consumers can distinguish
/// a resolved symbol from an attribute or a text inference.
/// </summary>
public sealed class EvidenceInfo
{
    /// <summary>
    /// Defaults equal Symbol("high"), so a bare new instance reads as a resolved symbol-level fact.
    /// </summary>
    [JsonPropertyName("source")] public string Source { get; set; } = "roslyn-symbol";
    [JsonPropertyName("confidence")] public string Confidence { get; set; } = "high";
    /// <summary>
    /// Every factory sets true except Unresolved, which alone also fills Reason.
    /// </summary>
    [JsonPropertyName("resolved")] public bool Resolved { get; set; } = true;
    [JsonPropertyName("reason")] public string? Reason { get; set; }

    public static EvidenceInfo Symbol(string confidence = "high") =>
        new() { Source = "roslyn-symbol", Confidence = confidence, Resolved = true };

    public static EvidenceInfo Syntax(string confidence = "medium") =>
        new() { Source = "roslyn-syntax", Confidence = confidence, Resolved = true };

    public static EvidenceInfo ControlFlow(string confidence = "high") =>
        new() { Source = "roslyn-control-flow", Confidence = confidence, Resolved = true };

    public static EvidenceInfo DataFlow(string confidence = "high") =>
        new() { Source = "roslyn-data-flow", Confidence = confidence, Resolved = true };

    public static EvidenceInfo Compilation(string confidence = "high") =>
        new() { Source = "project-compilation", Confidence = confidence, Resolved = true };

    public static EvidenceInfo DiRegistration(string confidence = "high") =>
        new() { Source = "dependency-injection-registration", Confidence = confidence, Resolved = true };

    public static EvidenceInfo Attribute(string confidence = "high") =>
        new() { Source = "attribute", Confidence = confidence, Resolved = true };

    /// <summary>
    /// Defaults to low confidence, as Syntax defaults to medium; callers may pass another value.
    /// </summary>
    public static EvidenceInfo Inferred(string confidence = "low") =>
        new() { Source = "inferred", Confidence = confidence, Resolved = true };

    /// <summary>
    /// Keeps the roslyn-symbol source but forces confidence low and resolved false, storing the
    /// caller's reason.
    /// </summary>
    public static EvidenceInfo Unresolved(string reason) =>
        new() { Source = "roslyn-symbol", Confidence = "low", Resolved = false, Reason = reason };
}
