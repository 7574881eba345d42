/*
 * Joins the library as an ASP.NET Core application does: the host hands in IHttpClientFactory and
 * IMemoryCache, AddSegmentTelemetry binds the "Telemetry" section, and then, in a DI scope, one
 * event is tracked, one user identified, and the browser settings printed. Event, UserId and Email
 * come from the configuration, like every Telemetry:* option.
 */
using EPiServer.DependencyInjection;
using EPiServer.Telemetry;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);
builder.Services.AddHttpClient();
builder.Services.AddMemoryCache();
builder.Services.AddSegmentTelemetry(options => builder.Configuration.GetSection("Telemetry").Bind(options));

using IHost host = builder.Build();
using IServiceScope scope = host.Services.CreateScope();
string? userId = builder.Configuration["UserId"];

ITelemetryTracker tracker = scope.ServiceProvider.GetRequiredService<ITelemetryTracker>();
await tracker.TrackAsync(
    builder.Configuration["Event"]!,
    new TelemetryTrackingOptions { UserId = userId },
    CancellationToken.None);
await tracker.IdentifyAsync(
    userId!,
    new TelemetryIdentificationOptions { UserId = userId, Email = builder.Configuration["Email"] });

ITelemetryFrontendConfigurationProvider frontend = scope.ServiceProvider.GetRequiredService<ITelemetryFrontendConfigurationProvider>();
Console.WriteLine((await frontend.GetConfigurationAsync()).ToJsonString());
