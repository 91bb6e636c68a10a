using SelsaZa.Core.Folders;
using SelsaZa.Core.Logging;
using SelsaZa.Core.Paths;

namespace SelsaZa.Tests;

public sealed class CoreTests
{
    [Fact]
    public void EmailFiles_finds_msg_and_eml_in_any_case_sorted_with_or_without_subfolders()
    {
        using var folder = new TempFolder();
        var b = folder.Write("b.MSG");
        var a = folder.Write("A.eml");
        var nested = folder.Write("sub/c.Eml");
        folder.Write("notes.txt");
        folder.Write("d.msg.bak");

        // Extensions match in any letter case, and notes.txt and d.msg.bak are left out; with
        // subfolders, sub/c.Eml follows the top-level files.
        Assert.Equal([a, b], EmailFiles.Find(folder.Path, includeSubfolders: false));
        Assert.Equal([a, b, nested], EmailFiles.Find(folder.Path, includeSubfolders: true));
    }

    [Fact]
    public void OutputPathResolver_places_pdfs_beside_mirrored_or_at_the_output_root()
    {
        // A blank output folder counts as none, so the PDF goes beside the email; only the last
        // extension changes, so a.b.msg becomes a.b.pdf.
        Assert.Equal(@"C:\Mail\2024\a.b.pdf", OutputPathResolver.Resolve(@"C:\Mail\2024\a.b.msg", "  ", @"C:\Mail"));
        // The part below the input root, 2024\Q1, is mirrored under the output folder even though
        // it has a trailing backslash.
        Assert.Equal(@"D:\Pdf\2024\Q1\a.pdf", OutputPathResolver.Resolve(@"C:\Mail\2024\Q1\a.eml", @"D:\Pdf\", @"C:\Mail"));
        // "C:\Mail2" is a sibling of the input root, not below it.
        Assert.Equal(@"D:\Pdf\a.pdf", OutputPathResolver.Resolve(@"C:\Mail2\x\a.msg", @"D:\Pdf", @"C:\Mail"));
        Assert.Equal("/out/sub/a.pdf", OutputPathResolver.Resolve("/mail/sub/a.msg", "/out", "/mail/"));
    }

    [Fact]
    public void NextFreeName_numbers_from_two_and_gives_up_after_999()
    {
        var taken = new HashSet<string> { @"C:\Out\a.pdf", @"C:\Out\a (2).pdf" };
        Assert.Equal(@"C:\Out\b.pdf", OutputPathResolver.NextFreeName(@"C:\Out\b.pdf", taken.Contains));
        // a.pdf and a (2).pdf are taken, so numbering moves on to a (3).pdf; b.pdf is free and
        // comes back unchanged.
        Assert.Equal(@"C:\Out\a (3).pdf", OutputPathResolver.NextFreeName(@"C:\Out\a.pdf", taken.Contains));
        Assert.Throws<IOException>(() => OutputPathResolver.NextFreeName(@"C:\Out\a.pdf", _ => true));
    }

    [Fact]
    public void FolderSummary_counts_visible_entries_and_a_missing_folder_is_empty()
    {
        using var folder = new TempFolder();
        folder.Write(".hidden");
        // .hidden is expected not to count, and a missing folder reads as empty instead of
        // throwing.
        Assert.True(FolderSummary.Of(folder.Path).IsEmpty);
        Assert.True(FolderSummary.Of(Path.Combine(folder.Path, "missing")).IsEmpty);

        folder.Write("b.PDF");
        folder.Write("Old/a.pdf");
        var summary = FolderSummary.Of(folder.Path);
        Assert.False(summary.IsEmpty);
        // b.PDF counts as a PDF despite its case; Old/a.pdf lies inside Old, so it adds a folder,
        // not a file.
        Assert.Equal(1, summary.Pdfs);
        Assert.Equal("1 file and 1 folder", summary.Describe());
        // Names sort ignoring case, so b.PDF comes before Old.
        Assert.Equal("b.PDF, Old", summary.Sample());
    }

    [Fact]
    public void LogRetention_keeps_a_log_exactly_at_the_cutoff_and_only_expires_logs()
    {
        var now = new DateTime(2026, 12, 13, 12, 0, 0);
        var files = new[]
        {
            ("at-cutoff.log", now.AddDays(-90)),
            ("old.LOG", now.AddDays(-91)),
            ("old.txt", now.AddDays(-200)),
        };
        // A log exactly 90 days old is kept and one 91 days old expires; old.txt is older but
        // doesn't expire, since only .log files do.
        Assert.Equal(["old.LOG"], LogRetention.ExpiredFiles(files, now));
    }
}
