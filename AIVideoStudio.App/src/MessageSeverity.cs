/*
 * Severity levels for user-facing messages, ordered from informational up to error.
 */
namespace AIVideoStudio.App;

public enum MessageSeverity
{
    Informational,
    Success,
    Warning,
    Error
}
