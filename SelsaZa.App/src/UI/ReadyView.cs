using SelsaZa.App.Storage;
using SelsaZa.Core.Batch;
using SelsaZa.Core.Folders;
using SelsaZa.Core.Paths;

namespace SelsaZa.App.UI;

/// <summary>
/// The normal screen: pick a folder of emails, say where its PDFs should go, press Convert.
/// A field that refuses to be empty would be cruel here - for most users the honest choice is
/// plain "next to each email", and a required answer just makes them invent one.
/// </summary>
internal sealed class ReadyView : UserControl
{
    private readonly TextBox _input;
    private readonly Label _found;
    private readonly CheckBox _subfolders;
    private readonly RadioButton _beside;
    private readonly RadioButton _separate;
    private readonly TextBox _output;
    private readonly Button _browseOutput;
    private readonly Label _outputWarning;
    private readonly CheckBox _addAnyway;
    private readonly CheckBox _replace;
    private readonly Label _problem;
    private readonly Button _convert;

    /// <summary>
    /// Raised only after the folder, the PDF destination and the consent to an occupied folder have
    /// been checked again at click time. The output in the request is null whenever PDFs go beside
    /// the emails.
    /// </summary>
    public event EventHandler<BatchRequest>? ConvertRequested;

    public ReadyView()
    {
        Dock = DockStyle.Fill;
        BackColor = Theme.Surface;
        Padding = new Padding(40, 6, 40, 24);
        AutoScroll = true;

        // Dropping a folder anywhere on this screen is the quickest way to pick the emails one.
        AllowDrop = true;

        var page = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoSize = true,
            Dock = DockStyle.Top,
        };
        page.Controls.Add(Theme.Label("Convert emails to PDF", Theme.Title));

        var intro = Theme.Label(
            "Pick a folder of saved emails (.msg or .eml). Each email becomes a PDF with exactly the " +
            "same name, made by Outlook and Word on this PC. Nothing is sent anywhere.",
            Theme.Body, Theme.Muted);
        intro.MaximumSize = new Size(760, 0);
        intro.Margin = new Padding(0, 4, 0, 18);
        page.Controls.Add(intro);

        // Step 1 - where the emails are.
        page.Controls.Add(StepHeading("1", "Emails"));
        _input = PathBox("Folder with the emails");
        var inputBrowse = Theme.Secondary("Browse…");
        inputBrowse.Click += (_, _) => BrowseInput();
        page.Controls.Add(Row(_input, inputBrowse));

        _found = Theme.Label("Choose a folder, or drag one onto this window.", Theme.Small, Theme.Muted);
        _found.Margin = Indent(2);
        page.Controls.Add(_found);

        _subfolders = Check("Include subfolders");
        _subfolders.Margin = Indent(2, 18);
        page.Controls.Add(_subfolders);

        // Step 2 - where the PDFs go.
        page.Controls.Add(StepHeading("2", "PDFs"));

        _beside = new RadioButton { Text = "Next to each email", AutoSize = true, Checked = true, Margin = Indent(2) };
        _separate = new RadioButton
        {
            Text = "In a separate folder (subfolders are recreated inside it)",
            AutoSize = true,
            Margin = Indent(2)
        };
        // Mnemonics are off so an ampersand in the label text shows as written rather than
        // becoming a shortcut.
        _beside.UseMnemonic = _separate.UseMnemonic = false;
        page.Controls.Add(_beside);
        page.Controls.Add(_separate);

        _output = PathBox("Folder for the PDFs");
        _browseOutput = Theme.Secondary("Browse…");
        _browseOutput.Click += (_, _) => BrowseOutput();
        var outputRow = Row(_output, _browseOutput);
        outputRow.Margin = new Padding(52, 2, 0, 2);
        page.Controls.Add(outputRow);

        _outputWarning = Theme.Label("", Theme.Body, Theme.Warning);
        _outputWarning.MaximumSize = new Size(700, 0);
        _outputWarning.Margin = new Padding(52, 4, 0, 0);
        page.Controls.Add(_outputWarning);

        _addAnyway = Check("Add to it anyway");
        _addAnyway.Margin = new Padding(52, 2, 0, 0);
        page.Controls.Add(_addAnyway);

        _replace = Check("Replace PDFs that already exist (otherwise those emails are skipped)");
        _replace.Margin = new Padding(0, 18, 0, 2);
        page.Controls.Add(_replace);

        // Attachments are left out of the PDFs, so say so.
        var notAttachments = Theme.Label(
            "Attachments aren't included. Each PDF is the message itself, with a list of its attachment names.",
            Theme.Small, Theme.Muted);
        notAttachments.Margin = new Padding(0, 2, 0, 18);
        page.Controls.Add(notAttachments);

        _problem = Theme.Label("", Theme.Body, Theme.Error);
        _problem.MaximumSize = new Size(760, 0);
        _problem.Margin = new Padding(0, 0, 0, 10);
        page.Controls.Add(_problem);

        _convert = Theme.Primary("Convert");
        _convert.Click += (_, _) => RequestConvert();
        page.Controls.Add(_convert);

        var version = Theme.Label(
            "Version " + Application.ProductVersion, Theme.Small, Theme.Muted);
        version.Margin = new Padding(0, 24, 0, 0);
        page.Controls.Add(version);

        Controls.Add(page);

        _input.Leave += (_, _) => InputChanged();
        // Pressing Enter is a natural way to end typing a path.
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; InputChanged(); } };
        _output.Leave += (_, _) => OutputChanged();
        _output.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; OutputChanged(); } };

        _subfolders.CheckedChanged += (_, _) => UpdateState();
        // Only the beside button needs a handler: the two radios share a container, so switching
        // either way raises this event, and the output summary must be worked out again for the
        // new mode.
        _beside.CheckedChanged += (_, _) => OutputChanged();
        _addAnyway.CheckedChanged += (_, _) => UpdateState();

        // The drag only checks that what is over the window is a single folder; everything else
        // is deferred to the drop.
        DragEnter += (_, e) =>
            e.Effect = DroppedFolder(e) is null ? DragDropEffects.None : DragDropEffects.Copy;

        DragDrop += (_, e) =>
        {
            var folder = DroppedFolder(e);
            if (folder is null) return;
            _input.Text = folder;
            InputChanged();
        };

        // The saved input folder is restored only if it still exists, so a stale path never opens
        // on a "doesn't exist" error.
        var settings = AppSettings.Load();

        if (settings.InputFolder is { } input && Directory.Exists(input))
            _input.Text = input;
        _separate.Checked = settings.SeparateOutput;
        _output.Text = settings.OutputFolder ?? "";

        // Runs input first so OutputChanged can compare the output against the restored input
        // folder.
        InputChanged();
        OutputChanged();
    }

    /// <summary>
    /// Consents are cleared between batches, so "replace" and "add anyway" must be ticked again for
    /// every run.
    /// </summary>
    public void Reset()
    {
        _replace.Checked = false;
        _addAnyway.Checked = false;
        InputChanged();
        OutputChanged();
    }

    public void ShowProblem(string text)
    {
        _problem.Text = text;
    }

    // --- State -----------------------------------------------------------------------------------

    private string InputFolder => Normalize(_input.Text);
    /// <summary>
    /// Both folder getters normalize on every read, so every comparison sees the same cleaned path
    /// that the user typed.
    /// </summary>
    private string OutputFolder => Normalize(_output.Text);

    // The expensive part is enumerating, so it's kept off the UI thread and only what the latest
    // keystroke asked for is looked at when it finishes.
    private int _scanVersion;
    private bool _scanning;

    private List<string> _allEmails = [];
    private int _topLevelCount;
    private FolderSummary _outputSummary = FolderSummary.Empty;

    /// <summary>The emails that a batch would convert, given the current folder and settings.</summary>
    public IEnumerable<string> CurrentEmails =>
        _subfolders.Checked ? _allEmails : _allEmails.Where(f => PathCompare.Same(Path.GetDirectoryName(f), InputFolder));

    /// <summary>
    /// Both counts come from the same scan, so flipping the subfolder box needs no new scan.
    /// </summary>
    private int CurrentEmailCount => _subfolders.Checked ? _allEmails.Count : _topLevelCount;

    private void InputChanged()
    {
        var folder = InputFolder;
        // Each edit bumps the version, and a scan that finishes with an older number is thrown
        // away. A slow scan of a large folder then can't overwrite the result for a folder picked
        // after it.
        var version = ++_scanVersion;

        // The old results are cleared straight away, so Convert can't act on the previous folder's
        // emails while the new scan runs.
        _allEmails = [];
        _topLevelCount = 0;
        _problem.Text = "";

        if (folder.Length == 0)
        {
            _found.Text = "Choose a folder, or drag one onto this window.";
            _found.ForeColor = Theme.Muted;
            _scanning = false;
            UpdateState();
            return;
        }

        if (!Directory.Exists(folder))
        {
            _found.Text = "That folder doesn't exist.";
            _found.ForeColor = Theme.Error;
            _scanning = false;
            UpdateState();
            return;
        }

        _scanning = true;
        _found.Text = "Looking for emails…";
        _found.ForeColor = Theme.Muted;
        UpdateState();

        _ = Task.Run(() =>
        {
            // One pass over the folder, so the full list and the top-level count always
            // describe the same contents.
            var all = EmailFiles.Find(folder, true);
            var topLevel = all.Count(f => PathCompare.Same(Path.GetDirectoryName(f), folder));
            return (all, topLevel);
        }).ContinueWith(t =>
        {
            // The user may have moved on, or closed the window, while this was running.
            if (IsDisposed || version != _scanVersion) return;

            _scanning = false;
            if (t.IsFaulted)
            {
                _found.Text = "Couldn't read that folder: " + t.Exception?.GetBaseException().Message;
                _found.ForeColor = Theme.Error;
            }
            else
            {
                (_allEmails, _topLevelCount) = t.Result;
            }
            UpdateState();
        }, TaskScheduler.FromCurrentSynchronizationContext());
    }

    private void OutputChanged()
    {
        var output = OutputFolder;
        // A separate folder that is the input folder itself gets no warning, because
        // RequestConvert treats it as "beside each email".
        _outputSummary = _separate.Checked && output.Length > 0 && !PathCompare.Same(output, InputFolder)
            ? FolderSummary.Of(output)
            : FolderSummary.Empty;

        // Changing the folder asks the question again rather than carrying the old answer over.
        _addAnyway.Checked = false;
        UpdateState();
    }

    private void UpdateState()
    {
        var count = CurrentEmailCount;
        var hiddenInSubfolders = _allEmails.Count - _topLevelCount;

        // An error from the folder check or a failed scan stays on screen instead of being
        // replaced by a count of zero.
        if (!_scanning && _found.ForeColor != Theme.Error && InputFolder.Length > 0)
        {
            _found.ForeColor = count > 0 ? Theme.Text : Theme.Warning;
            _found.Text = count > 0
                ? "Found " + FolderSummary.Plural(count, "email") + "."
                : "No .msg or .eml files in this folder.";

            if (!_subfolders.Checked && hiddenInSubfolders > 0)
                _found.Text += $" {hiddenInSubfolders:N0} more in subfolders.";
        }

        _subfolders.Text = hiddenInSubfolders > 0 && !_subfolders.Checked
            ? "Include subfolders (" + FolderSummary.Plural(hiddenInSubfolders, "email") + ")"
            : "Include subfolders";

        _output.Enabled = _browseOutput.Enabled = _separate.Checked;

        var showWarning = !_outputSummary.IsEmpty;
        _outputWarning.Visible = _addAnyway.Visible = showWarning;
        if (showWarning)
        {
            _outputWarning.Text =
                "⚠ That folder already has " + _outputSummary.Describe() +
                (_outputSummary.Pdfs > 0 ? " (" + FolderSummary.Plural(_outputSummary.Pdfs, "PDF") + ")" : "") +
                ": " + _outputSummary.Sample() +
                ". Mixing two batches in one folder makes PDFs hard to match to emails.";
        }

        var outputOk = !_separate.Checked || OutputFolder.Length > 0;
        // While a scan is running Convert stays disabled even if an earlier count is above zero,
        // so a half-known folder can't be sent.
        _convert.Enabled = !_scanning && count > 0 && outputOk && (!showWarning || _addAnyway.Checked);
        _convert.Text = count > 0 ? "Convert " + FolderSummary.Plural(count, "email") : "Convert";
    }

    // --- Converting ------------------------------------------------------------------------------

    private void RequestConvert()
    {
        _problem.Text = "";

        var input = InputFolder;
        if (!Directory.Exists(input))
        {
            _problem.Text = "The emails folder doesn't exist any more.";
            return;
        }

        string? output = null;
        if (_separate.Checked)
        {
            // GetFullPath throws on malformed text, for example stray characters or a path that is
            // too long. Catching only those types turns them into a message, and any other failure
            // still propagates.
            try { output = Path.GetFullPath(OutputFolder); }
            catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
            {
                _problem.Text = "The PDF folder isn't a valid folder path.";
                return;
            }

            // Pointing PDFs back at the input folder is just "beside each email", said the long way.
            if (PathCompare.Same(output, input)) output = null;

            // The folder is checked again at click time, since files may have arrived after the
            // warning was worked out.
            if (output is not null && !_addAnyway.Checked && !FolderSummary.Of(output).IsEmpty)
            {
                // The user changed their mind after seeing the warning. Ask it fresh rather than
                // carrying a consent for a folder that may no longer be the one that was warned about.
                OutputChanged();
                return;
            }
        }

        new AppSettings
        {
            InputFolder = input,
            SeparateOutput = _separate.Checked,
            OutputFolder = _separate.Checked ? OutputFolder : _output.Text,
        }.Save();

        ConvertRequested?.Invoke(this, new BatchRequest(
            Path.GetFullPath(input), _subfolders.Checked, output, _replace.Checked));
    }

    // --- Picking and dropping folders ------------------------------------------------------------

    private void BrowseInput()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Folder with the emails",
            ShowNewFolderButton = false,
        };
        if (Directory.Exists(InputFolder)) dialog.SelectedPath = InputFolder;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _input.Text = dialog.SelectedPath;
        InputChanged();
    }

    private void BrowseOutput()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Folder for the PDFs",
            ShowNewFolderButton = true, // making a folder is often why someone browses here
        };
        if (Directory.Exists(OutputFolder)) dialog.SelectedPath = OutputFolder;
        else if (Directory.Exists(InputFolder)) dialog.SelectedPath = InputFolder;
        if (dialog.ShowDialog(this) != DialogResult.OK) return;

        _output.Text = dialog.SelectedPath;
        OutputChanged();
    }

    /// <summary>
    /// Only a drop of exactly one existing directory counts. Several items, or a single file, give
    /// null and refuse the drop.
    /// </summary>
    private static string? DroppedFolder(DragEventArgs e) =>
        e.Data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths && Directory.Exists(paths[0])
            ? paths[0]
            : null;

    // --- Layout and styling helpers --------------------------------------------------------------

    // People paste folder paths with quotes around them (what "Copy as path" produces), and the
    // Directory checks fail on that - which reads as "the folder doesn't exist" when their copy
    // plainly does. Environment variables are accepted too, for the same reason.
    private static string Normalize(string text)
    {
        var path = text.Trim();
        // The loop peels off nested or repeated quote pairs, so ""C:\x"" becomes C:\x.
        while (path.Length >= 2 &&
               ((path[0] == '"' && path[^1] == '"') || (path[0] == '\'' && path[^1] == '\'')))
        {
            path = path[1..^1].Trim();
        }

        path = Environment.ExpandEnvironmentVariables(path);
        // Paths of three characters or fewer keep their trailing slash, so a drive root like "C:\"
        // stays a root and isn't shortened to the drive-relative "C:".
        if (path.Length > 3)
            path = path.TrimEnd('\\', '/');
        return path.Trim();
    }

    private static Control StepHeading(string number, string text)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(0, 6, 0, 4),
        };
        var badge = Theme.Label(number, Theme.BodyBold, Color.White);
        badge.BackColor = Theme.Navy;
        badge.AutoSize = false;
        badge.Size = new Size(26, 26);
        badge.TextAlign = ContentAlignment.MiddleCenter;
        badge.Margin = new Padding(0, 0, 10, 0);
        row.Controls.Add(badge);
        var label = Theme.Label(text, Theme.BodyBold);
        label.Margin = new Padding(0, 3, 0, 0);
        row.Controls.Add(label);
        return row;
    }

    private static TextBox PathBox(string accessibleName) => new()
    {
        Font = Theme.Body,
        Width = 540,
        Margin = new Padding(0, 4, 10, 0),
        AccessibleName = accessibleName,
    };

    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Margin = new Padding(36, 2, 0, 2), // indented under its heading
        };
        row.Controls.AddRange(controls);
        return row;
    }

    private static CheckBox Check(string text)
    {
        var box = new CheckBox { Text = text, AutoSize = true };
        box.UseMnemonic = false;
        box.Font = Theme.Body;
        return box;
    }

    /// <summary>
    /// The 36-pixel left margin lines these controls up under the step heading's text.
    /// </summary>
    private static Padding Indent(int top = 0, int bottom = 0) => new(36, top, 0, bottom);
}
