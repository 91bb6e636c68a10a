/*
 * Formats a timestamped log line with an upper-cased level, and a per-run log file name built from
 * the run's start time.
 */
using System;

namespace SelsaZa.Core.Logging
{
    public static class RunLog
    {
        public static string Line(DateTime at, LogLevel level, string message) =>
            $"[{at:yyyy-MM-dd HH:mm:ss}] [{level.ToString().ToUpperInvariant()}] {message}";

        public static string FileName(DateTime startedAt) => $"Convert-{startedAt:yyyy-MM-dd_HH-mm-ss}.log";
    }
}
