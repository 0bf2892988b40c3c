/*
 * Settings for one HTTP relay target of a stream, shaped like a relay_configs row; each default
 * equals that table's column default, such as POST and 5000 ms.
 */
namespace SelroLix.Core.Models;

public sealed class RelayConfig
{
    public required int ConfigId { get; init; }
    public required string StreamId { get; init; }
    public required string EndpointUrl { get; init; }
    public string HttpMethod { get; init; } = "POST";
    public string? Headers { get; init; }
    public int TimeoutMs { get; init; } = 5000;
    public int RetryAttempts { get; init; } = 3;
    public int RetryBackoffMs { get; init; } = 1000;
    public bool Enabled { get; init; } = true;
}
