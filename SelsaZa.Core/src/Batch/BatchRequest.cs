namespace SelsaZa.Core.Batch;

/// <summary>
/// What to convert and where to put it - everything a run needs that is not progress
/// reporting or cancellation.
///
/// OutputFolder is the folder the user entered (null or blank for "next to each email");
/// the per-email output path is resolved from it and the input folder inside the loop,
/// because resolution is per file.
/// </summary>
public sealed record BatchRequest(
    string InputFolder,
    bool IncludeSubfolders,
    string? OutputFolder,
    bool ReplaceExisting);
