using SelsaZa.Core.Folders;
using SelsaZa.Core.Logging;
using SelsaZa.Core.Paths;

namespace SelsaZa.Core.Batch;

/// <summary>
/// Raised when an IEmailConverter could not be made available. It aborts the whole run
/// (BatchResult.AbortReason) rather than collecting a failure per file for a problem
/// nothing about the files caused.
/// </summary>
public sealed class ConverterUnavailableException : Exception
{
    public ConverterUnavailableException(string message, Exception? inner = null)
        : base(message, inner) { }
}

/// <summary>
/// The batch loop shared by the GUI and the CLI. Console I/O and exit codes stay with the
/// callers.
///
/// Per-file failures are collected (BatchResult.Failures) instead of stopping the run, so
/// "how many did not convert, and which ones" exists as a number for the summary.
///
/// All run state is declared per run, so a second Run() of the same request against an
/// unchanged output folder skips instead of reconverting.
/// </summary>
public sealed class BatchRunner
{
    private readonly Func<IEmailConverter> _openConverter;
    private readonly Action<LogLevel, string> _log;

    /// <param name="openConverter">
    /// How to get the one IEmailConverter the loop uses. It is called lazily, before the
    /// first email that actually needs converting; any exception it throws aborts the run
    /// as a <see cref="ConverterUnavailableException"/>.
    /// </param>
    public BatchRunner(Func<IEmailConverter> openConverter, Action<LogLevel, string> log)
    {
        _openConverter = openConverter;
        _log = log;
        TempFolder = Path.GetTempPath();
    }

    /// <summary>
    /// Where each PDF is written before it is moved to its real destination.
    /// </summary>
    public string TempFolder { get; init; }

    /// <summary>Run the whole loop. A converter that cannot be opened and per-file failures
    /// are reported through the log and the BatchResult instead of being thrown.</summary>
    public BatchResult Run(BatchRequest request, IProgress<BatchProgress>? progress, CancellationToken stop)
    {
        var result = new BatchResult();
        string? outputFolder = string.IsNullOrWhiteSpace(request.OutputFolder) ? null : request.OutputFolder;
        var files = EmailFiles.Find(request.InputFolder, request.IncludeSubfolders);

        result.Total = files.Count;
        if (files.Count == 0)
        {
            _log(LogLevel.Warn, "No .msg or .eml files found in: " + request.InputFolder);
            return result;
        }
        _log(LogLevel.Info, "Found " + FolderSummary.Plural(files.Count, "email") + " to convert.");

        // Paths written THIS run. Two emails can resolve to the same output name; without
        // this set the second would silently overwrite the first one's PDF.
        var writtenThisRun = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        IEmailConverter OpenConverter()
        {
            try
            {
                return _openConverter();
            }
            catch (ConverterUnavailableException)
            {
                // An exception that is already the abort type is passed through unwrapped, so its
                // message is not nested a second time.
                throw;
            }
            catch (Exception ex)
            {
                throw new ConverterUnavailableException(OneLine(ex.Message), ex);
            }
        }

        IEmailConverter? converter = null;
        try
        {
            for (int i = 0; i < files.Count; i++)
            {
                // Checked only between files. A conversion that is already running is always
                // allowed to finish.
                if (stop.IsCancellationRequested)
                {
                    result.Stopped = true;
                    // Here i is the first unstarted email; with 10 files and a stop before i = 7,
                    // this reports 3 not started.
                    _log(LogLevel.Warn, $"Stopped by the user. "
                        + $"{FolderSummary.Plural(files.Count - i, "email")} not started.");
                    break;
                }

                string source = files[i];
                string name = OutputPathResolver.Split(source).FileName;
                progress?.Report(new BatchProgress(i, files.Count, name, result.Converted, result.Skipped, result.Failed));

                try
                {
                    string dest = OutputPathResolver.Resolve(source, outputFolder, request.InputFolder);
                    // This check comes before the exists check because a path written this run
                    // also exists on disk. Reversed, the second email would be counted as skipped
                    // instead of renamed.
                    if (writtenThisRun.Contains(dest))
                    {
                        string requested = dest;
                        // The fallback name has to avoid both this run's outputs and, unless
                        // replacing, PDFs already on disk. Otherwise the rename could overwrite a
                        // file that skipping was meant to keep.
                        dest = OutputPathResolver.NextFreeName(dest, p => writtenThisRun.Contains(p) || (!request.ReplaceExisting && File.Exists(p)));
                        result.Renamed.Add(new RenamedOutput(source, dest));
                        _log(LogLevel.Warn, $"Two emails want '{OutputPathResolver.Split(requested).FileName}'. "
                            + $"Writing '{OutputPathResolver.Split(dest).FileName}' instead - " +
                            $"this breaks 1:1 matching, check these two by hand: {source}");
                    }
                    else if (File.Exists(dest) && !request.ReplaceExisting)
                    {
                        _log(LogLevel.Warn, "SKIP (PDF already exists): " + name);
                        result.Skipped++;
                        continue;
                    }

                    Directory.CreateDirectory(OutputPathResolver.Split(dest).Directory);

                    // The converter is opened lazily, so a run where every email is skipped never
                    // starts it. Its failure surfaces inside the per-file try and is turned into
                    // an abort by the catch below.
                    converter ??= OpenConverter();
                    ConvertIntoPlace(converter, source, dest);
                    // The path is recorded only after a successful move, so a failed email does
                    // not force a later one onto a renamed path.
                    writtenThisRun.Add(dest);
                    result.Converted++;
                    _log(LogLevel.Success, "Converted: " + name + " -> " + OutputPathResolver.Split(dest).FileName);
                }
                catch (ConverterUnavailableException ex)
                {
                    // Break instead of recording a failure: every later email would fail for the
                    // same reason, and they count as not started.
                    result.AbortReason = ex.Message;
                    _log(LogLevel.Error, "Stopping: " + ex.Message);
                    break;
                }
                catch (Exception ex)
                {
                    string reason = OneLine(ex.Message);
                    result.Failures.Add(new FileFailure(source, reason));
                    // Full path on the failure line too, so the log alone is enough to find the file.
                    _log(LogLevel.Error, $"FAILED: {name} - {reason} ({source})");
                }
            }
        }
        finally
        {
            // A failure while closing must not skip the summary below.
            if (converter != null)
            {
                try { converter.Dispose(); }
                catch (Exception ex) { _log(LogLevel.Warn, "Error while closing Outlook or Word: " + OneLine(ex.Message)); }
            }
        }

        // This sum is smaller than Total after a stop or an abort, so the final report shows how
        // far the run got rather than N of N.
        int done = result.Converted + result.Skipped + result.Failed;
        progress?.Report(new BatchProgress(done, files.Count, "", result.Converted, result.Skipped, result.Failed));

        _log(LogLevel.Info, "----------------------------------------");
        _log(LogLevel.Info, $"Converted: {result.Converted}   Skipped: {result.Skipped}   Failed: {result.Failed}"
            + (result.NotStarted > 0 ? $"   Not started: {result.NotStarted}" : ""));
        return result;
    }

    /// <summary>
    /// Converts to a temp file first and moves it into place, so a failed conversion leaves
    /// nothing half-written at the destination. Removing the temp file is best-effort.
    /// </summary>
    private void ConvertIntoPlace(IEmailConverter converter, string source, string dest)
    {
        string temp = Path.Combine(TempFolder, $"selsaza-{Guid.NewGuid():N}.pdf");
        try
        {
            converter.Convert(source, temp);
            // A converter that returns without writing the file is treated as a per-file failure
            // rather than a success.
            if (!File.Exists(temp))
            {
                throw new IOException("The PDF was not created.");
            }
            // Overwrite is needed when ReplaceExisting lets an older PDF be replaced; a rename
            // target was chosen to be free anyway.
            File.Move(temp, dest, overwrite: true);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The summary's reason text is ONE line per failed email (log views are line
    /// oriented), and exception messages can be multi-line.
    /// </summary>
    private static string OneLine(string message)
        => string.Join(" ", message.Split(['\r', '\n']).Select(line => line.Trim()).Where(line => line.Length > 0));
}
