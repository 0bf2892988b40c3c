/*
 * Per-stream settings shaped like a streams row; defaults equal the table's column defaults, such
 * as 168 retention hours and channel capacity 5000.
 */
namespace SelroLix.Core.Models;

public sealed class StreamConfig
{
    public required string StreamId { get; init; }
    public string? DisplayName { get; init; }
    /// <summary>
    /// Stored as the INTEGER ordering_required column, 0 when false.
    /// </summary>
    public bool OrderingRequired { get; init; }
    public int RetentionHours { get; init; } = 168;
    public string? OtelEndpoint { get; init; }
    public string? OtelHeaders { get; init; }
    public int ChannelCapacity { get; init; } = 5000;
    public int BatchIntervalMs { get; init; } = 50;
    public int BatchMaxSize { get; init; } = 500;
    public int RelayWorkerCount { get; init; } = 4;
    public bool Enabled { get; init; } = true;
    public long CreatedAt { get; init; }
}
