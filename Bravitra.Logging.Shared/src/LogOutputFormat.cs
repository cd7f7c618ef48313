namespace Bravitra.Logging.Shared;

/// <summary>
/// Defines how log entries should be formatted when written to output
/// </summary>
public enum LogOutputFormat
{
    /// <summary>
    /// Full format with timestamp, level, category, caller, and message
    /// </summary>
    Full,

    /// <summary>
    /// Format without timestamp
    /// </summary>
    NoTimestamp,

    /// <summary>
    /// Format without caller
    /// </summary>
    NoCaller,

    /// <summary>
    /// Minimal format with timestamp, level, and message
    /// </summary>
    Minimal,

    /// <summary>
    /// Message only format
    /// </summary>
    MessageOnly,

    /// <summary>
    /// Format without category
    /// </summary>
    NoCategory,

    /// <summary>
    /// Timestamp and level prefix before the message: "time [LEVEL] message"
    /// </summary>
    Prefix,

    /// <summary>
    /// The message as a paragraph of its own, with the exception (if any) on the lines after it
    /// </summary>
    AsParagraph
}

/// <summary>
/// Status values for appended text; the order is not a severity scale, and Highlighted and OK sit
/// after Critical.
/// </summary>
public enum AppendStatus
{
    Neutral,
    Info,
    Success,
    Warning,
    Error,
    Critical,
    Highlighted,
    OK,
    Faded
}
