/*
 * Reads and writes stream settings and stored messages in SQLite through one shared connection,
 * using Tuxedo query helpers; every SELECT aliases snake_case columns so they match the model's
 * property names. Messages are inserted one at a time or as one multi-row statement, later marked
 * processed, and removed by a retention sweep that keeps unprocessed rows. Stream settings are
 * created, updated, toggled and listed. Per-stream statistics come from a single aggregate query.
 */
using Noundry.Tuxedo;
using Microsoft.Data.Sqlite;
using SelroLix.Core.Models;
using System.Text;

namespace SelroLix.Core.Database;

public sealed class StreamRepository : IStreamRepository
{
    /// <summary>
    /// The connection is supplied by the caller, and this class never opens, closes or disposes it,
    /// so its lifetime belongs to whoever constructed the repository.
    /// </summary>
    private readonly SqliteConnection _db;

    public StreamRepository(SqliteConnection db)
    {
        _db = db;
    }

    public async Task<IEnumerable<StreamConfig>> GetAllActiveStreamsAsync()
    {
        const string sql = """
            SELECT
                stream_id AS StreamId,
                display_name AS DisplayName,
                ordering_required AS OrderingRequired,
                retention_hours AS RetentionHours,
                otel_endpoint AS OtelEndpoint,
                otel_headers AS OtelHeaders,
                channel_capacity AS ChannelCapacity,
                batch_interval_ms AS BatchIntervalMs,
                batch_max_size AS BatchMaxSize,
                relay_worker_count AS RelayWorkerCount,
                created_at AS CreatedAt,
                enabled AS Enabled
            FROM streams WHERE enabled = 1
            """;
        // Only rows with enabled = 1 come back, and SetStreamEnabledAsync writes 1 or 0, so
        // toggling a stream adds it to or removes it from this list.
        return await _db.QueryAsync<StreamConfig>(sql);
    }

    public async Task<StreamConfig?> GetStreamAsync(string streamId)
    {
        const string sql = """
            SELECT
                stream_id AS StreamId,
                display_name AS DisplayName,
                ordering_required AS OrderingRequired,
                retention_hours AS RetentionHours,
                otel_endpoint AS OtelEndpoint,
                otel_headers AS OtelHeaders,
                channel_capacity AS ChannelCapacity,
                batch_interval_ms AS BatchIntervalMs,
                batch_max_size AS BatchMaxSize,
                relay_worker_count AS RelayWorkerCount,
                created_at AS CreatedAt,
                enabled AS Enabled
            FROM streams WHERE stream_id = @streamId
            """;
        // Yields null when no stream has this id.
        return await _db.QueryFirstOrDefaultAsync<StreamConfig>(sql, new { streamId });
    }

    public async Task CreateStreamAsync(StreamConfig config)
    {
        const string sql = """
            INSERT INTO streams (
                stream_id, display_name, ordering_required, retention_hours,
                otel_endpoint, otel_headers, channel_capacity, batch_interval_ms,
                batch_max_size, relay_worker_count, created_at, enabled
            ) VALUES (
                @StreamId, @DisplayName, @OrderingRequired, @RetentionHours,
                @OtelEndpoint, @OtelHeaders, @ChannelCapacity, @BatchIntervalMs,
                @BatchMaxSize, @RelayWorkerCount, @CreatedAt, @Enabled
            )
            """;
        // Parameters bind by name to StreamConfig's properties, so each @Name in the VALUES list
        // has to exist on that model.
        await _db.ExecuteAsync(sql, config);
    }

    public async Task<long> GetNextSequenceAsync(string streamId)
    {
        const string sql = "SELECT MAX(sequence_number) FROM messages WHERE stream_id = @streamId";
        // MAX over zero rows gives NULL, so a stream with no messages starts at 1; if the highest
        // stored sequence is 41, the result is 42.
        long? result = await _db.QueryFirstOrDefaultAsync<long?>(sql, new { streamId });
        return (result ?? 0) + 1;
    }

    public async Task<long> InsertMessageAsync(
        string streamId, long sequenceNumber,
        string? contentType, byte[] payload, long receivedAt)
    {
        const string sql = """
            INSERT INTO messages (stream_id, sequence_number, content_type, payload, received_at)
            VALUES (@streamId, @sequenceNumber, @contentType, @payload, @receivedAt)
            RETURNING message_id
            """;
        // RETURNING hands back the id the database assigned to the new row, which is the id
        // MarkMessageProcessedAsync expects.
        return await _db.ExecuteScalarAsync<long>(sql, new
        {
            streamId, sequenceNumber, contentType, payload, receivedAt
        });
    }

    public async Task MarkMessageProcessedAsync(long messageId)
    {
        const string sql = """
            UPDATE messages
            SET processed = 1, processed_at = @processedAt
            WHERE message_id = @messageId
            """;
        // processed_at is stamped with the current UTC time in Unix milliseconds. Calling this
        // again overwrites the stamp, and an unknown id changes nothing.
        await _db.ExecuteAsync(sql, new
        {
            messageId,
            processedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
    }

    /// <summary>
    /// Deletes only processed rows received before the cutoff, so unprocessed messages stay however
    /// old they are. cutoffTimestamp must use the same unit as the stored received_at values.
    /// Returns the number of rows removed.
    /// </summary>
    public async Task<int> DeleteExpiredMessagesAsync(string streamId, long cutoffTimestamp)
    {
        const string sql = """
            DELETE FROM messages
            WHERE stream_id = @streamId
              AND received_at < @cutoffTimestamp
              AND processed = 1
            """;
        return await _db.ExecuteAsync(sql, new { streamId, cutoffTimestamp });
    }

    public async Task UpdateStreamConfigAsync(StreamConfig config)
    {
        // stream_id is the match key and created_at is not written, so both keep their original
        // values. If no stream matches, nothing changes and no error is raised.
        const string sql = """
            UPDATE streams SET
                display_name = @DisplayName,
                ordering_required = @OrderingRequired,
                retention_hours = @RetentionHours,
                otel_endpoint = @OtelEndpoint,
                otel_headers = @OtelHeaders,
                channel_capacity = @ChannelCapacity,
                batch_interval_ms = @BatchIntervalMs,
                batch_max_size = @BatchMaxSize,
                relay_worker_count = @RelayWorkerCount,
                enabled = @Enabled
            WHERE stream_id = @StreamId
            """;
        await _db.ExecuteAsync(sql, config);
    }

    /// <summary>
    /// Sends the whole batch as one multi-row INSERT statement. An empty list returns an empty
    /// result without touching the database.
    /// </summary>
    public async Task<IReadOnlyList<PersistedMessage>> InsertMessageBatchAsync(
    IReadOnlyList<MessageInsert> messages)
    {
        if (messages.Count == 0)
            return [];

        StringBuilder sb = new StringBuilder();
        sb.Append("""
            INSERT INTO messages (stream_id, sequence_number, content_type, payload, received_at)
            VALUES 
            """);

        Dictionary<string, object?> parameters = new Dictionary<string, object?>();
        // Each message gets its own index-suffixed parameters. For two messages the SQL reads
        // VALUES (@streamId0, @seq0, ...), (@streamId1, @seq1, ...), and the dictionary holds ten
        // entries. The separator is written before every tuple except the first.
        for (int i = 0; i < messages.Count; i++)
        {
            if (i > 0) sb.Append(", ");
            sb.Append($"(@streamId{i}, @seq{i}, @contentType{i}, @payload{i}, @receivedAt{i})");

            parameters[$"streamId{i}"] = messages[i].StreamId;
            parameters[$"seq{i}"] = messages[i].SequenceNumber;
            parameters[$"contentType{i}"] = messages[i].ContentType;
            parameters[$"payload{i}"] = messages[i].Payload;
            parameters[$"receivedAt{i}"] = messages[i].ReceivedAt;
        }

        // RETURNING yields the stored rows with their generated ids. The selected column names
        // match MessageRow's parameters, which is how the rows are mapped.
        sb.Append(" RETURNING message_id, stream_id, sequence_number, content_type, payload, received_at");

        IEnumerable<MessageRow> rows = await _db.QueryAsync<MessageRow>(sb.ToString(), parameters);
        // Converts each row to the public model and materialises the result with ToList, so the
        // query completes before returning.
        return rows.Select(r => new PersistedMessage
        {
            MessageId = r.message_id,
            StreamId = r.stream_id,
            SequenceNumber = r.sequence_number,
            ContentType = r.content_type,
            Payload = r.payload,
            ReceivedAt = r.received_at
        }).ToList();
    }

    public async Task SetStreamEnabledAsync(string streamId, bool enabled)
    {
        const string sql = "UPDATE streams SET enabled = @enabled WHERE stream_id = @streamId";
        await _db.ExecuteAsync(sql, new { streamId, enabled = enabled ? 1 : 0 });
    }

    public async Task<StreamStats?> GetStreamStatsAsync(string streamId)
    {
        // An aggregate without GROUP BY always yields exactly one row. An unknown stream therefore
        // gives MessageCount 0 and null oldest and newest times rather than no row. @streamId is
        // echoed back as a column to fill StreamStats.StreamId.
        const string sql = """
        SELECT
            @streamId AS StreamId,
            COUNT(*) AS MessageCount,
            SUM(CASE WHEN processed = 0 THEN 1 ELSE 0 END) AS UnprocessedCount,
            MIN(received_at) AS OldestMessageAt,
            MAX(received_at) AS NewestMessageAt
        FROM messages
        WHERE stream_id = @streamId
        """;
        return await _db.QueryFirstOrDefaultAsync<StreamStats>(sql, new { streamId });
    }

    /// <summary>
    /// Positional record whose snake_case parameter names match the RETURNING columns, so batch
    /// results map without aliases.
    /// </summary>
    private sealed record MessageRow(
    long message_id,
    string stream_id,
    long sequence_number,
    string? content_type,
    byte[] payload,
    long received_at);
}

/// <summary>
/// OldestMessageAt and NewestMessageAt are nullable because MIN and MAX yield NULL for a stream
/// with no messages.
/// </summary>
public sealed record StreamStats(
    string StreamId,
    long MessageCount,
    long UnprocessedCount,
    long? OldestMessageAt,
    long? NewestMessageAt);

public interface IStreamRepository
{
    Task CreateStreamAsync(StreamConfig config);
    Task<StreamConfig?> GetStreamAsync(string streamId);
    Task<IEnumerable<StreamConfig>> GetAllActiveStreamsAsync();
    Task<long> GetNextSequenceAsync(string streamId);
    Task<long> InsertMessageAsync(
        string streamId, long sequenceNumber,
        string? contentType, byte[] payload, long receivedAt);
    Task<IReadOnlyList<PersistedMessage>> InsertMessageBatchAsync(
        IReadOnlyList<MessageInsert> messages);
    Task MarkMessageProcessedAsync(long messageId);
    Task<int> DeleteExpiredMessagesAsync(string streamId, long cutoffTimestamp);
    Task UpdateStreamConfigAsync(StreamConfig config);
    Task SetStreamEnabledAsync(string streamId, bool enabled);
    Task<StreamStats?> GetStreamStatsAsync(string streamId);
}
