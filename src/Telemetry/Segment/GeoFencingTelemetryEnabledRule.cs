/*
 * Decides whether telemetry may be sent. It fetches the Segment project settings for the write key
 * from the Segment CDN, reads the API host that Segment reports, and checks that host against the
 * one expected for the configured geofence region. The answer is cached in IMemoryCache for one
 * hour under one fixed key, so the lookup runs at most once an hour per cache, whatever region
 * later callers pass. Any failure to fetch or parse the settings gives an empty host, which blocks
 * sending. When the caller cancels, the cancellation is thrown and nothing is cached.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.Telemetry.Segment;

internal class GeoFencingTelemetryEnabledRule : ITelemetryEnabledRule
{
    /// <summary>
    /// Keys match case-insensitively. A region is allowed when the reported host contains the
    /// mapped text; for example, region "eu" looks for "in.eu". Regions not listed here impose no
    /// limit.
    /// </summary>
    private static readonly Dictionary<string, string> RegionHostMapping = new(StringComparer.OrdinalIgnoreCase)
    {
        { "EEA", "in.eu" },
        { "EU", "in.eu" },
        { "USA", "api.segment" },
        { "US", "api.segment" },
        { "Australia", "in.au" },
        { "au", "in.au" }
    };

    private readonly string _writeKey;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IMemoryCache _cache;
    private readonly ILogger<GeoFencingTelemetryEnabledRule> _logger;

    public GeoFencingTelemetryEnabledRule(
        IHttpClientFactory httpClientFactory,
        IOptions<SegmentTelemetryOptions> telemetryOptions,
        IMemoryCache cache,
        ILogger<GeoFencingTelemetryEnabledRule> logger)
    {
        _writeKey = telemetryOptions.Value.ApplicationKey ?? string.Empty;
        _httpClientFactory = httpClientFactory;
        _cache = cache;
        _logger = logger;
    }

    public virtual async Task<bool> IsEnabledAsync(TelemetryEnabledContext context, CancellationToken cancellationToken = default)
    {
        // With no write key there is no project to look up, so this rule never blocks, and the
        // decision rests on the other checks.
        if (string.IsNullOrEmpty(_writeKey))
        {
            return true;
        }

        return await _cache.GetOrCreateAsync(
            "segment-geofence",
            async entry =>
        {
            entry.SetAbsoluteExpiration(TimeSpan.FromHours(1));

            // An empty region, or the literal "N/A", means no geofence applies. That true result
            // is cached for the hour like any other answer.
            if (string.IsNullOrEmpty(context.GeoFenceRegion) || context.GeoFenceRegion == "N/A")
            {
                return true;
            }

            var apiHostFromCdn = await GetApiHostFromSegmentSettingsAsync(cancellationToken);
            if (string.IsNullOrEmpty(apiHostFromCdn))
            {
                return false;
            }

            return IsHostAllowed(apiHostFromCdn, context.GeoFenceRegion);
        });
    }

    private async Task<string> GetApiHostFromSegmentSettingsAsync(CancellationToken cancellationToken)
    {
        HttpClient httpClient = _httpClientFactory.CreateClient();
        string cdnUrl = $"https://cdn.segment.com/v1/projects/{_writeKey}/settings";
        HttpResponseMessage response;
        try
        {
            response = await httpClient.GetAsync(cdnUrl, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or OperationCanceledException
            && !cancellationToken.IsCancellationRequested)
        {
            _logger.LogSegmentApiRequestError(cdnUrl, ex.Message);
            return string.Empty;
        }

        // Returns an empty host if unable to retrieve settings
        if (response.IsSuccessStatusCode)
        {
            var content = await response.Content.ReadAsStringAsync(cancellationToken);

            try
            {
                JsonElement root = JsonDocument.Parse(content).RootElement;
                // Expects the path integrations, then "Segment.io", then apiHost. A missing
                // property throws KeyNotFoundException and a non-string value throws
                // InvalidOperationException; both are logged and produce an empty host.
                return root.GetProperty("integrations").GetProperty("Segment.io").GetProperty("apiHost").GetString()
                    ?? string.Empty;
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException)
            {
                _logger.LogSegmentApiResponseStructureError(cdnUrl, ex.Message);
            }
        }
        else
        {
            _logger.LogSegmentApiRetrievalFailure(cdnUrl, response.StatusCode, response.ReasonPhrase);
        }

        return string.Empty;
    }

    /// <summary>
    /// Example: region "US" with reported host "api.segment.io/v1" contains "api.segment" and is
    /// allowed. Region "EU" with the same host is blocked. An unmapped region such as "Canada" is
    /// always allowed.
    /// </summary>
    private bool IsHostAllowed(string apiHostFromCdn, string geoFenceRegion) =>
        !RegionHostMapping.TryGetValue(geoFenceRegion, out var allowedHost) || apiHostFromCdn.Contains(allowedHost);
}
