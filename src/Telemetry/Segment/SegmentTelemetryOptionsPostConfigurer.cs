/*
 * Runs after all Configure delegates and forces Enabled to false when EnvironmentId or
 * OrganizationId is null or empty, or when the host environment is Development. Otherwise it
 * leaves the configured Enabled value unchanged.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace EPiServer.Telemetry.Segment;

internal sealed class SegmentTelemetryOptionsPostConfigurer : IPostConfigureOptions<SegmentTelemetryOptions>
{
    private readonly IHostEnvironment _environment;

    public SegmentTelemetryOptionsPostConfigurer(IHostEnvironment environment)
    {
        _environment = environment;
    }

    public void PostConfigure(string? name, SegmentTelemetryOptions options)
    {
        if (string.IsNullOrEmpty(options.EnvironmentId) || string.IsNullOrEmpty(options.OrganizationId))
        {
            options.Enabled = false;
            return;
        }

        if (_environment.IsDevelopment())
        {
            options.Enabled = false;
        }
    }
}
