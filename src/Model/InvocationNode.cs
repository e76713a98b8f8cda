/*
 * JSON shape for one call site: its source text, target kind, declaring type and method name where
 * known, line, and await status.
 */
using System.Text.Json.Serialization;

namespace RoslynAstCli.Model;

/// <summary>
/// One statically-analyzable invocation site inside the anchor method.
/// </summary>
public sealed class InvocationNode
{
    [JsonPropertyName("expression")] public string Expression { get; set; } = null!;
    /// <summary>
    /// Stays "unknown" unless the producer assigns a kind.
    /// </summary>
    [JsonPropertyName("targetKind")] public string TargetKind { get; set; } = "unknown";
    [JsonPropertyName("declaringType")] public string? DeclaringType { get; set; }
    [JsonPropertyName("methodName")] public string? MethodName { get; set; }
    [JsonPropertyName("lineNumber")] public int? LineNumber { get; set; }
    [JsonPropertyName("isAwaited")] public bool IsAwaited { get; set; }
}
