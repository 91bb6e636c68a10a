/*
 * Picks .log files past a retention period from path and modified-time pairs and a clock that the
 * caller supplies, touching no disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelsaZa.Core.Logging
{
    public static class LogRetention
    {
        public const int Days = 90;

        /// <summary>The .log files older than <paramref name="days"/> days.</summary>
        public static IEnumerable<string> ExpiredFiles(IEnumerable<(string Path, DateTime Modified)> files, DateTime now, int days = Days)
        {
            // A file modified exactly that many days before now is kept, since the test below is
            // strict.
            var cutoff = now.AddDays(-days);
            return files
                .Where(f => f.Path.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && f.Modified < cutoff)
                .Select(f => f.Path);
        }
    }
}
