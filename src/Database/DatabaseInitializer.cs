using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Configuration;
using Noundry.Tuxedo;

namespace SelroLix.Core.Database;

public sealed class DatabaseInitializer
{
    private readonly string _connectionString;
    private readonly SqliteSettings _settings;
    private readonly ILogger<DatabaseInitializer> _logger;

    /// <summary>
    /// Creates the parent folder first because SQLite creates a missing database file but not
    /// missing folders; a bare file name gives an empty directory, so nothing is created and the
    /// file lands in the working directory.
    /// </summary>
    public DatabaseInitializer(string dataPath, SqliteSettings settings, ILogger<DatabaseInitializer> logger)
    {
        var directory = Path.GetDirectoryName(dataPath);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // ReadWriteCreate makes the file on first open; shared cache and pooling let connections
        // to the same path share resources.
        _connectionString = $"Data Source={dataPath};Mode=ReadWriteCreate;Cache=Shared;Pooling=True";
        _settings = settings;
        _logger = logger;
    }

    public async Task<SqliteConnection> InitializeAsync(CancellationToken ct = default)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(ct);

        await ApplyPragmasAsync(connection, ct);
        await CreateSchemaAsync(connection, ct);

        _logger.LogInformation("Database initialized at {DataPath}", _connectionString);
        return connection;
    }

    private async Task ApplyPragmasAsync(SqliteConnection connection, CancellationToken ct)
    {
        // A negative cache_size is read as KiB, so CacheSizeMB 64 gives -65536, about 64 MiB;
        // mmap_size is in bytes, so MmapSizeMB 256 gives 268435456. busy_timeout lets a blocked
        // statement wait up to 5000 ms for a lock before failing.
        var sql = $"""
            PRAGMA page_size = 8192;
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;
            PRAGMA cache_size = -{_settings.CacheSizeMB * 1024};
            PRAGMA temp_store = MEMORY;
            PRAGMA mmap_size = {_settings.MmapSizeMB * 1024 * 1024};
            PRAGMA wal_autocheckpoint = {_settings.WalAutocheckpoint};
            PRAGMA busy_timeout = 5000;
        """;

        await connection.ExecuteAsync(sql);
    }

    /// <summary>
    /// Every statement uses IF NOT EXISTS, so changed column lists are not applied to tables that
    /// already exist.
    /// </summary>
    private async Task CreateSchemaAsync(SqliteConnection connection, CancellationToken ct)
    {
        // UNIQUE(stream_id, sequence_number) rejects a second message with the same sequence
        // number in one stream; the partial idx_unprocessed index covers only rows with processed
        // = 0, and idx_retention serves lookups by stream and receive time. dead_letter_messages
        // repeats endpoint, payload and content type so a failed delivery keeps its details in its
        // own row.
        var sql = """
            CREATE TABLE IF NOT EXISTS streams (
                stream_id TEXT PRIMARY KEY,
                display_name TEXT,
                ordering_required INTEGER DEFAULT 0,
                retention_hours INTEGER DEFAULT 168,
                otel_endpoint TEXT,
                otel_headers TEXT,
                channel_capacity INTEGER DEFAULT 5000,
                batch_interval_ms INTEGER DEFAULT 50,
                batch_max_size INTEGER DEFAULT 500,
                relay_worker_count INTEGER DEFAULT 4,
                created_at INTEGER NOT NULL,
                enabled INTEGER DEFAULT 1
            );

            CREATE TABLE IF NOT EXISTS messages (
                message_id INTEGER PRIMARY KEY AUTOINCREMENT,
                stream_id TEXT NOT NULL,
                sequence_number INTEGER NOT NULL,
                content_type TEXT NOT NULL,
                payload BLOB NOT NULL,
                received_at INTEGER NOT NULL,
                processed INTEGER DEFAULT 0,
                processed_at INTEGER,
                FOREIGN KEY (stream_id) REFERENCES streams(stream_id),
                UNIQUE(stream_id, sequence_number)
            );

            CREATE INDEX IF NOT EXISTS idx_stream_sequence
                ON messages(stream_id, sequence_number);
            CREATE INDEX IF NOT EXISTS idx_unprocessed
                ON messages(stream_id, processed) WHERE processed = 0;
            CREATE INDEX IF NOT EXISTS idx_retention
                ON messages(stream_id, received_at);

            CREATE TABLE IF NOT EXISTS relay_configs (
                config_id INTEGER PRIMARY KEY AUTOINCREMENT,
                stream_id TEXT NOT NULL,
                endpoint_url TEXT NOT NULL,
                http_method TEXT DEFAULT 'POST',
                headers TEXT,
                timeout_ms INTEGER DEFAULT 5000,
                retry_attempts INTEGER DEFAULT 3,
                retry_backoff_ms INTEGER DEFAULT 1000,
                enabled INTEGER DEFAULT 1,
                FOREIGN KEY (stream_id) REFERENCES streams(stream_id)
            );

            CREATE TABLE IF NOT EXISTS relay_attempts (
                attempt_id INTEGER PRIMARY KEY AUTOINCREMENT,
                message_id INTEGER NOT NULL,
                config_id INTEGER NOT NULL,
                attempt_number INTEGER NOT NULL,
                attempted_at INTEGER NOT NULL,
                success INTEGER NOT NULL,
                response_code INTEGER,
                latency_ms INTEGER,
                error_message TEXT,
                FOREIGN KEY (message_id) REFERENCES messages(message_id) ON DELETE CASCADE
            );

            CREATE INDEX IF NOT EXISTS idx_relay_attempts_message
                ON relay_attempts(message_id);

            CREATE TABLE IF NOT EXISTS dead_letter_messages (
                dead_letter_id INTEGER PRIMARY KEY AUTOINCREMENT,
                message_id INTEGER NOT NULL,
                stream_id TEXT NOT NULL,
                config_id INTEGER NOT NULL,
                endpoint_url TEXT NOT NULL,
                payload BLOB NOT NULL,
                content_type TEXT NOT NULL,
                last_error TEXT,
                total_attempts INTEGER NOT NULL,
                created_at INTEGER NOT NULL,
                FOREIGN KEY (message_id) REFERENCES messages(message_id) ON DELETE CASCADE,
                FOREIGN KEY (stream_id) REFERENCES streams(stream_id)
            );

            CREATE INDEX IF NOT EXISTS idx_dead_letter_stream
                ON dead_letter_messages(stream_id);
        """;

        await connection.ExecuteAsync(sql);
    }
}
