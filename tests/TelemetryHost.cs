/*
 * Builds a service provider the way an application would and captures both kinds of outgoing
 * traffic. Settings requests made through IHttpClientFactory are answered in process by CdnHandler
 * and recorded in CdnRequests. Batches are POSTed to an HttpListener on a free loopback port, and
 * their messages are gathered into Messages. The constructor lets a test choose the settings body,
 * status, host environment and option overrides, and the tracker and frontend provider are then
 * resolved from one scope.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EPiServer.DependencyInjection;
using EPiServer.Telemetry;
using EPiServer.Telemetry.Segment;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Internal;

namespace SegmentTelemetry.Tests;

/// <summary>
/// Joins the library as an application does. The CDN settings request is answered from the test's
/// own JSON, and what the tracker sends is read at a listener on 127.0.0.1.
/// </summary>
internal sealed class TelemetryHost : IDisposable
{
    /// <summary>
    /// Settings bodies whose Segment.io apiHost names the US or the EU event host; GeoFencingTests
    /// pass them to allow or block a region.
    /// </summary>
    public const string UsSettings = """{"integrations":{"Segment.io":{"apiHost":"api.segment.io/v1"}}}""";
    public const string EuSettings = """{"integrations":{"Segment.io":{"apiHost":"events.in.eu.segment.io/v1"}}}""";

    private readonly HttpListener _listener = new();
    private readonly ServiceProvider _provider;
    private readonly IServiceScope _scope;

    public TelemetryHost(
        Action<SegmentTelemetryOptions>? configure = null,
        string cdnSettings = UsSettings,
        HttpStatusCode cdnStatus = HttpStatusCode.OK,
        string environmentName = "Production",
        Action<IServiceCollection>? registerFirst = null)
    {
        // Binding port 0 lets the OS pick a free port. The port is released again so HttpListener
        // can take it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string apiHost = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/v1";
        port.Stop();
        // HttpListener prefixes must end with a slash, and the batch URL apiHost + "/b" falls
        // under this prefix.
        _listener.Prefixes.Add(apiHost + "/");
        _listener.Start();
        // Listening runs in the background for the host's lifetime and ends when Dispose closes
        // the listener.
        _ = ListenAsync();

        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<IHostEnvironment>(new HostingEnvironment { EnvironmentName = environmentName });
        services.AddMemoryCache();
        services.AddHttpClient();
        // Every client made by the factory gets CdnHandler as its primary handler, so settings
        // requests never leave the process.
        services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(
            () => new CdnHandler(this, cdnStatus, cdnSettings)));
        // Runs before AddSegmentTelemetry so tests can see how the library treats services that
        // are already registered.
        registerFirst?.Invoke(services);
        services.AddSegmentTelemetry(options =>
        {
            options.ApplicationKey = "key";
            options.EnvironmentId = "env";
            options.OrganizationId = "org";
            options.OrganizationName = "Acme";
            options.MasterCustomerId = "site1";
            options.InstanceName = "web1";
            options.ApiHost = apiHost;
            // FlushAt 1 with the synchronized dispatcher makes each message POST before the
            // tracking call returns, so tests can read Messages straight away.
            options.FlushAt = 1;
            options.UseSynchronizedDispatcher = true;
            // Applied last so that a test's overrides replace these defaults.
            configure?.Invoke(options);
        });
        _provider = services.BuildServiceProvider(validateScopes: true);
        _scope = _provider.CreateScope();
    }

    public List<JsonNode> Messages { get; } = new();

    public List<Uri> CdnRequests { get; } = new();

    public IServiceProvider Services => _scope.ServiceProvider;

    public ITelemetryTracker Tracker => Services.GetRequiredService<ITelemetryTracker>();

    public ITelemetryFrontendConfigurationProvider Frontend =>
        Services.GetRequiredService<ITelemetryFrontendConfigurationProvider>();

    public ValueTask TrackAsync() =>
        Tracker.TrackAsync("Page Viewed", new TelemetryTrackingOptions { UserId = "u1" }, CancellationToken.None);

    public void Dispose()
    {
        _scope.Dispose();
        _provider.Dispose();
        _listener.Close();
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream);
            JsonNode body = JsonNode.Parse(await reader.ReadToEndAsync())!;
            // Locked because the loop runs on the thread pool while test code reads the same list.
            lock (Messages)
            {
                Messages.AddRange(body["batch"]!.AsArray()!);
            }

            // The response is closed only after the messages are stored, so the sender's POST
            // returns only once Messages already holds them.
            context.Response.Close();
        }
    }

    private sealed class CdnHandler(TelemetryHost host, HttpStatusCode status, string settings) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            host.CdnRequests.Add(request.RequestUri!);
            return Task.FromResult(new HttpResponseMessage(status) { Content = new StringContent(settings) });
        }
    }
}
