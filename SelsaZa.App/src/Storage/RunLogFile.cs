using SelsaZa.Core.Logging;

namespace SelsaZa.App.Storage;

/// <summary>
/// One log file per run, so a failed batch can be sent without dragging in every batch that
/// worked. Periodic cleanup deletes logs older than 90 days. Logging trouble is never allowed
/// to fail the conversion that is being logged.
/// </summary>
internal sealed class RunLogFile : IDisposable
{
    private readonly StreamWriter? _writer;
    private readonly object _gate = new();

    public string Path { get; }

    public RunLogFile()
    {
        // The path is set even if the file can't be opened, so callers can still show where the
        // log would be.
        Path = System.IO.Path.Combine(AppFolders.Logs, RunLog.FileName(DateTime.Now));
        try
        {
            Directory.CreateDirectory(AppFolders.Logs);
            // AutoFlush makes each line reach disk as it is written, so a crash mid-batch still
            // leaves the lines logged before it.
            _writer = new StreamWriter(Path, append: true) { AutoFlush = true };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // With no writer, every Write becomes a no-op instead of an error.
            _writer = null;
        }
    }

    public void Write(LogLevel level, string message)
    {
        // The lock makes writes from several threads come out as whole lines. Dispose takes the
        // same lock, so a write can't run against a closed writer.
        lock (_gate)
        {
            try { _writer?.WriteLine(RunLog.Line(DateTime.Now, level, message)); }
            catch (IOException) { } // disk full - carry on converting regardless
        }
    }

    /// <summary>
    /// Removes logs past the 90-day retention window. Anything that can't be deleted is
    /// recorded in this run's log and left alone - a locked old log never stops a batch.
    /// </summary>
    public void PruneOldLogs()
    {
        try
        {
            var dated = Directory.EnumerateFiles(AppFolders.Logs, "*.log")
                .Select(f => (File: f, Modified: File.GetLastWriteTime(f)))
                .ToList();

            // Modification times are captured before deleting anything. The log being written by
            // this run was just modified, so a 90-day cutoff should not remove it.
            foreach (var old in LogRetention.ExpiredFiles(dated, DateTime.Now, LogRetention.Days))
            {
                try
                {
                    File.Delete(old);
                    Write(LogLevel.Info, "Deleted old log: " + System.IO.Path.GetFileName(old));
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    Write(LogLevel.Warn, "Couldn't delete old log " + System.IO.Path.GetFileName(old) + ": " + e.Message);
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // The logs folder itself can't be read; this run's own logging is unaffected.
        }
    }

    public void Dispose()
    {
        lock (_gate) _writer?.Dispose();
    }
}
