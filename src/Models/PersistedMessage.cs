/*
 * Holds one stored message as its messages-table columns, without the processed flag or processed
 * time.
 */
namespace SelroLix.Core.Models;

public sealed record PersistedMessage
{
    public required long MessageId { get; init; }
    public required string StreamId { get; init; }
    public required long SequenceNumber { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Payload { get; init; }
    public required long ReceivedAt { get; init; }
}
