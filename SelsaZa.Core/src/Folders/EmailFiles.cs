/*
 * Recognises .msg and .eml files by extension, ignoring case, finds them under a folder,
 * optionally recursing, and counts a folder's immediate subfolders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelsaZa.Core.Folders
{
    public static class EmailFiles
    {
        public static bool IsEmail(string path) => IsMsg(path) || IsEml(path);

        public static bool IsMsg(string path) => path.EndsWith(".msg", StringComparison.OrdinalIgnoreCase);

        public static bool IsEml(string path) => path.EndsWith(".eml", StringComparison.OrdinalIgnoreCase);

        public static List<string> Find(string folder, bool includeSubfolders)
        {
            var options = new EnumerationOptions { RecurseSubdirectories = includeSubfolders };
            var files = Directory.EnumerateFiles(folder, "*", options).Where(IsEmail).ToList();
            // Sorting ignores case, so the result order does not depend on enumeration order.
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>
        /// Default EnumerationOptions do not recurse, so only direct subfolders are counted.
        /// </summary>
        public static int CountSubfolders(string folder) =>
            Directory.EnumerateDirectories(folder, "*", new EnumerationOptions()).Count();
    }
}
