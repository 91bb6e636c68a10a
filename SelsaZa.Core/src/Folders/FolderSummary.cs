using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelsaZa.Core.Folders
{
    /// <summary>What a folder already holds, for the warning about mixing two batches in one folder.</summary>
    public sealed class FolderSummary
    {
        public static readonly FolderSummary Empty = new(0, 0, 0, []);

        private readonly int _files;
        private readonly int _folders;
        private readonly List<string> _names;

        private FolderSummary(int files, int pdfs, int folders, List<string> names)
        {
            _files = files;
            Pdfs = pdfs;
            _folders = folders;
            _names = names;
        }

        public int Pdfs { get; }
        public bool IsEmpty => _files == 0 && _folders == 0;

        /// <summary>"1 email", "2 emails", "1,234 emails".</summary>
        public static string Plural(int count, string noun) => $"{count:N0} {noun}{(count == 1 ? "" : "s")}";

        /// <summary>A folder that is missing or can't be read is <see cref="Empty"/>.</summary>
        public static FolderSummary Of(string folder)
        {
            try
            {
                if (!Directory.Exists(folder))
                    return Empty;
                // Default EnumerationOptions skip hidden and system entries, as EmailFiles does.
                var files = Directory.EnumerateFiles(folder, "*", new EnumerationOptions()).ToList();
                var names = Directory.EnumerateFileSystemEntries(folder, "*", new EnumerationOptions())
                    .Select(entry => Path.GetFileName(entry)).ToList();
                names.Sort(StringComparer.OrdinalIgnoreCase);
                return new FolderSummary(files.Count, files.Count(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)),
                    EmailFiles.CountSubfolders(folder), names);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return Empty;
            }
        }

        /// <summary>"3 files and 1 folder", "1 file", "2 folders".</summary>
        public string Describe()
        {
            var parts = new List<string>();
            if (_files > 0) parts.Add(Plural(_files, "file"));
            if (_folders > 0) parts.Add(Plural(_folders, "folder"));
            return string.Join(" and ", parts);
        }

        /// <summary>A few of the real names, files and folders alike: "a.pdf, b.pdf, Old and 1 more".</summary>
        public string Sample()
        {
            const int shown = 3;
            var sample = string.Join(", ", _names.Take(shown));
            return _names.Count > shown ? $"{sample} and {_names.Count - shown:N0} more" : sample;
        }
    }
}
