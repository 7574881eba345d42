/*
 * Stand-in for Segment's C# analytics client, which no package registry here serves. Each track,
 * identify and group call becomes a message that waits in the storage provider and carries the
 * user id last identified. The waiting messages are POSTed as one JSON batch to {apiHost}/b, with
 * the write key as the basic-auth user name, once flushAt of them wait and every flushInterval
 * seconds. A failed POST leaves them waiting and never throws to the caller.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Segment.Analytics.Utilities;

namespace Segment.Analytics;

/// <summary>
/// Sends track, identify and group messages to Segment in batches.
/// </summary>
public class Analytics
{
    private static readonly HttpClient HttpClient = new();

    private readonly Configuration _configuration;
    private readonly InMemoryStorageProvider _storage;
    private readonly string _batchUrl;
    private readonly object _flushLock = new();
    private readonly Timer _flushTimer;
    private string? _userId;

    public Analytics(Configuration configuration)
    {
        _configuration = configuration;
        _storage = configuration.StorageProvider;
        string apiHost = configuration.ApiHost.TrimEnd('/');
        _batchUrl = (apiHost.Contains("://") ? apiHost : "https://" + apiHost) + "/b";
        TimeSpan interval = TimeSpan.FromSeconds(configuration.FlushInterval);
        _flushTimer = new Timer(_ => Flush(), null, interval, interval);
    }

    public void Track(string name, Dictionary<string, object> properties) =>
        Enqueue(new Dictionary<string, object> { ["type"] = "track", ["event"] = name, ["properties"] = properties });

    public void Identify(string userId, Dictionary<string, object> traits)
    {
        _userId = userId;
        Enqueue(new Dictionary<string, object> { ["type"] = "identify", ["traits"] = traits });
    }

    public void Group(string groupId, Dictionary<string, object> traits) =>
        Enqueue(new Dictionary<string, object> { ["type"] = "group", ["groupId"] = groupId, ["traits"] = traits });

    private void Enqueue(Dictionary<string, object> message)
    {
        if (_userId != null)
        {
            message["userId"] = _userId;
        }

        message["messageId"] = Guid.NewGuid().ToString();
        message["timestamp"] = DateTimeOffset.UtcNow;

        if (_storage.Add(message) < _configuration.FlushAt)
        {
            return;
        }

        if (_configuration.UseSynchronizedDispatcher)
        {
            Flush();
        }
        else
        {
            Task.Run(Flush);
        }
    }

    private void Flush()
    {
        if (!_configuration.AutoAddSegmentDestination)
        {
            return;
        }

        lock (_flushLock)
        {
            List<object> batch = _storage.Peek();
            if (batch.Count == 0)
            {
                return;
            }

            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _batchUrl)
                {
                    Content = new StringContent(JsonSerializer.Serialize(new { batch }), Encoding.UTF8, "application/json")
                };
                request.Headers.Authorization = new AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(_configuration.WriteKey + ":")));
                using HttpResponseMessage response = HttpClient.Send(request);
                if (response.IsSuccessStatusCode)
                {
                    _storage.Remove(batch.Count);
                }
            }
            catch (Exception)
            {
                // The messages stay in storage and go with the next flush.
            }
        }
    }
}
