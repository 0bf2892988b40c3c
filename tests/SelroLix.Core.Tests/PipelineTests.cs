/*
 * Runs StreamManager end to end against a fresh SQLite file and local HttpListener endpoints. Each
 * pipeline test seeds a stream and its relay configs, builds a manager, initializes it, writes
 * messages into the stream's ingest channel, and polls the stored stats until every message is
 * stored and processed. It then disposes the manager and checks what each endpoint received and
 * which rows landed in messages, relay_attempts and the dead letter table. The telemetry test
 * needs no database and only checks the tags on the started activities.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Noundry.Tuxedo;
using SelroLix.Core.Database;
using SelroLix.Core.Models;
using SelroLix.Core.Services;
using SelroLix.Core.Telemetry;

// Attempt latencies are measured in the pipeline tests, so no other test class runs beside them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelroLix.Core.Tests;

public class PipelineTests
{
    /// <summary>An HTTP endpoint on 127.0.0.1 that records each request and answers respond(requestIndex).</summary>
    private sealed class Endpoint : IDisposable
    {
        /// <summary>
        /// Each Endpoint owns its own listener, bound to the single prefix in Url.
        /// </summary>
        private readonly HttpListener _listener = new();
        public ConcurrentQueue<(string Method, string? ContentType, string? Key, string Body)> Requests { get; } = new();
        /// <summary>
        /// HttpListener prefixes must end in a slash, so the URL keeps its trailing "/".
        /// </summary>
        public string Url { get; } = $"http://127.0.0.1:{FreePort()}/";

        /// <summary>
        /// respond gets the 0-based index of the request and returns the status and delay for it.
        /// For example, index =&gt; (500, index == 0 ? 1500 : 0) answers the first request after
        /// 1.5 s and the later ones at once.
        /// </summary>
        public Endpoint(Func<int, (int Status, int DelayMs)> respond)
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // The accept loop runs until Dispose closes the listener. At that point
            // GetContextAsync throws inside this discarded task.
            _ = Task.Run(async () =>
            {
                for (var index = 0; ; index++)
                {
                    var context = await _listener.GetContextAsync();
                    // The request is recorded as it arrives, before any answer is sent, so
                    // Requests also lists calls whose response the client gave up waiting for.
                    var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
                    Requests.Enqueue((context.Request.HttpMethod, context.Request.ContentType, context.Request.Headers["X-Key"], body));
                    var (status, delayMs) = respond(index);
                    // The reply is sent from a continuation so a delayed answer does not hold up
                    // accepting the next request. With delays, replies can therefore finish out of
                    // arrival order.
                    _ = Task.Delay(delayMs).ContinueWith(_ =>
                    {
                        context.Response.StatusCode = status;
                        context.Response.Close();
                    });
                }
            });
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// Port 0 lets the OS pick an unused port, and stopping the probe frees that port for the
    /// caller to bind or to leave unbound.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// Each manager gets new repositories over the shared connection and its own service provider,
    /// which registers the "RelayClient" named HTTP client.
    /// </summary>
    private static StreamManager NewManager(SqliteConnection db) => new(
        new StreamRepository(db),
        new RelayRepository(db),
        new ServiceCollection().AddHttpClient("RelayClient").Services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        NullLoggerFactory.Instance);

    private static async Task SendAsync(StreamManager manager, string streamId, IEnumerable<string> texts, string contentType = "text/plain")
    {
        // Writing requires the stream to be active in this manager; a disabled stream fails the
        // assertion here.
        Assert.True(manager.TryGetStream(streamId, out var context));
        foreach (var text in texts)
        {
            await context!.IngestChannel.Writer.WriteAsync(new IncomingMessage
            {
                StreamId = streamId, ContentType = contentType, Payload = Encoding.UTF8.GetBytes(text),
                ReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            });
        }
    }

    /// <summary>
    /// Polls every 20 ms for up to 30 s. The count must match exactly and nothing may be
    /// unprocessed, because right after writing no rows exist yet and the unprocessed count would
    /// already be 0.
    /// </summary>
    private static async Task WaitProcessedAsync(SqliteConnection db, string streamId, int count)
    {
        var repository = new StreamRepository(db);
        for (var deadline = Stopwatch.StartNew(); deadline.Elapsed < TimeSpan.FromSeconds(30); await Task.Delay(20))
        {
            var stats = await repository.GetStreamStatsAsync(streamId);
            if (stats!.MessageCount == count && stats.UnprocessedCount == 0) return;
        }
        Assert.Fail($"stream {streamId} did not process {count} messages");
    }

    private static async Task<SqliteConnection> OpenWithStreamAsync(StreamConfig stream, params RelayConfig[] relays)
    {
        // OpenAsync gives every call a new database file, so no two tests share rows.
        var db = await RepositoryTests.OpenAsync();
        await new StreamRepository(db).CreateStreamAsync(stream);
        foreach (var relay in relays) await new RelayRepository(db).CreateRelayConfigAsync(relay);
        return db;
    }

    [Fact]
    public async Task Messages_AreNumberedOnStoredAndRelayedToEveryEnabledEndpoint()
    {
        using var put = new Endpoint(_ => (200, 0));
        using var post = new Endpoint(_ => (204, 0));
        using var disabled = new Endpoint(_ => (200, 0));
        // The stream uses two relay workers and three endpoints: PUT with an X-Key header taken
        // from the Headers JSON, a plain config using the default method, and a disabled one.
        await using var db = await OpenWithStreamAsync(new StreamConfig { StreamId = "s", RelayWorkerCount = 2 },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = put.Url, HttpMethod = "PUT", Headers = """{"X-Key":"k1"}""" },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = post.Url },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = disabled.Url, Enabled = false });
        // The disabled stream "off" is only there to show that InitializeAsync leaves it out.
        await new StreamRepository(db).CreateStreamAsync(new StreamConfig { StreamId = "off", Enabled = false });

        // The first manager stores and relays "a" and "b" and is then disposed. The second
        // manager, reopened on the same file, must carry on numbering at 3.
        var first = NewManager(db);
        await first.InitializeAsync();
        Assert.False(first.TryGetStream("off", out _));
        await SendAsync(first, "s", ["a", "b"]);
        await WaitProcessedAsync(db, "s", 2);
        await first.DisposeAsync();

        var second = NewManager(db);
        await second.InitializeAsync();
        Assert.True(second.TryGetStream("s", out var context));
        // The content type is passed per message, so "c" must reach the endpoints with its own
        // Content-Type.
        await SendAsync(second, "s", ["c"], "text/plain; charset=utf-8");
        await WaitProcessedAsync(db, "s", 3);
        // Disposal must return within 10 s even though it stops the running workers.
        var disposing = Stopwatch.StartNew();
        await second.DisposeAsync();
        Assert.True(disposing.Elapsed < TimeSpan.FromSeconds(10));
        // After disposal the ingest channel is completed, so TryWrite refuses any item.
        Assert.False(context!.IngestChannel.Writer.TryWrite(null!));

        // Sequence numbers run 1, 2, 3 across both manager lifetimes, in message_id order.
        Assert.Equal([(1L, "a"), (2L, "b"), (3L, "c")],
            (await db.QueryAsync<(long, string)>("SELECT sequence_number, CAST(payload AS TEXT) FROM messages ORDER BY message_id")));
        // The bodies are sorted before comparing, because two workers may deliver out of order.
        Assert.Equal(["a", "b", "c"], put.Requests.Select(r => r.Body).Order());
        Assert.All(put.Requests, r => Assert.Equal(("PUT", r.Body == "c" ? "text/plain; charset=utf-8" : "text/plain", "k1"), (r.Method, r.ContentType, r.Key)));
        Assert.Equal(["a", "b", "c"], post.Requests.Select(r => r.Body).Order());
        Assert.All(post.Requests, r => Assert.Equal(("POST", (string?)null), (r.Method, r.Key)));
        Assert.Empty(disabled.Requests);
        // Each message succeeds on its first attempt once per enabled endpoint. That gives three
        // rows answered 200 by the PUT endpoint and three answered 204 by the POST endpoint.
        Assert.Equal([(200L, 3L), (204L, 3L)], await db.QueryAsync<(long, long)>(
            "SELECT response_code, COUNT(*) FROM relay_attempts WHERE success = 1 AND attempt_number = 1 GROUP BY response_code ORDER BY response_code"));
    }

    [Fact]
    public async Task FailedDeliveries_AreRetriedTimedLoggedAndDeadLettered()
    {
        // This endpoint always answers 500, and only its first answer is delayed.
        using var failing = new Endpoint(index => (500, index == 0 ? 1500 : 0));
        // The 2000 ms delay is far past this relay's 100 ms timeout, so its single attempt times
        // out.
        using var slow = new Endpoint(_ => (200, 2000));
        // The port is probed free and never bound, so connecting to it is refused.
        var unreachable = $"http://127.0.0.1:{FreePort()}/";
        await using var db = await OpenWithStreamAsync(new StreamConfig { StreamId = "s" },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = failing.Url, RetryAttempts = 3, RetryBackoffMs = 10 },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = unreachable, RetryAttempts = 2, RetryBackoffMs = 10 },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = slow.Url, RetryAttempts = 1, TimeoutMs = 100 });

        await using (var manager = NewManager(db))
        {
            await manager.InitializeAsync();
            await SendAsync(manager, "s", ["x"]);
            // The assertions below expect a message to count as processed only after every
            // endpoint's retries have ended.
            await WaitProcessedAsync(db, "s", 1);
        }

        // RetryAttempts is the total number of attempts, so 3 gives exactly three requests rather
        // than one plus three retries.
        Assert.Equal(3, failing.Requests.Count);
        var deadLetters = (await new RelayRepository(db).GetDeadLettersAsync("s")).ToDictionary(d => d.EndpointUrl);
        Assert.Equal(3, deadLetters.Count);
        // LastError takes the form "HTTP code: reason phrase", TotalAttempts equals the attempts
        // made, and the dead letter keeps a copy of the payload.
        Assert.Equal(("HTTP 500: Internal Server Error", 3, "x"),
            (deadLetters[failing.Url].LastError, deadLetters[failing.Url].TotalAttempts, Encoding.UTF8.GetString(deadLetters[failing.Url].Payload)));
        Assert.Contains("refused", deadLetters[unreachable].LastError);
        Assert.Equal(2, deadLetters[unreachable].TotalAttempts);
        Assert.NotNull(deadLetters[slow.Url].LastError);

        // Failed attempts are joined to their config so they can be grouped by endpoint URL, kept
        // in the order they were logged.
        var attempts = (await db.QueryAsync<(string Url, long Attempt, long? Code, long Latency, string? Error)>("""
            SELECT c.endpoint_url, a.attempt_number, a.response_code, a.latency_ms, a.error_message
            FROM relay_attempts a JOIN relay_configs c ON c.config_id = a.config_id WHERE a.success = 0
            ORDER BY a.attempt_id
            """)).ToLookup(a => a.Url);
        // Attempt numbers start at 1 and go up by one per retry.
        Assert.Equal([1L, 2L, 3L], attempts[failing.Url].Select(a => a.Attempt));
        Assert.All(attempts[failing.Url], a => Assert.Equal(500, a.Code));
        // The first response takes 1500 ms and the later ones answer at once; each logs its own time.
        var firstLatency = attempts[failing.Url].First().Latency;
        // The lower bound of 1450 ms leaves timer slack under the 1500 ms delay.
        Assert.InRange(firstLatency, 1450, 4000);
        // For example, if the first attempt logs 1520 ms, each later one must fall between 0 and
        // 1020 ms.
        Assert.All(attempts[failing.Url].Skip(1), a => Assert.InRange(a.Latency, 0, firstLatency - 500));
        // A refused connection logs no response code, and its error text is the same one stored as
        // the dead letter's LastError.
        Assert.All(attempts[unreachable], a => Assert.Equal(((long?)null, deadLetters[unreachable].LastError), (a.Code, a.Error)));
        Assert.Equal(2, attempts[unreachable].Count());
        // The logged time must sit near the 100 ms timeout and well below the 2000 ms reply delay.
        Assert.InRange(attempts[slow.Url].Single().Latency, 50, 1900);
    }

    [Fact]
    public async Task OrderedStream_HasOneWorkerAndDeliversInSequenceOrder()
    {
        // Reply delays cycle through 0, 5 and 10 ms, so parallel delivery would be likely to
        // reorder the bodies.
        using var endpoint = new Endpoint(index => (200, index % 3 * 5));
        // OrderingRequired is set while four workers are asked for; only delivery order is
        // checked.
        await using var db = await OpenWithStreamAsync(new StreamConfig { StreamId = "s", OrderingRequired = true, RelayWorkerCount = 4 },
            new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = endpoint.Url });
        var texts = Enumerable.Range(1, 30).Select(i => i.ToString()).ToList();

        await using (var manager = NewManager(db))
        {
            await manager.InitializeAsync();
            await SendAsync(manager, "s", texts);
            await WaitProcessedAsync(db, "s", texts.Count);
        }

        // Unlike the first test, the bodies are compared without sorting, in arrival order.
        Assert.Equal(texts, endpoint.Requests.Select(r => r.Body));
    }

    [Fact]
    public void Telemetry_StartsTaggedActivitiesOnlyWithAnEndpoint()
    {
        // The endpoint is a free local port with nothing listening, plus a JSON headers string;
        // activities still start without a reachable collector.
        using (var telemetry = new StreamTelemetry("traced", $"http://127.0.0.1:{FreePort()}", """{"k":"v"}"""))
        {
            using var batch = telemetry.StartBatchWriteActivity(3);
            Assert.Equal("traced", batch!.GetTagItem("stream.id"));
            // message.count carries the number passed to StartBatchWriteActivity as an int.
            Assert.Equal(3, batch.GetTagItem("message.count"));
            using var relay = telemetry.StartRelayActivity("http://127.0.0.1:1/");
            Assert.Equal("traced", relay!.GetTagItem("stream.id"));
            Assert.Equal("http://127.0.0.1:1/", relay.GetTagItem("endpoint.url"));
        }

        // Without an endpoint both starters return null, and a using statement on a null activity
        // is allowed.
        using var untraced = new StreamTelemetry("untraced", null, null);
        Assert.Null(untraced.StartBatchWriteActivity(1));
        Assert.Null(untraced.StartRelayActivity("http://127.0.0.1:1/"));
    }
}
