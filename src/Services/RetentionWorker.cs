/*
 * Runs as a hosted background service that, once an hour, asks the repository to delete each
 * active stream's messages older than that stream's retention window, and logs how many were
 * removed. The first pass happens an hour after start, not at startup.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Database;

namespace SelroLix.Core.Services;

public sealed class RetentionWorker : BackgroundService
{
    private readonly IStreamRepository _repository;
    private readonly StreamManager _streamManager;
    private readonly ILogger<RetentionWorker> _logger;

    public RetentionWorker(
        IStreamRepository repository,
        StreamManager streamManager,
        ILogger<RetentionWorker> logger)
    {
        _repository = repository;
        _streamManager = streamManager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var timer = new PeriodicTimer(TimeSpan.FromHours(1));

        while (await timer.WaitForNextTickAsync(ct))
        {
            // One try wraps the whole pass, so a failure on one stream skips the remaining streams
            // until the next tick.
            try
            {
                var streams = await _repository.GetAllActiveStreamsAsync();

                foreach (var stream in streams)
                {
                    // For RetentionHours 24 the cutoff is the current time minus 24 hours,
                    // expressed in Unix milliseconds.
                    var cutoffTime = DateTimeOffset.UtcNow
                        .AddHours(-stream.RetentionHours)
                        .ToUnixTimeMilliseconds();

                    var deleted = await _repository.DeleteExpiredMessagesAsync(stream.StreamId, cutoffTime);

                    if (deleted > 0)
                    {
                        _logger.LogInformation("Deleted {Count} expired messages from stream {StreamId}",
                            deleted, stream.StreamId);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Retention worker error");
            }
        }
    }
}
