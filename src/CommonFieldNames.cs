/*
 * Shared string constants for the duration and total-duration field names.
 */
namespace ElastiLog;

internal static class CommonFieldNames
{
    public const string Duration = "duration";
    public const string TotalDuration = "durationTotal";
}
