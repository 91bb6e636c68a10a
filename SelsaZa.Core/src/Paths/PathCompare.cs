/*
 * Compares paths ignoring case, surrounding whitespace and trailing separators; blank input never
 * matches, even another blank.
 */
using System;

namespace SelsaZa.Core.Paths
{
    public static class PathCompare
    {
        public static bool Same(string a, string b)
        {
            if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                return false;
            return TrimSeparators(a).Equals(TrimSeparators(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only trailing separators go, so C:\ becomes C:.
        /// </summary>
        internal static string TrimSeparators(string path) => path.Trim().TrimEnd('\\', '/');
    }
}
