/*
 * Running counters and averages for one stream; unlike the config records its properties are
 * settable, so one instance can be updated in place.
 */
namespace SelroLix.Core.Models;

public sealed class StreamMetrics
{
    public required string StreamId { get; init; }
    public long TotalMessagesReceived { get; set; }
    public long TotalMessagesRelayed { get; set; }
    public long TotalMessagesFailed { get; set; }
    public double AvgIngestLatencyMs { get; set; }
    public double AvgRelayLatencyMs { get; set; }
    public double ChannelUtilization { get; set; }
    public long DiskUsageBytes { get; set; }
    public DateTime LastUpdated { get; set; }
}
