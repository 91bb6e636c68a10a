/*
 * Runs the real MainForm inside a WinForms message loop and drives it as a user would: it polls
 * the visible text for expected messages and clicks controls found by their captions. Each test
 * first saves AppSettings, which the window loads when it opens. The shared mail folder holds two
 * emails at its top level (a.eml and b.msg) and one in a subfolder, which produces the counts the
 * tests expect.
 */
using System.Runtime.ExceptionServices;
using System.Windows.Forms;
using SelsaZa.App.Storage;
using SelsaZa.App.UI;
using SelsaZa.OfficeStandIns;

namespace SelsaZa.Tests;

/// <summary>The window and the per-user storage, as the program joins them (run under Xvfb).</summary>
public sealed class WindowTests : IDisposable
{
    private readonly TempFolder _mail = new();

    public WindowTests()
    {
        // xUnit builds a new instance for every test, so this registration runs again at the start
        // of each one.
        ComRegistry.Register();
        _mail.Write("a.eml", Fixtures.Eml("Alpha", "First body"));
        Fixtures.WriteMsg(Path.Combine(_mail.Path, "b.msg"), "Beta", "Second body");
        _mail.Write("sub/c.eml", Fixtures.Eml("Gamma", "Third body"));
    }

    public void Dispose() => _mail.Dispose();

    [Fact]
    public void Settings_saved_by_one_run_are_loaded_by_the_next()
    {
        // A fresh AppSettings is saved and read back to check that the values survive a round
        // trip.
        new AppSettings { InputFolder = _mail.Path, SeparateOutput = true, OutputFolder = "/out" }.Save();
        var loaded = AppSettings.Load();
        Assert.Equal((_mail.Path, true, "/out"), (loaded.InputFolder, loaded.SeparateOutput, loaded.OutputFolder));
    }

    [Fact]
    public void Ready_screen_restores_the_folders_counts_the_emails_and_warns_about_an_occupied_output()
    {
        // The output folder gets three top-level files and one subfolder; x.pdf sits inside Old,
        // so only a.pdf and b.pdf count as PDFs.
        using var output = new TempFolder();
        output.Write("a.pdf");
        output.Write("b.pdf");
        output.Write("notes.txt");
        output.Write("Old/x.pdf");
        new AppSettings { InputFolder = _mail.Path, SeparateOutput = true, OutputFolder = output.Path }.Save();

        RunWindow(async form =>
        {
            var text = await Until(form, "Found 2 emails.");
            Assert.Contains("Found 2 emails. 1 more in subfolders.", text);
            Assert.Contains("Include subfolders (1 email)", text);
            Assert.Contains("That folder already has 3 files and 1 folder (2 PDFs): a.pdf, b.pdf, notes.txt and 1 more.", text);
            // Converting stays disabled until the user accepts adding to a folder that already has
            // files.
            Assert.False(Find<Button>(form, "Convert 2 emails").Enabled);

            Find<CheckBox>(form, "Add to it anyway").Checked = true;
            Assert.True(Find<Button>(form, "Convert 2 emails").Enabled);
        });
    }

    [Fact]
    public void Convert_writes_the_pdfs_shows_the_summary_and_goes_back_to_a_fresh_ready_screen()
    {
        // SeparateOutput is left unset here, and the PDFs are expected next to the emails.
        new AppSettings { InputFolder = _mail.Path }.Save();

        RunWindow(async form =>
        {
            await Until(form, "Found 2 emails.");
            Find<Button>(form, "Convert 2 emails").PerformClick();

            var summary = await Until(form, "Convert more emails");
            Assert.Contains("Converted: 2   Skipped: 0   Failed: 0", summary);
            Assert.True(File.Exists(Path.Combine(_mail.Path, "a.pdf")) && File.Exists(Path.Combine(_mail.Path, "b.pdf")));
            // Exactly one log file must be the one whose path the summary shows.
            var log = Assert.Single(Directory.GetFiles(AppFolders.Logs, "*.log"), f => summary.Contains("Log: " + f));
            Assert.Contains("Converted: b.msg -> b.pdf", File.ReadAllText(log));

            // The PDFs written beside the emails must not raise the count, so the fresh ready
            // screen still finds 2 emails.
            Find<Button>(form, "Convert more emails").PerformClick();
            await Until(form, "Found 2 emails.");
        });
    }

    [Fact]
    public void Without_word_convert_shows_why_and_starts_nothing()
    {
        // Only OutlookApplication is registered here, and the test expects the window to report
        // Word as missing.
        ComRegistry.Register(typeof(OutlookApplication));
        new AppSettings { InputFolder = _mail.Path }.Save();

        RunWindow(async form =>
        {
            await Until(form, "Found 2 emails.");
            Find<Button>(form, "Convert 2 emails").PerformClick();

            await Until(form, "Microsoft Word isn't installed. Word makes the PDFs");
            Assert.Empty(Directory.GetFiles(_mail.Path, "*.pdf"));
        });
    }

    /// <summary>Opens the main window and runs <paramref name="whileShown"/> inside its message loop.</summary>
    private static void RunWindow(Func<MainForm, Task> whileShown)
    {
        // Installed before the form is created so that continuations after each await resume on
        // the window's thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using var form = new MainForm();
        Exception? failure = null;
        // Shown fires once the loop is running; closing the form in finally ends Application.Run
        // whether the test passed or not.
        form.Shown += async (_, _) =>
        {
            try { await whileShown(form); }
            catch (Exception e) { failure = e; }
            finally { form.Close(); }
        };
        Application.Run(form);
        // Exceptions from the async handler would not reach the test otherwise, so the failure is
        // rethrown here with its original stack trace.
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Waits for the window to show <paramref name="wanted"/> and returns all its text.</summary>
    private static async Task<string> Until(Control form, string wanted)
    {
        // Polls every 50 ms for up to 20 seconds, about 400 checks, before giving up.
        for (var waited = 0; waited < 20_000; waited += 50)
        {
            var text = Text(form);
            if (text.Contains(wanted)) return text;
            await Task.Delay(50);
        }
        throw new TimeoutException($"The window never showed '{wanted}':\n{Text(form)}");
    }

    /// <summary>
    /// Walks the tree depth first and collects only visible controls, each control's own text
    /// followed by its children's.
    /// </summary>
    private static string Text(Control control) =>
        string.Join("\n", control.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Text + "\n" + Text(c)));

    /// <summary>
    /// Looks for a direct child with exactly that text before descending into each child in turn.
    /// </summary>
    private static T Find<T>(Control control, string text) where T : Control =>
        control.Controls.OfType<T>().FirstOrDefault(c => c.Text == text)
        ?? control.Controls.Cast<Control>().Select(c => Find<T>(c, text)).First(found => found != null);
}
