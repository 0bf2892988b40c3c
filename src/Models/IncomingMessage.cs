/*
 * A message as accepted for a stream, before BatchWriter assigns its sequence number and stores
 * it.
 */
namespace SelroLix.Core.Models;

public sealed record IncomingMessage
{
    public required string StreamId { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Payload { get; init; }
    public required long ReceivedAt { get; init; }
    public bool OrderingRequired { get; init; }
}
