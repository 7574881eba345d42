/*
 * LoggerMessage-based warning methods for the geofencing rule, one per failure when reading
 * Segment project settings: the request throwing (event 101), the body lacking the expected JSON
 * shape (102), and a non-success status (103). Each one logs the settings URL together with either
 * the exception message or the status code and reason phrase.
 */
using System.Net;
using Microsoft.Extensions.Logging;

namespace EPiServer.Telemetry.Segment;

internal static partial class GeoFencingTelemetryEnabledRuleLoggerExtensions
{
    [LoggerMessage(
        EventId = 101,
        Level = LogLevel.Warning,
        Message = "Segment API request encountered an error at '{cdnUrl}'. Exception: {exceptionMessage}")]
    public static partial void LogSegmentApiRequestError(
        this ILogger logger,
        string cdnUrl,
        string exceptionMessage);

    [LoggerMessage(
        EventId = 102,
        Level = LogLevel.Warning,
        Message = "Segment API response structure is incorrect for '{cdnUrl}'. Exception: {exceptionMessage}")]
    public static partial void LogSegmentApiResponseStructureError(
        this ILogger logger,
        string cdnUrl,
        string exceptionMessage);

    [LoggerMessage(
        EventId = 103,
        Level = LogLevel.Warning,
        Message = "Failed to retrieve '{cdnUrl}'. Status code: {statusCode}, Reason: {reasonPhrase}")]
    public static partial void LogSegmentApiRetrievalFailure(
        this ILogger logger,
        string cdnUrl,
        HttpStatusCode statusCode,
        string? reasonPhrase);
}
