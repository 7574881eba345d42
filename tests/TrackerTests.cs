/*
 * Checks the messages the tracker sends. Track properties mix the caller's values with fixed ones,
 * argument checks run even when telemetry is disabled, and identify produces an identify message
 * followed by a group message.
 */
using System.Text.Json.Nodes;
using EPiServer.Telemetry;

namespace SegmentTelemetry.Tests;

public class TrackerTests
{
    /// <summary>
    /// The test expects isOptiUser to be true when the user id's domain matches case-insensitively,
    /// false for a subdomain, and missing when the id has no @.
    /// </summary>
    [Theory]
    [InlineData("jane@EPISERVER.com", ",\"isOptiUser\":true")]
    [InlineData("jane@mail.episerver.com", ",\"isOptiUser\":false")]
    [InlineData("jane", "")]
    public async Task Track_SendsCallerPropertiesWithFixedTraitsWrittenOverThem(string userId, string isOptiUserTrait)
    {
        using var host = new TelemetryHost(options => options.SubProductName = "CMS");

        await host.Tracker.TrackAsync(
            "Page Viewed",
            new TelemetryTrackingOptions { UserId = userId, Properties = { ["plan"] = "gold", ["userId"] = "caller" } },
            CancellationToken.None);

        JsonNode message = Assert.Single(host.Messages);
        Assert.Equal("track", (string)message["type"]!);
        Assert.Equal("Page Viewed", (string)message["event"]!);
        // Caller properties come first and keep their order. The options' userId overwrites the
        // caller's "caller" value in place, and the fixed product, instance and group keys follow.
        Assert.Equal(
            $$"""{"plan":"gold","userId":"{{userId}}","productName":"Orchestrate","subProductName":"CMS","instanceName":"web1"{{isOptiUserTrait}},"groupId":"site1","environmentId":"env","organizationId":"org"}""",
            message["properties"]!.ToJsonString());
    }

    [Fact]
    public async Task Track_BlankEventName_ThrowsEvenWhenDisabled()
    {
        using var host = new TelemetryHost(options => options.Enabled = false);

        // The test expects a blank name to be rejected before the enabled check, so Enabled false
        // still throws.
        await Assert.ThrowsAsync<ArgumentException>(
            () => host.Tracker.TrackAsync(" ", new TelemetryTrackingOptions(), CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task Identify_SendsUserTraitsThenGroupKeyedOnMasterCustomerId()
    {
        using var host = new TelemetryHost();

        await host.Tracker.IdentifyAsync(
            "u1",
            new TelemetryIdentificationOptions { UserId = "u1", Email = "jane@dalnonix.com", FirstName = "Jane", Traits = { ["role"] = "editor" } });

        Assert.Collection(
            host.Messages,
            identify =>
            {
                Assert.Equal("identify", (string)identify["type"]!);
                // The top-level userId comes from the identify call, and the traits fill lastName
                // with an empty string when none is given.
                Assert.Equal("u1", (string)identify["userId"]!);
                Assert.Equal(
                    """{"role":"editor","groupName":"Acme","instanceName":"web1","userId":"u1","email":"jane@dalnonix.com","firstName":"Jane","lastName":"","isOptiUser":true,"groupId":"site1","environmentId":"env","organizationId":"org"}""",
                    identify["traits"]!.ToJsonString());
            },
            group =>
            {
                Assert.Equal("group", (string)group["type"]!);
                // The group message takes MasterCustomerId as its groupId.
                Assert.Equal("site1", (string)group["groupId"]!);
                Assert.Equal(
                    """{"name":"Acme","hasTurnstile":true,"groupId":"site1","environmentId":"env","organizationId":"org"}""",
                    group["traits"]!.ToJsonString());
            });
    }
}
