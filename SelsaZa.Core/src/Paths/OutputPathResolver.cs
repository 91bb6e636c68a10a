/*
 * Maps a source e-mail path to the path of its PDF. Resolve swaps the extension, then either keeps
 * the PDF beside the source or rebuilds the source's folder under an output root, using
 * RelativeSubPath to find how deep it sits below the input root. Split and Join accept both
 * separator kinds so mixed paths survive, and NextFreeName adds numbered suffixes when a caller's
 * existence check says a name is taken.
 */
using System;
using System.IO;

namespace SelsaZa.Core.Paths
{
    /// <summary>Works out where the PDF for a converted e-mail file goes.</summary>
    public static class OutputPathResolver
    {
        public static string Resolve(string sourceFile, string outputRoot, string inputRoot)
        {
            var (directory, fileName) = Split(sourceFile);
            var pdfName = ChangeExtensionToPdf(fileName);
            // An empty output root means the PDF goes beside the source.
            if (string.IsNullOrWhiteSpace(outputRoot))
                return Join(directory, pdfName);

            // E.g. source C:\in\a\b\x.msg, input C:\in and output D:\out give a\b, so
            // D:\out\a\b\x.pdf; a source outside the input root lands directly in D:\out.
            var subPath = RelativeSubPath(directory, inputRoot);
            return Join(subPath.Length > 0 ? Join(outputRoot, subPath) : outputRoot, pdfName);
        }

        /// <summary>The part of <paramref name="childPath"/> below <paramref name="rootPath"/>, or "" when it is not below it.</summary>
        public static string RelativeSubPath(string childPath, string rootPath)
        {
            if (string.IsNullOrWhiteSpace(rootPath))
                return "";

            var child = PathCompare.TrimSeparators(childPath);
            var root = PathCompare.TrimSeparators(rootPath);
            if (child.Equals(root, StringComparison.OrdinalIgnoreCase))
                return "";

            foreach (var separator in new[] { '\\', '/' })
            {
                // Appending the separator stops C:\inbox from matching the root C:\in.
                if (child.StartsWith(root + separator, StringComparison.OrdinalIgnoreCase))
                    return child.Substring(root.Length + 1);
            }
            return "";
        }

        /// <summary>Returns <paramref name="path"/>, or "name (2).ext", "name (3).ext"... when it is taken.</summary>
        public static string NextFreeName(string path, Func<string, bool> exists)
        {
            if (!exists(path))
                return path;

            var (directory, fileName) = Split(path);
            var dot = fileName.LastIndexOf('.');
            var stem = dot > 0 ? fileName.Substring(0, dot) : fileName;
            var extension = dot > 0 ? fileName.Substring(dot) : "";
            // Tries suffixes 2 through 999; if a.pdf is taken, a (2).pdf is tried next.
            for (var number = 2; number < 1000; number++)
            {
                var candidate = Join(directory, $"{stem} ({number}){extension}");
                if (!exists(candidate))
                    return candidate;
            }
            throw new IOException("Could not find a free filename for '" + path + "' after 999 attempts.");
        }

        public static string ChangeExtensionToPdf(string fileName)
        {
            var dot = fileName.LastIndexOf('.');
            // A name whose only dot is its first character, like .eml, becomes .eml.pdf.
            return (dot > 0 ? fileName.Substring(0, dot) : fileName) + ".pdf";
        }

        /// <summary>Splits a path into its directory and file name, accepting either separator.</summary>
        public static (string Directory, string FileName) Split(string path)
        {
            var separator = path.LastIndexOfAny(new[] { '\\', '/' });
            if (separator >= 0)
                return (path.Substring(0, separator), path.Substring(separator + 1));
            return ("", path);
        }

        /// <summary>Joins with the separator the directory already uses.</summary>
        public static string Join(string directory, string relative)
        {
            if (directory.Length == 0)
                return relative;

            // Prefers a backslash if present, else a forward slash, else the platform separator;
            // relative is then rewritten to match.
            var separator = directory.Contains('\\') ? '\\' : directory.Contains('/') ? '/' : Path.DirectorySeparatorChar;
            relative = separator == '\\' ? relative.Replace('/', '\\') : relative.Replace('\\', '/');
            return directory.TrimEnd('\\', '/') + separator + relative;
        }
    }
}
