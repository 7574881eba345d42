/*
 * Drives the geo fence through the CDN settings that TelemetryHost's handler serves. Each test
 * asserts whether the tracked message reaches the listener and how many settings requests were
 * made.
 */
using System.Net;

namespace SegmentTelemetry.Tests;

public class GeoFencingTests
{
    [Fact]
    public async Task RegionWhoseHostTheCdnReports_IsAllowed_AndTheAnswerIsCached()
    {
        // Region "eu" with settings naming the EU host passes, and two tracks make only one CDN
        // request because the first answer is reused.
        using var host = new TelemetryHost(options => options.GeoFenceRegion = "eu", TelemetryHost.EuSettings);

        await host.TrackAsync();
        await host.TrackAsync();

        Assert.Equal(2, host.Messages.Count);
        Assert.Equal("https://cdn.segment.com/v1/projects/key/settings", Assert.Single(host.CdnRequests).ToString());
    }

    /// <summary>
    /// With region "US", no row reports the US host: an EU host, a server error, no apiHost, a
    /// non-string apiHost, or a body that is not JSON.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.OK, TelemetryHost.EuSettings)]
    [InlineData(HttpStatusCode.InternalServerError, TelemetryHost.UsSettings)]
    [InlineData(HttpStatusCode.OK, """{"integrations":{"Segment.io":{}}}""")]
    [InlineData(HttpStatusCode.OK, """{"integrations":{"Segment.io":{"apiHost":1}}}""")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task CdnAnswerWithoutTheRegionsHost_Blocks(HttpStatusCode status, string settings)
    {
        using var host = new TelemetryHost(options => options.GeoFenceRegion = "US", settings, status);

        await host.TrackAsync();

        Assert.Empty(host.Messages);
        Assert.Equal("{}", (await host.Frontend.GetConfigurationAsync()).ToJsonString());
    }

    /// <summary>
    /// An empty or "N/A" region, or an empty write key, sends without asking the CDN. "Canada" asks
    /// once and is still sent.
    /// </summary>
    [Theory]
    [InlineData("Canada", "key", 1)]
    [InlineData("", "key", 0)]
    [InlineData("N/A", "key", 0)]
    [InlineData("US", "", 0)]
    public async Task UnmappedOrEmptyRegionOrEmptyWriteKey_NeverBlocks(string region, string writeKey, int cdnRequests)
    {
        using var host = new TelemetryHost(
            options =>
            {
                options.GeoFenceRegion = region;
                options.ApplicationKey = writeKey;
            },
            TelemetryHost.EuSettings);

        await host.TrackAsync();

        Assert.Single(host.Messages);
        Assert.Equal(cdnRequests, host.CdnRequests.Count);
    }
}
