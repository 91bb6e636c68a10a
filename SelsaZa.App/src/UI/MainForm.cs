using System.Diagnostics;
using SelsaZa.App.Office;
using SelsaZa.App.Storage;
using SelsaZa.Core.Batch;
using SelsaZa.Core.Folders;

namespace SelsaZa.App.UI;

/// <summary>
/// The window: the ready screen, then the progress of a run with its Stop button, then the run's
/// summary with the way back.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly ReadyView _ready = new();

    public MainForm()
    {
        Text = "Convert emails to PDF";
        Font = Theme.Body;
        BackColor = Theme.Page;
        ClientSize = new Size(900, 760);
        StartPosition = FormStartPosition.CenterScreen;

        _ready.ConvertRequested += async (_, request) =>
        {
            // Whatever the run throws (the folder vanished, say) is told on the ready screen.
            try { await ConvertAsync(request); }
            catch (Exception e)
            {
                ShowView(_ready);
                _ready.ShowProblem("The conversion couldn't run: " + e.Message);
            }
        };
        Controls.Add(_ready);
    }

    /// <summary>
    /// Checks Office first, then runs the batch on an STA thread (as Office needs) while this
    /// window shows its progress, and ends on the summary.
    /// </summary>
    public async Task ConvertAsync(BatchRequest request)
    {
        if (OfficePreflight.WordBlocker() is { } wordBlocker)
        {
            _ready.ShowProblem(wordBlocker);
            return;
        }
        // Outlook is only asked about when the batch holds .msg files; .eml files convert either way.
        var msgBlocker = _ready.CurrentEmails.Any(EmailFiles.IsMsg)
            ? OfficePreflight.MsgBlocker(OfficePreflight.Outlook())
            : null;

        using var log = new RunLogFile();
        log.PruneOldLogs();
        var runner = new BatchRunner(() => new OfficeEmailConverter(log.Write, msgBlocker), log.Write);
        using var stop = new CancellationTokenSource();

        var page = Page("Converting…");
        var bar = new ProgressBar { Width = 760, Height = 22, Margin = new Padding(0, 6, 0, 10) };
        page.Controls.Add(bar);
        var current = Line(page, "Getting ready…", Theme.Body);
        var counts = Line(page, "", Theme.Small, Theme.Muted);
        counts.Margin = new Padding(0, 2, 0, 18);
        var stopButton = Theme.Secondary("Stop");
        stopButton.Click += (_, _) =>
        {
            stop.Cancel();
            stopButton.Enabled = false;
            stopButton.Text = "Stopping after this email…";
        };
        page.Controls.Add(stopButton);

        var progress = new Progress<BatchProgress>(p =>
        {
            // A report can arrive after the run has ended and the summary replaced this page.
            if (page.IsDisposed) return;
            bar.Maximum = Math.Max(p.Total, 1);
            bar.Value = Math.Min(p.Index, bar.Maximum);
            current.Text = p.CurrentFile.Length > 0
                ? $"{p.Index + 1:N0} of {p.Total:N0}: {p.CurrentFile}"
                : $"{p.Index:N0} of {p.Total:N0}";
            counts.Text = $"Converted: {p.Converted:N0}   Skipped: {p.Skipped:N0}   Failed: {p.Failed:N0}";
        });

        var result = await StaThread.Run(() => runner.Run(request, progress, stop.Token));
        ShowSummary(result, log.Path);
    }

    private void ShowSummary(BatchResult result, string logPath)
    {
        var page = Page(result.AbortReason != null ? "The conversion was stopped" : result.Stopped ? "Stopped" : "Done");
        Line(page, $"Converted: {result.Converted:N0}   Skipped: {result.Skipped:N0}   Failed: {result.Failed:N0}"
            + (result.NotStarted > 0 ? $"   Not started: {result.NotStarted:N0}" : ""), Theme.BodyBold);
        if (result.Stopped)
            Line(page, "You stopped the run. The emails it hadn't reached were not converted.", Theme.Body, Theme.Warning);
        if (result.AbortReason is { } reason)
            Line(page, reason, Theme.Body, Theme.Error);

        if (result.Failures.Count > 0)
            Line(page, "Not converted:", Theme.BodyBold).Margin = new Padding(0, 14, 0, 2);
        foreach (var failure in result.Failures)
            Line(page, $"{failure.SourcePath} - {failure.Reason}", Theme.Small, Theme.Error);

        if (result.Renamed.Count > 0)
            Line(page, "Written under another name, so check these by hand:", Theme.BodyBold).Margin = new Padding(0, 14, 0, 2);
        foreach (var renamed in result.Renamed)
            Line(page, $"{renamed.SourcePath} → {renamed.PdfPath}", Theme.Small, Theme.Warning);

        var logLink = Theme.LinkLabel("Log: " + logPath);
        logLink.Margin = new Padding(0, 18, 0, 18);
        logLink.LinkClicked += (_, _) => Process.Start(logPath);
        page.Controls.Add(logLink);

        var back = Theme.Primary("Convert more emails");
        back.Click += (_, _) =>
        {
            ShowView(_ready);
            _ready.Reset();
        };
        page.Controls.Add(back);
    }

    /// <summary>A new page in the ready screen's style, shown in place of the current one.</summary>
    private FlowLayoutPanel Page(string title)
    {
        var view = new Panel { Dock = DockStyle.Fill, BackColor = Theme.Surface, Padding = new Padding(40, 6, 40, 24), AutoScroll = true };
        var page = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Top };
        page.Controls.Add(Theme.Label(title, Theme.Title));
        view.Controls.Add(page);
        ShowView(view);
        return page;
    }

    private static Label Line(FlowLayoutPanel page, string text, Font font, Color? color = null)
    {
        var label = Theme.Label(text, font, color);
        label.MaximumSize = new Size(800, 0);
        page.Controls.Add(label);
        return label;
    }

    private void ShowView(Control view)
    {
        // The ready screen is kept for the next batch; a finished run's pages are not.
        foreach (var old in Controls.OfType<Control>().Where(c => c != _ready && c != view).ToList())
            old.Dispose();
        Controls.Clear();
        Controls.Add(view);
    }
}
