/*
 * Copy of a failed delivery to one relay target, shaped like a dead_letter_messages row;
 * DeadLetterId is not required because that column is assigned by AUTOINCREMENT.
 */
namespace SelroLix.Core.Database;

public sealed record DeadLetterMessage
{
    public long DeadLetterId { get; init; }
    public required long MessageId { get; init; }
    public required string StreamId { get; init; }
    public required int ConfigId { get; init; }
    public required string EndpointUrl { get; init; }
    public required byte[] Payload { get; init; }
    public required string ContentType { get; init; }
    public string? LastError { get; init; }
    public required int TotalAttempts { get; init; }
    public required long CreatedAt { get; init; }
}
