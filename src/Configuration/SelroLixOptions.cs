/*
 * Holds the service settings: a required data path, an optional key, per-stream defaults and
 * SQLite tuning. The nested objects start as fresh instances, so their own defaults apply when no
 * value is supplied.
 */
namespace SelroLix.Core.Configuration;

public sealed class SelroLixOptions
{
    public const string SectionName = "SelroLix";

    /// <summary>Root data directory</summary>
    public required string DataPath { get; init; }

    public string? ApiKey { get; init; }

    public StreamDefaults Defaults { get; init; } = new();
    public SqliteSettings Sqlite { get; init; } = new();
}

public sealed class StreamDefaults
{
    public int ChannelCapacity { get; init; } = 10_000;
    public int BatchIntervalMs { get; init; } = 50;
    public int BatchMaxSize { get; init; } = 500;
    /// <summary>
    /// 168 hours is seven days.
    /// </summary>
    public int RetentionHours { get; init; } = 168;
    public int RelayWorkerCount { get; init; } = 4;
}

public sealed class SqliteSettings
{
    public int CacheSizeMB { get; init; } = 256;
    public int MmapSizeMB { get; init; } = 1024;
    public int WalAutocheckpoint { get; init; } = 1000;
}
