namespace SelsaZa.Core.Batch;

/// <summary>
/// "X of N - Converted / Skipped / Failed" for a progress bar. Reported before each
/// file with Index == position in the file list, and once more at the end with
/// Index == the number of emails that were handled.
///
/// The aggregate counts are carried on each report, so a handler that receives a report
/// late still sees the numbers as they were when it was sent.
/// </summary>
public sealed record BatchProgress(int Index, int Total, string CurrentFile, int Converted, int Skipped, int Failed);
