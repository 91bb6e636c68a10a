namespace SelsaZa.Core.Batch;

/// <summary>
/// One email that could not be converted and the reason, for the end-of-run summary.
/// </summary>
public sealed record FileFailure(string SourcePath, string Reason);

/// <summary>
/// A PDF that was written under a different name than the email's because another email in
/// the same run wanted the same one - see the renamed list on <see cref="BatchResult"/>.
/// </summary>
public sealed class BatchResult
{
    public int Total { get; internal set; }
    public int Converted { get; internal set; }
    /// <summary>
    /// Counted from the list, so it can never disagree with the entries the summary prints.
    /// </summary>
    public int Failed => Failures.Count;
    /// <summary>
    /// Whatever the loop never reached. Total is set before the loop, so a run stopped by the user
    /// or aborted leaves the remainder here; when no emails were found, Total is 0 and so is this.
    /// </summary>
    public int NotStarted => Total - Converted - Skipped - Failed;
    public int Skipped { get; internal set; }
    public List<FileFailure> Failures { get; } = [];
    public bool Stopped { get; internal set; }

    /// <summary>
    /// Emails whose PDF went to a non-default path because another email in the same run
    /// already wrote the name the resolver picked. The source-to-output 1:1 matching is
    /// broken for these, so they list where each one actually landed.
    /// </summary>
    public List<RenamedOutput> Renamed { get; } = [];

    /// <summary>
    /// Why the run was aborted, e.g. because the converter could not be opened.
    /// Kept out of <see cref="Failures"/> because there is no file to attach it to.
    /// </summary>
    public string? AbortReason { get; internal set; }

    /// <summary>
    /// Total stays 0, so every count and NotStarted read as zero for an aborted result.
    /// </summary>
    public static BatchResult Aborted(string reason) => new() { AbortReason = reason };
}

/// <summary>
/// A PDF that was written under a different name than the email's because another email in
/// the same run wanted the same one.
/// </summary>
public sealed record RenamedOutput(string SourcePath, string PdfPath);
