/*
 * Writes log entries to standard error as one JSON object per line, with a UTC round-trip
 * timestamp, lower-case level, component and message. Entries below MinLevel are dropped by
 * comparing the LogLevel values numerically.
 */
using System;
using System.Text.Json;

namespace RoslynAstCli.Logging;

/// <summary>
/// Structured stderr logger for the RoslynAstCli tool. Entries below
/// <see cref="MinLevel"/> are dropped; long fields are truncated.
/// </summary>
public static class DiagnosticLogger
{
    public static LogLevel MinLevel { get; set; } = LogLevel.Info;
    private const int MaxFieldLength = 500;

    public static void Debug(string message, string? component = null) => Write(LogLevel.Debug, message, component);
    public static void Info(string message, string? component = null) => Write(LogLevel.Info, message, component);
    public static void Warn(string message, string? component = null) => Write(LogLevel.Warn, message, component);
    public static void Error(string message, string? component = null, Exception? ex = null)
    {
        // The exception message is truncated here and the combined text is truncated again in
        // Write.
        string msg = ex is null
            ? message
            : $"{message}: {ex.GetType().Name}: {Truncate(ex.Message)}";
        Write(LogLevel.Error, msg, component);
    }

    private static void Write(LogLevel level, string message, string? component)
    {
        if (level < MinLevel) return;

        // Entries with no component are tagged "cli".
        var entry = new
        {
            ts = DateTime.UtcNow.ToString("O"),
            level = level.ToString().ToLowerInvariant(),
            component = component ?? "cli",
            msg = Truncate(message),
        };

        // If serialization or the write throws, the catch repeats the entry as plain text without
        // truncation.
        try
        {
            Console.Error.WriteLine(JsonSerializer.Serialize(entry));
        }
        catch
        {
            // Logging must never throw — best effort fallback.
            Console.Error.WriteLine($"[{level}] {component}: {message}");
        }
    }

    /// <summary>
    /// A 600-character message becomes its first 500 characters plus the suffix, 514 characters in
    /// all.
    /// </summary>
    private static string Truncate(string s) =>
        s.Length <= MaxFieldLength ? s : s.Substring(0, MaxFieldLength) + "...(truncated)";
}
