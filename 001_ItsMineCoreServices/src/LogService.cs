/*
 * Appends log entries as single lines to one text file per local calendar day under the
 * machine-wide application data folder. The level helpers stamp the current local time and route
 * through Log, which ensures the folder exists, picks the file from the entry's timestamp, formats
 * the line and appends it under a lock. I/O and access-denied failures are swallowed rather than
 * passed to the caller.
 */
using System.Globalization;
using ItsMine.Core.Models;

namespace ItsMine.Core.Services;

/// <summary>
/// Provides a persistent plain-text logging implementation.
/// </summary>
public sealed class LogService : ILogService
{
    private const string CompanyFolderName = "Vellalio";
    private const string ProductFolderName = "ItsMine";
    private const string LogsFolderName = "Logs";

    private readonly object syncRoot = new();

    /// <summary>
    /// CommonApplicationData is shared by all users of the machine, not tied to one profile.
    /// </summary>
    private string LogsDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        CompanyFolderName,
        ProductFolderName,
        LogsFolderName);

    public void Log(LogEntry entry)
    {
        try
        {
            // Runs on every call, so a folder deleted while the application is running is
            // recreated.
            Directory.CreateDirectory(LogsDirectory);

            // The file is chosen from the entry's own timestamp in local time. An entry stamped
            // just before midnight but written after it still lands in the earlier day's file.
            var filePath = Path.Combine(
                LogsDirectory,
                $"{entry.Timestamp.LocalDateTime:yyyy-MM-dd}.log");

            var formattedEntry = FormatEntry(entry);

            // The lock serializes appends within this instance only; writers in other processes
            // are not coordinated.
            lock (syncRoot)
            {
                File.AppendAllText(filePath, formattedEntry + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // Logging must never interrupt application startup or discovery workflows.
        }
        catch (UnauthorizedAccessException)
        {
            // Logging must never interrupt application startup or discovery workflows.
        }
    }

    public void Information(string source, string message)
    {
        Write(LogLevel.Information, source, message);
    }

    public void Warning(string source, string message)
    {
        Write(LogLevel.Warning, source, message);
    }

    public void Error(string source, string message, Exception? exception = null)
    {
        Write(LogLevel.Error, source, message, exception);
    }

    public void Debug(string source, string message)
    {
        Write(LogLevel.Debug, source, message);
    }

    /// <summary>
    /// The exception is stored as its ToString() text, so the type, message and stack trace are all
    /// kept.
    /// </summary>
    private void Write(LogLevel level, string source, string message, Exception? exception = null)
    {
        Log(new LogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Level = level,
            Source = source,
            Message = message,
            Exception = exception?.ToString()
        });
    }

    private static string FormatEntry(LogEntry entry)
    {
        // The round-trip "O" format keeps fractions of a second and the UTC offset. This gives
        // lines such as "<timestamp> | Information | DiscoveryService | Discovery service
        // started".
        var timestamp = entry.Timestamp.ToString("O", CultureInfo.InvariantCulture);
        var baseMessage = $"{timestamp} | {entry.Level} | {entry.Source} | {entry.Message}";

        if (!string.IsNullOrWhiteSpace(entry.Exception))
        {
            // An exception's text can contain line breaks, so an entry that includes one may span
            // several lines in the file.
            return $"{baseMessage} | {entry.Exception}";
        }

        return baseMessage;
    }
}
