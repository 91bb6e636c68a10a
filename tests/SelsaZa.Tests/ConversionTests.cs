using System.Runtime.InteropServices;
using SelsaZa.App.Office;
using SelsaZa.Core.Batch;
using SelsaZa.Core.Logging;
using SelsaZa.OfficeStandIns;

namespace SelsaZa.Tests;

/// <summary>The batch loop with the real OfficeEmailConverter, driving the Office stand-ins.</summary>
public sealed class ConversionTests : IDisposable
{
    private readonly TempFolder _mail = new();
    private readonly List<string> _log = [];

    public ConversionTests() => ComRegistry.Register();

    public void Dispose() => _mail.Dispose();

    /// <summary>
    /// Builds the runner the way the app does, but with no progress reporting. When stopped is
    /// true, the token is cancelled from the start, and every log entry is collected in _log.
    /// </summary>
    private BatchResult Run(string? output = null, bool replace = false, string? msgBlocker = null, bool stopped = false)
    {
        void Log(LogLevel level, string message) => _log.Add($"{level}: {message}");
        return new BatchRunner(() => new OfficeEmailConverter(Log, msgBlocker), Log)
            .Run(new BatchRequest(_mail.Path, true, output, replace), null, new CancellationToken(stopped));
    }

    private string InMail(string relative) => Path.Combine(_mail.Path, relative);

    [Fact]
    public void Eml_and_msg_become_pdfs_beside_them_and_mirrored_under_a_separate_folder()
    {
        _mail.Write("a.eml", Fixtures.Eml("Alpha subject", "First body"));
        Fixtures.WriteMsg(InMail("sub/b.msg"), "Beta subject", "Second body");
        using var output = new TempFolder();

        // The second run writes to a separate folder that has no PDFs yet, so both emails convert
        // again and sub/b.msg is mirrored as sub/b.pdf.
        Assert.Equal(2, Run().Converted);
        Assert.Equal(2, Run(output.Path).Converted);

        foreach (var folder in new[] { _mail.Path, output.Path })
        {
            Assert.Contains("Subject:AlphasubjectFirstbody", Fixtures.PdfText(Path.Combine(folder, "a.pdf")));
            Assert.Contains("Subject:BetasubjectSecondbody", Fixtures.PdfText(Path.Combine(folder, "sub", "b.pdf")));
        }
    }

    [Fact]
    public void Existing_pdf_is_skipped_unless_replacing_and_two_emails_for_one_pdf_get_a_numbered_name()
    {
        _mail.Write("a.eml", Fixtures.Eml("Alpha", "From the eml"));
        var pdf = _mail.Write("a.pdf", "older");

        // Without replace, a PDF already at the target counts as skipped and is left untouched.
        var skipped = Run();
        Assert.Equal((0, 1), (skipped.Converted, skipped.Skipped));
        Assert.Equal("older", File.ReadAllText(pdf));

        Fixtures.WriteMsg(InMail("a.msg"), "Alpha", "From the msg");
        // With replace, a.eml comes first and overwrites a.pdf; a.msg maps to the same a.pdf, so
        // it is numbered from two and reported as renamed.
        var replaced = Run(replace: true);
        Assert.Equal(2, replaced.Converted);
        Assert.Contains("Fromtheeml", Fixtures.PdfText(pdf));
        Assert.Contains("Fromthemsg", Fixtures.PdfText(InMail("a (2).pdf")));
        Assert.Equal([new RenamedOutput(InMail("a.msg"), InMail("a (2).pdf"))], replaced.Renamed);
    }

    [Fact]
    public void Damaged_eml_and_msg_fail_with_their_reasons_while_the_others_convert()
    {
        _mail.Write("bad.eml", "");
        _mail.Write("bad.msg", "not a compound file");
        _mail.Write("good.eml", Fixtures.Eml("Good", "Fine"));

        var result = Run();

        Assert.Equal(1, result.Converted);
        Assert.Equal([InMail("bad.eml"), InMail("bad.msg")], result.Failures.Select(f => f.SourcePath));
        Assert.StartsWith("This .eml file couldn't be read as an email.", result.Failures[0].Reason);
        Assert.StartsWith("Outlook couldn't open this .msg file.", result.Failures[1].Reason);
        Assert.False(File.Exists(InMail("bad.pdf")));
    }

    [Fact]
    public void Without_word_the_run_is_aborted_and_nothing_is_written()
    {
        // With only Outlook registered, the Word ProgID resolves to nothing, so the run aborts
        // before any email and both count as not started.
        ComRegistry.Register(typeof(OutlookApplication));
        _mail.Write("a.eml", Fixtures.Eml("A", "a"));
        _mail.Write("b.eml", Fixtures.Eml("B", "b"));

        var result = Run();

        Assert.Equal("Microsoft Word isn't installed on this PC.", result.AbortReason);
        Assert.Equal(2, result.NotStarted);
        Assert.Empty(Directory.GetFiles(_mail.Path, "*.pdf"));
    }

    [Fact]
    public void A_msg_blocker_refuses_only_the_msg_files()
    {
        _mail.Write("a.eml", Fixtures.Eml("A", "a"));
        Fixtures.WriteMsg(InMail("b.msg"), "B", "b");

        // The blocker text becomes the .msg file's failure reason, while the .eml still converts.
        var result = Run(msgBlocker: "Classic Outlook is needed.");

        Assert.Equal(1, result.Converted);
        Assert.Equal([new FileFailure(InMail("b.msg"), "Classic Outlook is needed.")], result.Failures);
    }

    [Fact]
    public void A_stop_before_the_run_leaves_every_email_not_started()
    {
        _mail.Write("a.eml", Fixtures.Eml("A", "a"));
        _mail.Write("b.eml", Fixtures.Eml("B", "b"));

        // The token is already cancelled, so the run stops before the first email.
        var result = Run(stopped: true);

        Assert.True(result.Stopped);
        Assert.Equal(2, result.NotStarted);
        Assert.Empty(Directory.GetFiles(_mail.Path, "*.pdf"));
    }

    [Fact]
    public void Only_rpc_failures_and_released_objects_count_as_a_server_that_is_gone()
    {
        Assert.True(Com.IsServerGone(new COMException("gone", unchecked((int)0x800706BA))));
        Assert.True(Com.IsServerGone(new InvalidComObjectException()));
        // E_FAIL is not in the RPC list, and the IOException fails even with an RPC HResult
        // because only a COMException's HResult is checked.
        Assert.False(Com.IsServerGone(new COMException("rejected", unchecked((int)0x80004005))));
        Assert.False(Com.IsServerGone(new IOException("x", unchecked((int)0x800706BA))));
    }
}
