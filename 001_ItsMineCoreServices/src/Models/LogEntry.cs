/*
 * A log record and its severity. The log test shows entries written as timestamp, level, source,
 * message and exception, separated by pipes.
 */
namespace ItsMine.Core.Models;

public enum LogLevel
{
    Debug,
    Information,
    Warning,
    Error
}

public sealed class LogEntry
{
    public DateTimeOffset Timestamp { get; set; }

    public LogLevel Level { get; set; }

    public string Source { get; set; } = string.Empty;

    public string Message { get; set; } = string.Empty;

    public string? Exception { get; set; }
}
