/*
 * Stores the HTTP relay endpoints for each stream, logs every delivery attempt, and keeps
 * undeliverable messages in a dead-letter table, all on one caller-owned SQLite connection. Relay
 * settings are created, listed (enabled ones only), updated and deleted by config id. Attempt logs
 * and dead letters only ever gain rows here: each call inserts one row. Dead letters are read back
 * newest first, with a separate count for the whole stream.
 */
using Noundry.Tuxedo;
using Microsoft.Data.Sqlite;
using SelroLix.Core.Models;


namespace SelroLix.Core.Database;

public sealed class RelayRepository : IRelayRepository
{
    private readonly SqliteConnection _db;

    public RelayRepository(SqliteConnection db)
    {
        _db = db;
    }

    public async Task<IEnumerable<RelayConfig>> GetRelayConfigsAsync(string streamId)
    {
        const string sql = """
            SELECT
                config_id AS ConfigId,
                stream_id AS StreamId,
                endpoint_url AS EndpointUrl,
                http_method AS HttpMethod,
                headers AS Headers,
                timeout_ms AS TimeoutMs,
                retry_attempts AS RetryAttempts,
                retry_backoff_ms AS RetryBackoffMs,
                enabled AS Enabled
            FROM relay_configs WHERE stream_id = @streamId AND enabled = 1
            """;
        // Disabled endpoints are filtered out, so setting Enabled to false through
        // UpdateRelayConfigAsync hides an endpoint from this list without deleting it.
        return await _db.QueryAsync<RelayConfig>(sql, new { streamId });
    }

    public async Task<int> CreateRelayConfigAsync(RelayConfig config)
    {
        // ConfigId is not inserted. The database assigns it, and RETURNING passes it back as the
        // result.
        const string sql = """
            INSERT INTO relay_configs (
                stream_id, endpoint_url, http_method, headers,
                timeout_ms, retry_attempts, retry_backoff_ms, enabled
            ) VALUES (
                @StreamId, @EndpointUrl, @HttpMethod, @Headers,
                @TimeoutMs, @RetryAttempts, @RetryBackoffMs, @Enabled
            ) RETURNING config_id
            """;
        return await _db.ExecuteScalarAsync<int>(sql, config);
    }

    public async Task LogRelayAttemptAsync(
        long messageId, int configId, int attemptNumber,
        bool success, int? responseCode, long latencyMs,
        string? errorMessage = null)
    {
        const string sql = """
            INSERT INTO relay_attempts (
                message_id, config_id, attempt_number, attempted_at,
                success, response_code, latency_ms, error_message
            ) VALUES (
                @messageId, @configId, @attemptNumber, @attemptedAt,
                @success, @responseCode, @latencyMs, @errorMessage
            )
            """;
        // attemptedAt is taken when the row is logged, not when the request was sent, so it lags
        // the request by at least latencyMs. success is stored as 1 or 0, and responseCode and
        // errorMessage may be null.
        await _db.ExecuteAsync(sql, new
        {
            messageId,
            configId,
            attemptNumber,
            attemptedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            success = success ? 1 : 0,
            responseCode,
            latencyMs,
            errorMessage
        });
    }

    public async Task UpdateRelayConfigAsync(RelayConfig config)
    {
        // Neither stream_id nor config_id is written, so an endpoint always stays with its
        // original stream. An unknown ConfigId updates nothing and raises no error.
        const string sql = """
            UPDATE relay_configs SET
                endpoint_url = @EndpointUrl,
                http_method = @HttpMethod,
                headers = @Headers,
                timeout_ms = @TimeoutMs,
                retry_attempts = @RetryAttempts,
                retry_backoff_ms = @RetryBackoffMs,
                enabled = @Enabled
            WHERE config_id = @ConfigId
            """;
        await _db.ExecuteAsync(sql, config);
    }

    public async Task DeleteRelayConfigAsync(int configId)
    {
        const string sql = "DELETE FROM relay_configs WHERE config_id = @configId";
        // An id with no matching row deletes nothing and raises no error.
        await _db.ExecuteAsync(sql, new { configId });
    }

    public async Task WriteToDeadLetterAsync(DeadLetterMessage deadLetter)
    {
        // DeadLetterId is left out so the database supplies it. The other DeadLetterMessage
        // properties bind by name.
        const string sql = """
            INSERT INTO dead_letter_messages (
                message_id, stream_id, config_id, endpoint_url,
                payload, content_type, last_error, total_attempts, created_at
            ) VALUES (
                @MessageId, @StreamId, @ConfigId, @EndpointUrl,
                @Payload, @ContentType, @LastError, @TotalAttempts, @CreatedAt
            )
            """;
        await _db.ExecuteAsync(sql, deadLetter);
    }

    public async Task<IEnumerable<DeadLetterMessage>> GetDeadLettersAsync(
        string streamId, int limit = 100)
    {
        // Returns the newest entries first, capped at limit (100 by default). When a stream has
        // more entries than that, GetDeadLetterCountAsync gives the full total.
        const string sql = """
            SELECT
                dead_letter_id AS DeadLetterId,
                message_id AS MessageId,
                stream_id AS StreamId,
                config_id AS ConfigId,
                endpoint_url AS EndpointUrl,
                payload AS Payload,
                content_type AS ContentType,
                last_error AS LastError,
                total_attempts AS TotalAttempts,
                created_at AS CreatedAt
            FROM dead_letter_messages
            WHERE stream_id = @streamId
            ORDER BY created_at DESC
            LIMIT @limit
            """;
        return await _db.QueryAsync<DeadLetterMessage>(sql, new { streamId, limit });
    }

    public async Task<int> GetDeadLetterCountAsync(string streamId)
    {
        const string sql = "SELECT COUNT(*) FROM dead_letter_messages WHERE stream_id = @streamId";
        // Counts every dead letter for the stream, ignoring the limit applied by
        // GetDeadLettersAsync.
        return await _db.ExecuteScalarAsync<int>(sql, new { streamId });
    }
}

public interface IRelayRepository
{
    Task<int> CreateRelayConfigAsync(RelayConfig config);
    Task<IEnumerable<RelayConfig>> GetRelayConfigsAsync(string streamId);
    Task LogRelayAttemptAsync(long messageId, int configId, int attemptNumber,
        bool success, int? responseCode, long latencyMs, string? errorMessage = null);
    Task UpdateRelayConfigAsync(RelayConfig config);
    Task DeleteRelayConfigAsync(int configId);
    Task WriteToDeadLetterAsync(DeadLetterMessage deadLetter);
    Task<IEnumerable<DeadLetterMessage>> GetDeadLettersAsync(string streamId, int limit = 100);
    Task<int> GetDeadLetterCountAsync(string streamId);
}
