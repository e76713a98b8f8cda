/*
 * Four log levels with underlying values 0 through 3.
 */
namespace RoslynAstCli.Logging;

public enum LogLevel { Debug, Info, Warn, Error }
