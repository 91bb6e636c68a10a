using System.Runtime.InteropServices;
using SelsaZa.Core.Batch;
using SelsaZa.Core.Eml;
using SelsaZa.Core.Folders;
using SelsaZa.Core.Logging;

namespace SelsaZa.App.Office;

/// <summary>
/// Converts one email to a PDF through Office: <c>.msg</c> is saved out as MHTML by
/// Outlook, <c>.eml</c> is turned into MHTML directly, and Word lays the result out
/// and exports it.
///
/// <para>The converter keeps one Outlook session and one Word instance for the whole
/// run, attaching to one that's already open or starting it - and closing only what
/// this run started.</para>
/// </summary>
internal sealed class OfficeEmailConverter : IEmailConverter, IDisposable
{
    private readonly Action<LogLevel, string> _log;

    /// <summary>
    /// When set, <c>.msg</c> input is refused with this as the error, before
    /// Outlook is ever started.
    /// </summary>
    private readonly string? _msgBlocker;

    // Outlook.OlSaveAsType.olMHTML, Outlook.OlInspectorClose.olDiscard, and Word.WdSaveFormat.wdFormatPDF.
    private const int OlMhtml = 10;
    private const int OlDiscard = 1;
    private const int WdFormatPdf = 17;

    /// <summary>Word.WdAlertLevel.wdAlertsNone - no dialog boxes at all.</summary>
    private const int WdAlertsNone = 0;

    // Late-bound automation objects, so the program runs - and reports a sensible
    // message - on a machine without Office.
    private dynamic? _outlook, _session;
    private bool _outlookStartedByUs;
    private string? _outlookFailure;

    private dynamic? _word, _documents;
    private bool _wordStartedByUs;
    private int? _wordPriorAlerts;

    public OfficeEmailConverter(Action<LogLevel, string> log, string? msgBlocker = null)
    {
        _log = log;
        _msgBlocker = msgBlocker;
    }

    public void Convert(string sourcePath, string pdfPath)
    {
        // A GUID name means runs, and files within one run, never share a temp path.
        var tempMht = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".mht");
        dynamic? document = null;
        try
        {
            if (EmailFiles.IsEml(sourcePath))
            {
                // .eml is text, so it doesn't go through Outlook. The FormatException
                // arm says what went wrong in terms someone with a damaged file can act on.
                try { EmlToMhtml.Convert(sourcePath, tempMht); }
                catch (FormatException e)
                { throw new InvalidDataException(
                      $"This .eml file couldn't be read as an email. It may be damaged. ({e.Message})", e); }
            }
            else SaveMsgAsMhtml(sourcePath, tempMht);

            dynamic documents = EnsureWord();
            // The file opens read-only and hidden, with no conversion dialog and no recent-files
            // entry, so the user's Word state is left alone.
            document = documents.Open(FileName: tempMht, ConfirmConversions: false, ReadOnly: true,
                AddToRecentFiles: false, Visible: false);
            document.SaveAs2(FileName: pdfPath, FileFormat: WdFormatPdf);
        }
        catch (Exception e) when (Com.IsServerGone(e))
        {
            // The engine stopped answering. Recreate it next time instead of holding
            // every remaining file hostage to a dead session.
            _log(LogLevel.Warn,
               "Outlook or Word stopped responding. It will be restarted for the next email.");
            // Both engines are dropped, because the shared check can't tell which one died. The
            // Ensure methods rebuild them on the next call.
            ForgetOutlook();
            ForgetWord();
            // The original exception is rethrown unchanged, so the caller still counts this file
            // as failed.
            throw;
        }
        finally
        {
            if (document != null)
            {
                try
                {
                    // Closing without saving keeps Word from prompting about the temporary MHTML.
                    // The document is released even when Close throws.
                    document.Close(SaveChanges: false);
                }
                catch (Exception) { /* already closed */ }

                // The document is released before Collect. Otherwise Word keeps the reference and
                // the temp file locked.
                Com.Release(document);
            }

            // The temp file is deleted on every path, including failures, after the document that
            // held it is closed.
            TryDelete(tempMht);
            Com.Collect();
        }
    }

    /// <summary>
    /// Reads a <c>.msg</c> through Outlook and writes it out as MHTML. Outlook is
    /// only the reader here - the layout is done by Word - and it stays open for the
    /// next file, which is why the session is kept rather than rebuilt.
    /// </summary>
    private void SaveMsgAsMhtml(string msgPath, string tempMht)
    {
        if (_msgBlocker != null)
            throw new InvalidOperationException(_msgBlocker);

        dynamic session = EnsureOutlook();

        dynamic? item = null;
        try
        {
            try
            {
                // The server-gone case is left to the filter below and to Convert's handler, so
                // that a dead Outlook still resets the session.
                item = session.OpenSharedItem(msgPath);
            }
            catch (COMException e) when (!Com.IsServerGone(e))
            {
                // A rejected open is this file's problem, not Outlook's, so it is
                // reported as bad data rather than as a dead session.
                throw new InvalidDataException(
                    $"Outlook couldn't open this .msg file. It may be damaged, or open in another program. (0x{e.HResult:X8})", e);
            }

            item.SaveAs(tempMht, OlMhtml);
        }
        finally
        {
            if (item != null)
            {
                try
                {
                    // OlDiscard closes the item without a save prompt. A failure here is swallowed
                    // so the item is still released.
                    item.Close(OlDiscard);
                }
                catch (Exception) { /* already closed */ }

                Com.Release(item);
            }
        }
    }

    // ---- engine startup ----------------------------------------------------------

    /// <summary>
    /// Reaches the Outlook the user already has open, or starts one. The distinction
    /// decides whether <see cref="CloseOutlook"/> quits at the end.
    /// </summary>
    private object EnsureOutlook()
    {
        if (_session != null)
            return _session;

        // Once it has failed, say so immediately for the rest of the run rather than
        // paying for a fresh attempt - and a fresh error in the log - on every file.
        if (_outlookFailure != null)
            throw new InvalidOperationException(_outlookFailure);

        // The check runs before Create, because afterwards an OUTLOOK process always exists,
        // whether this run started it or attached to it.
        var wasRunning = Com.ProcessIds("OUTLOOK").Count > 0;

        try
        {
            _outlook = Com.Create("Outlook.Application")
                ?? throw new COMException("Outlook.Application isn't registered.");
            _session = _outlook.Session;
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            ForgetOutlook();

            // Said plainly once, not restated per file.
            _outlookFailure = "Outlook didn't start, so .msg files can't be converted. Check that classic Outlook (not the new Outlook) opens normally " +
                              $"and has an email account set up, then try again. (0x{e.HResult:X8})";
            _log(LogLevel.Error, _outlookFailure);

            // The failure is recorded before the throw, so every later .msg file fails at once
            // with the same message.
            throw new InvalidOperationException(_outlookFailure, e);
        }

        // This is set only after a successful start. A failed start leaves it false, so
        // CloseOutlook never quits a session it didn't get.
        _outlookStartedByUs = !wasRunning;
        _log(LogLevel.Info, wasRunning
            ? "Attached to the running Outlook (will leave it open)."
            : "Started Outlook in the background (will close it when done).");
        return _session;
    }

    /// <summary>
    /// Reaches the Word the user already has open, or starts one, and silences its
    /// dialogs so none can stall the run.
    /// </summary>
    private object EnsureWord()
    {
        if (_documents != null)
            return _documents;

        // Word counts as started by this run only if a new WINWORD process appears,
        // compared by process id rather than just "is there a Word process".
        var running = Com.ProcessIds("WINWORD");
        try
        {
            _word = Com.Create("Word.Application")
                ?? throw new ConverterUnavailableException("Microsoft Word isn't installed on this PC.");
            // Word counts as started here only if a process id shows up that wasn't in the list
            // taken before Create. With one WINWORD running before and two after, this is true.
            // With the same single id before and after, Create attached to the user's Word, so it
            // stays false.
            _wordStartedByUs = Com.ProcessIds("WINWORD").Except(running).Any();

            // Only a Word this run started is hidden. The user's own Word keeps its visibility.
            if (_wordStartedByUs)
                _word.Visible = false;

            // Silence it before any document is touched, and restore what was there
            // before in CloseWord.
            try
            {
                // The earlier alert level is read on its own. If that read fails, null means
                // CloseWord leaves DisplayAlerts as it is instead of writing back a guess.
                _wordPriorAlerts = (int)_word.DisplayAlerts;
            }
            catch (Exception) { _wordPriorAlerts = null; }

            // This has to happen before the first Documents.Open, so a conversion prompt can't
            // wait on an invisible Word.
            _word.DisplayAlerts = WdAlertsNone;

            _documents = _word.Documents;
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            // A half-built Word is released. Unlike Outlook, no failure is stored, so the next
            // file tries again.
            ForgetWord();
            throw new ConverterUnavailableException(
                $"Word didn't start. Check that Word opens normally, then try again. ({e.Message})", e);
        }

        _log(LogLevel.Info, _wordStartedByUs
            ? "Started Word in the background (will close it when done)."
            : "Attached to the running Word (will leave it open).");
        return _documents;
    }

    public void Dispose()
    {
        // Word closes before Outlook, and Collect runs last, so references released in the closes
        // are actually freed.
        CloseWord();
        CloseOutlook();
        Com.Collect();
    }

    private void CloseWord()
    {
        if (_word == null) return;
        try
        {
            int open = 0;
            try { open = (int)_documents!.Count; }
            catch (Exception) { /* count unavailable - treated as none open */ }

            // A Word this run started is quit only when no documents are open. If the user opened
            // one in it during the run, it is made visible and left running so their work isn't
            // closed underneath them. An unreadable count falls back to zero, which means quit.
            if (_wordStartedByUs && open == 0)
            {
                // Quit without saving, so no "Save changes?" prompt can block an
                // invisible Word.
                _word.Quit(SaveChanges: false);
                _log(LogLevel.Info, "Closed the Word this run started.");
            }
            else
            {
                // Hand back what we touched, and leave it open.
                if (_wordPriorAlerts != null)
                    _word.DisplayAlerts = _wordPriorAlerts.Value;
                if (_wordStartedByUs)
                    _word.Visible = true;
                _log(LogLevel.Info, "Left Word open.");
            }
        }
        catch (Exception e)
        {
            _log(LogLevel.Warn, "Error while closing Word: " + e.Message);
        }
        finally { ForgetWord(); }
    }

    private void CloseOutlook()
    {
        if (_outlook == null) return;
        try
        {
            // Only the Outlook this run started is quit, and only once its explorer
            // windows are gone.
            if (_outlookStartedByUs)
            {
                int open = 0;
                try
                {
                    dynamic explorers = _outlook.Explorers;
                    open = (int)explorers.Count;
                    Com.Release(explorers);
                }
                catch (Exception) { /* count unavailable - treated as none open */ }

                // An explorer window the user opened during the run keeps Outlook alive. A count
                // that can't be read is taken as zero.
                if (open == 0)
                {
                    _outlook.Quit();
                    _log(LogLevel.Info, "Closed the Outlook this run started.");
                }
                else
                    _log(LogLevel.Info, "Outlook was opened during the run; left it open.");
            }
        }
        catch (Exception e)
        {
            _log(LogLevel.Warn, "Error while closing Outlook: " + e.Message);
        }
        finally { ForgetOutlook(); }
    }

    private void ForgetOutlook()
    {
        Com.Release(_session);
        Com.Release(_outlook);
        _session = null;
        _outlook = null;
    }

    private void ForgetWord()
    {
        Com.Release(_documents);
        Com.Release(_word);
        _documents = null;
        _word = null;
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        // A temporary file that can't be cleaned up just lingers and needs no report.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
