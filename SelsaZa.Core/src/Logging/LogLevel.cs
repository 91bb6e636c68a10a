namespace SelsaZa.Core.Logging;

/// <summary>
/// Levels of the lines passed to the log callback, which the host app supplies.
/// </summary>
public enum LogLevel
{
    Info,
    Warn,
    Error,
    /// <summary>
    /// Success marks a converted email; it is not ranked above Error.
    /// </summary>
    Success,
}
