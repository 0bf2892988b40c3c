/*
 * Values for a new messages row; message_id and processed come from the database.
 */
namespace SelroLix.Core.Database;

public sealed record MessageInsert(
    string StreamId,
    long SequenceNumber,
    string ContentType,
    byte[] Payload,
    long ReceivedAt);
