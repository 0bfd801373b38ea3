/*
 * Test helpers that read what the log service appends to today's log file (note its length, act,
 * read from that offset), and that poll a condition until it holds or the test fails.
 */
namespace ItsMine.Tests;

/// <summary>Tests that bind UDP port 41234 run one after another.</summary>
[CollectionDefinition("UDP 41234", DisableParallelization = true)]
public sealed class DiscoveryPortCollection
{
}

internal static class TestSupport
{
    public static string TodayLogPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Vellalio", "ItsMine", "Logs", $"{DateTime.Now:yyyy-MM-dd}.log");

    /// <summary>
    /// Yields 0 when today's file does not exist yet, so a file created afterwards is read from its
    /// start.
    /// </summary>
    public static long LogLength() => File.Exists(TodayLogPath) ? new FileInfo(TodayLogPath).Length : 0;

    /// <summary>What the log service appended to today's log file after the given length.</summary>
    public static string LogSince(long length)
    {
        // FileShare.ReadWrite lets the test open the log while the log service may still have it
        // open for writing.
        using var stream = new FileStream(TodayLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        stream.Position = length;
        return new StreamReader(stream).ReadToEnd();
    }

    public static void WaitUntil(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // Fails once the deadline passes, ten seconds by default; until then the condition is
            // rechecked every 50 ms.
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the condition.");
            Thread.Sleep(50);
        }
    }
}
