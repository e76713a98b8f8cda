/*
 * Checks the stderr logger in one pass: messages below the minimum level are dropped, each kept
 * message is one JSON line, long messages are cut, and the component and exception are folded into
 * the fields. The logger's level and Console.Error are process-wide state, so the test swaps them
 * and restores both in a finally block to keep other tests unaffected.
 */
using System.Text.Json;
using RoslynAstCli.Logging;
using Xunit;

namespace RoslynAstCli.Tests;

/// <summary>Job 3: JSON lines on stderr, filtered by level, long messages cut.</summary>
public class DiagnosticLoggerTests
{
    [Fact]
    public void WritesJsonLinesAtOrAboveMinLevelAndTruncatesLongMessages()
    {
        var original = Console.Error;
        // Redirecting Console.Error into a StringWriter lets the test read exactly what the logger
        // wrote.
        var captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            DiagnosticLogger.MinLevel = LogLevel.Warn;
            // Info is below Warn, so this line must not appear; the count of 2 below depends on
            // it.
            DiagnosticLogger.Info("dropped");
            // 600 characters exceed the cut: the message keeps its first 500 characters and gains
            // the "...(truncated)" marker.
            DiagnosticLogger.Warn(new string('x', 600), "Tests");
            // Without a component argument the entry is tagged "cli". The exception is appended as
            // ": TypeName: message", giving "failed: InvalidOperationException: boom".
            DiagnosticLogger.Error("failed", ex: new InvalidOperationException("boom"));
        }
        finally
        {
            DiagnosticLogger.MinLevel = LogLevel.Info;
            Console.SetError(original);
        }

        // Each non-empty line is parsed as its own JSON document, so a line that isn't valid JSON
        // makes the test throw.
        var lines = captured.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(l => JsonDocument.Parse(l).RootElement).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Equal("warn", lines[0].GetProperty("level").GetString());
        Assert.Equal("Tests", lines[0].GetProperty("component").GetString());
        Assert.Equal(new string('x', 500) + "...(truncated)", lines[0].GetProperty("msg").GetString());
        Assert.Equal("cli", lines[1].GetProperty("component").GetString());
        Assert.Equal("failed: InvalidOperationException: boom", lines[1].GetProperty("msg").GetString());
    }
}
