/*
 * Drains one stream's ingest channel into batches and stamps each batch with a contiguous range of
 * sequence numbers. It stores the batch in one repository call and then forwards the stored
 * messages to the relay channel. A batch is flushed when it reaches BatchMaxSize or when the
 * per-cycle timer of BatchIntervalMs runs out, whichever comes first. RunAsync loops until the
 * shutdown token is cancelled; other errors are logged and retried after a one-second pause.
 */
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Database;
using SelroLix.Core.Models;
using SelroLix.Core.Telemetry;

namespace SelroLix.Core.Services;

public sealed class BatchWriter
{
    private readonly StreamConfig _config;
    private readonly Channel<IncomingMessage> _inputChannel;
    private readonly Channel<PersistedMessage> _outputChannel;
    private readonly IStreamRepository _repository;
    private readonly SequenceGenerator _sequenceGenerator;
    private readonly IStreamTelemetry _telemetry;
    private readonly ILogger<BatchWriter> _logger;

    public BatchWriter(
        StreamConfig config,
        Channel<IncomingMessage> inputChannel,
        Channel<PersistedMessage> outputChannel,
        IStreamRepository repository,
        SequenceGenerator sequenceGenerator,
        IStreamTelemetry telemetry,
        ILogger<BatchWriter> logger)
    {
        _config = config;
        _inputChannel = inputChannel;
        _outputChannel = outputChannel;
        _repository = repository;
        _sequenceGenerator = sequenceGenerator;
        _telemetry = telemetry;
        _logger = logger;
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The list is reused across cycles and cleared only after a successful write, so a batch
        // whose write throws stays in place and is written again on the next cycle.
        var batch = new List<IncomingMessage>(_config.BatchMaxSize);
        var reader = _inputChannel.Reader;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wait for first message or timeout
                using var batchTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timer starts at the top of each cycle, not at the first message. With
                // BatchMaxSize 100 and BatchIntervalMs 50, a cycle ends after 100 messages or 50
                // ms, whichever comes first. The linked source also cancels when ct does.
                batchTimeoutCts.CancelAfter(_config.BatchIntervalMs);

                try
                {
                    // Read messages until batch is full or timeout
                    while (batch.Count < _config.BatchMaxSize &&
                           !batchTimeoutCts.Token.IsCancellationRequested)
                    {
                        var hasMessage = await reader.WaitToReadAsync(batchTimeoutCts.Token);
                        if (hasMessage && reader.TryRead(out var message))
                        {
                            batch.Add(message);
                        }
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // Batch timeout reached, flush what we have
                }

                // Reached both after the timer fired and after the batch filled; an empty cycle
                // writes nothing and the next cycle starts a fresh timer.
                if (batch.Count > 0)
                {
                    using var activity = _telemetry.StartBatchWriteActivity(batch.Count);
                    await WriteBatchAsync(batch, ct);
                    batch.Clear();
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Graceful shutdown
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Batch writer error for stream {StreamId}", _config.StreamId);
                // During shutdown this delay throws OperationCanceledException out of RunAsync,
                // which the task wrapper in StreamManager treats as expected.
                await Task.Delay(1000, ct); // Backoff before retry
            }
        }
    }

    private async Task WriteBatchAsync(List<IncomingMessage> batch, CancellationToken ct)
    {
        // Get sequence range for the entire batch
        var startSequence = _sequenceGenerator.GetNextBatch(batch.Count);

        // Prepare inserts
        var inserts = new List<MessageInsert>(batch.Count);
        // Sequences are startSequence + i, so with a start of 11 and three messages the rows get
        // 11, 12 and 13, in the order they were read from the channel. A batch written again on a
        // later cycle reserves a fresh range.
        for (int i = 0; i < batch.Count; i++)
        {
            var msg = batch[i];
            inserts.Add(new MessageInsert(
                StreamId: _config.StreamId,
                SequenceNumber: startSequence + i,
                ContentType: msg.ContentType,
                Payload: msg.Payload,
                ReceivedAt: msg.ReceivedAt
            ));
        }

        // Write to database (single transaction)
        var persisted = await _repository.InsertMessageBatchAsync(inserts);

        // Notify relay workers
        foreach (var message in persisted)
        {
            // Messages are forwarded only after the insert returns, so relay workers see only
            // stored messages. WriteAsync waits while the bounded relay channel is full, which in
            // turn stops this writer from draining ingest.
            await _outputChannel.Writer.WriteAsync(message, ct);
        }
    }
}
