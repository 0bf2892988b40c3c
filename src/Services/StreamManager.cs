/*
 * Builds and owns the running pipeline for every active stream. Each stream gets an ingest
 * channel, a relay channel, a sequence generator and telemetry, plus one BatchWriter task and one
 * or more RelayWorker tasks that share those channels. InitializeAsync loads all active streams
 * from the repository, and the resulting contexts are exposed through TryGetStream and
 * GetAllStreams. DisposeAsync cancels the shared shutdown token, completes the channels, waits for
 * the tasks and then disposes telemetry.
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Database;
using SelroLix.Core.Models;
using SelroLix.Core.Telemetry;

namespace SelroLix.Core.Services;

public sealed class StreamManager : IAsyncDisposable
{
    private readonly ConcurrentDictionary<string, StreamContext> _streams = new();
    private readonly IStreamRepository _streamRepository;
    private readonly IRelayRepository _relayRepository;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILoggerFactory _loggerFactory;
    private readonly ILogger<StreamManager> _logger;

    /// <summary>
    /// Every background task of every stream is collected here so DisposeAsync can wait on all of
    /// them.
    /// </summary>
    private readonly ConcurrentBag<Task> _backgroundTasks = new();
    private readonly CancellationTokenSource _shutdownCts = new();

    public StreamManager(
        IStreamRepository streamRepository,
        IRelayRepository relayRepository,
        IHttpClientFactory httpClientFactory,
        ILoggerFactory loggerFactory)
    {
        _streamRepository = streamRepository;
        _relayRepository = relayRepository;
        _httpClientFactory = httpClientFactory;
        _loggerFactory = loggerFactory;
        _logger = loggerFactory.CreateLogger<StreamManager>();
    }

    public async Task InitializeAsync(CancellationToken ct = default)
    {
        var streams = await _streamRepository.GetAllActiveStreamsAsync();

        foreach (var config in streams)
        {
            await LoadStreamAsync(config);
        }

        _logger.LogInformation("Loaded {Count} active streams", _streams.Count);
    }

    /// <summary>
    /// Starts the stream's tasks before registering its context, so the context becomes visible
    /// only once its writer and workers are running. FullMode Wait on the ingest channel makes
    /// writers wait for room instead of dropping messages, and several writers and readers are
    /// allowed.
    /// </summary>
    private async Task LoadStreamAsync(StreamConfig config)
    {
        // Create channels
        var ingestChannel = Channel.CreateBounded<IncomingMessage>(new BoundedChannelOptions(config.ChannelCapacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleWriter = false,
            SingleReader = false
        });

        // The relay channel holds half the ingest capacity, rounded down by integer division, so
        // 1000 gives 500. A slow relay side fills it, stalls the BatchWriter and then pushes back
        // on ingest writers.
        var relayChannel = Channel.CreateBounded<PersistedMessage>(new BoundedChannelOptions(config.ChannelCapacity / 2)
        {
            FullMode = BoundedChannelFullMode.Wait
        });

        // Initialize sequence generator from DB
        var sequenceGenerator = new SequenceGenerator(
            await _streamRepository.GetNextSequenceAsync(config.StreamId) - 1);

        // Telemetry
        var telemetry = new StreamTelemetry(
            config.StreamId,
            config.OtelEndpoint,
            config.OtelHeaders);

        // The generator is seeded with the repository's next sequence minus one, so the first
        // reserved number equals that next sequence: if the store reports 101, the first batch
        // starts at 101.
        var context = new StreamContext
        {
            Config = config,
            IngestChannel = ingestChannel,
            RelayChannel = relayChannel,
            SequenceGenerator = sequenceGenerator,
            Telemetry = telemetry
        };

        // Every task of every stream observes this one token, so cancelling it stops all streams
        // at once.
        var ct = _shutdownCts.Token;

        // Start BatchWriter
        var batchWriter = new BatchWriter(
            config,
            ingestChannel,
            relayChannel,
            _streamRepository,
            sequenceGenerator,
            telemetry,
            _loggerFactory.CreateLogger<BatchWriter>());

        // The wrapper logs an unexpected crash instead of leaving the task faulted, and swallows
        // OperationCanceledException once shutdown has begun.
        var writerTask = Task.Run(async () =>
        {
            try
            {
                await batchWriter.RunAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Expected during shutdown
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "BatchWriter for stream {StreamId} failed unexpectedly", config.StreamId);
            }
        }, ct);
        _backgroundTasks.Add(writerTask);

        // Start RelayWorkers
        var workerCount = config.OrderingRequired ? 1 : config.RelayWorkerCount;
        // Streams that require ordering get a single relay worker, since several readers would
        // deliver messages concurrently and out of order; otherwise RelayWorkerCount workers share
        // the relay channel.
        for (int i = 0; i < workerCount; i++)
        {
            // Each worker gets its own client from the named RelayClient registration.
            var relayWorker = new RelayWorker(
                config,
                relayChannel,
                _relayRepository,
                _streamRepository,
                telemetry,
                _httpClientFactory.CreateClient("RelayClient"),
                _loggerFactory.CreateLogger<RelayWorker>());

            var workerTask = Task.Run(async () =>
            {
                try
                {
                    await relayWorker.RunAsync(ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Expected during shutdown
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "RelayWorker for stream {StreamId} failed unexpectedly", config.StreamId);
                }
            }, ct);
            _backgroundTasks.Add(workerTask);
        }

        // The indexer overwrites any earlier context stored under the same stream id.
        _streams[config.StreamId] = context;

        _logger.LogInformation("Stream {StreamId} loaded and running", config.StreamId);
    }

    public bool TryGetStream(string streamId, out StreamContext? context)
    {
        return _streams.TryGetValue(streamId, out context);
    }

    public IEnumerable<KeyValuePair<string, StreamContext>> GetAllStreams()
    {
        // ToArray returns a snapshot, so callers can enumerate it while streams are added.
        return _streams.ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        _logger.LogInformation("Shutting down StreamManager...");

        // Cancelling first stops the loops. Completing the writers then ends ReadAllAsync for
        // relay workers and makes further writes to the channels fail.
        await _shutdownCts.CancelAsync();

        // Complete all channels
        foreach (var context in _streams.Values)
        {
            context.IngestChannel.Writer.Complete();
            context.RelayChannel.Writer.Complete();
        }

        // Wait for background tasks with timeout
        var tasks = _backgroundTasks.ToArray();
        if (tasks.Length > 0)
        {
            _logger.LogInformation("Waiting for {Count} background tasks to complete...", tasks.Length);

            // Tasks are awaited concurrently, each for up to 30 seconds, so this wait lasts about
            // 30 seconds at most. A timeout counts as incomplete and a cancellation counts as
            // complete.
            var allTasksComplete = await Task.WhenAll(
                tasks.Select(async t =>
                {
                    try
                    {
                        await t.WaitAsync(TimeSpan.FromSeconds(30));
                        return true;
                    }
                    catch (TimeoutException)
                    {
                        return false;
                    }
                    catch (OperationCanceledException)
                    {
                        return true; // Expected during cancellation
                    }
                })
            );

            var completedCount = allTasksComplete.Count(x => x);
            if (completedCount < tasks.Length)
            {
                _logger.LogWarning("{Count} background tasks did not complete within timeout", tasks.Length - completedCount);
            }
        }

        // Dispose telemetry
        foreach (var context in _streams.Values)
        {
            // Telemetry is disposed only after the wait, so tasks that finish within it still have
            // a live activity source.
            context.Telemetry.Dispose();
        }

        _streams.Clear();
        _shutdownCts.Dispose();

        _logger.LogInformation("StreamManager shutdown complete");
    }
}

public sealed class StreamContext
{
    public required StreamConfig Config { get; init; }
    public required Channel<IncomingMessage> IngestChannel { get; init; }
    public required Channel<PersistedMessage> RelayChannel { get; init; }
    public required SequenceGenerator SequenceGenerator { get; init; }
    public required IStreamTelemetry Telemetry { get; init; }
    /// <summary>
    /// The counters are plain public fields rather than properties, so they can be passed by ref,
    /// for example to Interlocked methods.
    /// </summary>
    public long TotalMessagesReceived;
    public long TotalMessagesRelayed;
}
