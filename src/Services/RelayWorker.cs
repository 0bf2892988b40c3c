/*
 * Consumes stored messages from a stream's relay channel and delivers each one to every relay
 * endpoint configured for the stream. Each delivery is an HTTP request, retried up to
 * RetryAttempts times with a per-attempt timeout and linear backoff. Every attempt is logged
 * through the relay repository, and a delivery that never succeeds is written to the dead-letter
 * store. Once all endpoints have been handled, the message is marked processed in the stream
 * repository.
 */
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Database;
using SelroLix.Core.Models;
using SelroLix.Core.Telemetry;

namespace SelroLix.Core.Services;

public sealed class RelayWorker
{
    private readonly StreamConfig _config;
    private readonly Channel<PersistedMessage> _inputChannel;
    private readonly IRelayRepository _relayRepository;
    private readonly IStreamRepository _streamRepository;
    private readonly IStreamTelemetry _telemetry;
    private readonly HttpClient _httpClient;
    private readonly ILogger<RelayWorker> _logger;

    public RelayWorker(
        StreamConfig config,
        Channel<PersistedMessage> inputChannel,
        IRelayRepository relayRepository,
        IStreamRepository streamRepository,
        IStreamTelemetry telemetry,
        HttpClient httpClient,
        ILogger<RelayWorker> logger)
    {
        _config = config;
        _inputChannel = inputChannel;
        _relayRepository = relayRepository;
        _streamRepository = streamRepository;
        _telemetry = telemetry;
        _httpClient = httpClient;
        _logger = logger;
    }

    /// <summary>
    /// Runs until the channel is completed and drained or ct is cancelled. Relay configs are loaded
    /// once up front, so a running worker does not pick up later changes to them.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        // Load relay configs
        var relayConfigs = (await _relayRepository.GetRelayConfigsAsync(_config.StreamId)).ToList();

        var reader = _inputChannel.Reader;

        await foreach (var message in reader.ReadAllAsync(ct))
        {
            try
            {
                // With ordering, endpoints are called one after another, and StreamManager starts
                // one worker for such streams, so a message is fully handled before the next is
                // read. Without it, all endpoints for a message run concurrently, and the worker
                // still waits for all of them before reading on.
                if (_config.OrderingRequired)
                {
                    // Process sequentially - single worker, strict order
                    foreach (var config in relayConfigs)
                    {
                        await RelayMessageAsync(message, config, ct);
                    }
                }
                else
                {
                    // Process in parallel across all relay configs
                    await Task.WhenAll(relayConfigs.Select(config =>
                        RelayMessageAsync(message, config, ct)));
                }

                // Mark message as processed
                await _streamRepository.MarkMessageProcessedAsync(message.MessageId);
            }
            catch (Exception ex)
            {
                // A throw from any delivery, its attempt logging or the dead-letter write lands
                // here, and the message is then left unmarked. A dead-lettered delivery returns
                // normally and does not prevent the mark.
                _logger.LogError(ex, "Relay processing error for message {MessageId}", message.MessageId);
                // Continue processing other messages
            }
        }
    }

    /// <summary>
    /// Returns normally in both outcomes: after the first 2xx response, or after the dead-letter
    /// write once every attempt has failed. If RetryAttempts is zero or less, no request is sent
    /// and the dead-letter record has a null LastError.
    /// </summary>
    private async Task RelayMessageAsync(PersistedMessage message, RelayConfig config, CancellationToken ct)
    {
        using var activity = _telemetry.StartRelayActivity(config.EndpointUrl);
        var sw = Stopwatch.StartNew();
        string? lastError = null;

        for (int attempt = 1; attempt <= config.RetryAttempts; attempt++)
        {
            sw.Restart();
            try
            {
                // A new request is built on every attempt because HttpClient refuses to send the
                // same HttpRequestMessage twice.
                var request = new HttpRequestMessage(
                    new HttpMethod(config.HttpMethod),
                    config.EndpointUrl)
                {
                    Content = new ByteArrayContent(message.Payload)
                };

                request.Content.Headers.ContentType =
                    System.Net.Http.Headers.MediaTypeHeaderValue.Parse(message.ContentType);

                // Add custom headers
                if (!string.IsNullOrEmpty(config.Headers))
                {
                    var headers = JsonSerializer.Deserialize<Dictionary<string, string>>(config.Headers);
                    if (headers != null)
                    {
                        foreach (var (key, value) in headers)
                        {
                            request.Headers.TryAddWithoutValidation(key, value);
                        }
                    }
                }

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The timeout applies per attempt; when it fires, SendAsync throws and the catch
                // below records the attempt as failed with no status code.
                cts.CancelAfter(config.TimeoutMs);

                var response = await _httpClient.SendAsync(request, cts.Token);
                sw.Stop();

                await _relayRepository.LogRelayAttemptAsync(
                    message.MessageId,
                    config.ConfigId,
                    attempt,
                    response.IsSuccessStatusCode,
                    (int)response.StatusCode,
                    sw.ElapsedMilliseconds
                );

                if (response.IsSuccessStatusCode)
                {
                    return; // Success!
                }

                // A non-2xx response does not throw, so its status and reason are kept here as
                // lastError and the loop retries.
                lastError = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";

                if (attempt < config.RetryAttempts)
                {
                    // Backoff grows linearly: with RetryBackoffMs 500 and three attempts, the
                    // waits are 500 ms after the first and 1000 ms after the second, with none
                    // after the last.
                    await Task.Delay(config.RetryBackoffMs * attempt, ct);
                }
            }
            catch (Exception ex)
            {
                lastError = ex.Message;
                _logger.LogWarning(ex, "Relay attempt {Attempt} failed for message {MessageId}",
                    attempt, message.MessageId);

                // Attempts that threw are logged with a null status code and the exception
                // message.
                await _relayRepository.LogRelayAttemptAsync(
                    message.MessageId,
                    config.ConfigId,
                    attempt,
                    false,
                    null,
                    sw.ElapsedMilliseconds,
                    ex.Message
                );

                if (attempt < config.RetryAttempts)
                {
                    await Task.Delay(config.RetryBackoffMs * attempt, ct);
                }
            }
        }

        // All retries exhausted - write to dead letter queue
        _logger.LogError("All relay attempts exhausted for message {MessageId}. Writing to dead letter queue.",
            message.MessageId);

        // TotalAttempts records the configured count, LastError holds the outcome of the final
        // attempt, and CreatedAt is the current time in Unix milliseconds.
        var deadLetter = new DeadLetterMessage
        {
            MessageId = message.MessageId,
            StreamId = message.StreamId,
            ConfigId = config.ConfigId,
            EndpointUrl = config.EndpointUrl,
            Payload = message.Payload,
            ContentType = message.ContentType,
            LastError = lastError,
            TotalAttempts = config.RetryAttempts,
            CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        await _relayRepository.WriteToDeadLetterAsync(deadLetter);
    }
}
