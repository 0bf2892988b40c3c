using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Noundry.Tuxedo;
using SelroLix.Core.Configuration;
using SelroLix.Core.Database;
using SelroLix.Core.Models;

namespace SelroLix.Core.Tests;

public class RepositoryTests
{
    /// <summary>
    /// A GUID folder in "N" format is unique per call and does not exist yet, so the initializer
    /// has to create it.
    /// </summary>
    public static string NewDataPath() =>
        Path.Combine(Path.GetTempPath(), "selrolix-tests", Guid.NewGuid().ToString("N"), "selrolix.db");

    public static Task<SqliteConnection> OpenAsync(string? dataPath = null) =>
        new DatabaseInitializer(dataPath ?? NewDataPath(), new SqliteSettings(), NullLogger<DatabaseInitializer>.Instance)
            .InitializeAsync();

    /// <summary>
    /// The payload is "m" plus the sequence, for example "m2" for sequence 2, so rows can be told
    /// apart by content.
    /// </summary>
    private static MessageInsert Insert(string streamId, long sequence, long receivedAt) =>
        new(streamId, sequence, "text/plain", Encoding.UTF8.GetBytes($"m{sequence}"), receivedAt);

    [Fact]
    public async Task Initializer_CreatesFolderSchemaAndPragmas_AndCanRunTwice()
    {
        var dataPath = NewDataPath();
        var settings = new SqliteSettings { CacheSizeMB = 8 };
        await using (var db = await new DatabaseInitializer(dataPath, settings, NullLogger<DatabaseInitializer>.Instance).InitializeAsync())
        {
            Assert.True(File.Exists(dataPath));
            Assert.Equal("wal", await db.ExecuteScalarAsync<string>("PRAGMA journal_mode"));
            Assert.Equal(-8 * 1024, await db.ExecuteScalarAsync<long>("PRAGMA cache_size"));
            // Tables whose names start with "sqlite" are SQLite's own and are left out of the
            // comparison.
            var tables = await db.QueryAsync<string>("SELECT name FROM sqlite_master WHERE type = 'table' AND name NOT LIKE 'sqlite%' ORDER BY name");
            Assert.Equal(["dead_letter_messages", "messages", "relay_attempts", "relay_configs", "streams"], tables);
            // This row must survive the second run, so initializing an existing file keeps its
            // data.
            await new StreamRepository(db).CreateStreamAsync(new StreamConfig { StreamId = "kept" });
        }

        await using var again = await new DatabaseInitializer(dataPath, settings, NullLogger<DatabaseInitializer>.Instance).InitializeAsync();
        Assert.NotNull(await new StreamRepository(again).GetStreamAsync("kept"));
    }

    [Fact]
    public async Task Streams_CreateGetUpdateAndEnable()
    {
        await using var db = await OpenAsync();
        var repository = new StreamRepository(db);
        await repository.CreateStreamAsync(new StreamConfig { StreamId = "a", DisplayName = "A", OrderingRequired = true, CreatedAt = 42 });
        await repository.CreateStreamAsync(new StreamConfig { StreamId = "b", RelayWorkerCount = 2 });

        var a = await repository.GetStreamAsync("a");
        // RetentionHours reads 168 because the stream did not set one, while the explicit
        // CreatedAt of 42 is kept.
        Assert.Equal(("A", true, 168, 42L), (a!.DisplayName, a.OrderingRequired, a.RetentionHours, a.CreatedAt));
        Assert.Null(await repository.GetStreamAsync("unknown"));

        // The update writes the whole passed config, so RelayWorkerCount returns from 2 to the
        // default 4. CreatedAt is not updated, so the stored 0 stays although 99 is passed.
        await repository.UpdateStreamConfigAsync(new StreamConfig { StreamId = "b", DisplayName = "B", BatchMaxSize = 7, CreatedAt = 99 });
        var b = await repository.GetStreamAsync("b");
        Assert.Equal(("B", 7, 4, 0L), (b!.DisplayName, b.BatchMaxSize, b.RelayWorkerCount, b.CreatedAt));

        await repository.SetStreamEnabledAsync("a", false);
        // A disabled stream drops out of the active list but can still be read through
        // GetStreamAsync.
        Assert.Equal(["b"], (await repository.GetAllActiveStreamsAsync()).Select(s => s.StreamId));
        Assert.False((await repository.GetStreamAsync("a"))!.Enabled);
        await repository.SetStreamEnabledAsync("a", true);
        Assert.Equal(2, (await repository.GetAllActiveStreamsAsync()).Count());
    }

    [Fact]
    public async Task Messages_NumberOnAndInsertInOrder()
    {
        await using var db = await OpenAsync();
        var repository = new StreamRepository(db);
        await repository.CreateStreamAsync(new StreamConfig { StreamId = "s" });
        // A stream with no messages starts at sequence 1.
        Assert.Equal(1, await repository.GetNextSequenceAsync("s"));

        // The batch returns the stored messages in input order, with rising message ids.
        var stored = await repository.InsertMessageBatchAsync([Insert("s", 1, 10), Insert("s", 2, 20), Insert("s", 3, 30)]);
        Assert.Equal([1L, 2L, 3L], stored.Select(m => m.SequenceNumber));
        Assert.Equal(["m1", "m2", "m3"], stored.Select(m => Encoding.UTF8.GetString(m.Payload)));
        Assert.True(stored[0].MessageId < stored[1].MessageId && stored[1].MessageId < stored[2].MessageId);
        // An empty batch returns an empty list.
        Assert.Empty(await repository.InsertMessageBatchAsync([]));

        var single = await repository.InsertMessageAsync("s", 9, "text/plain", [1], 40);
        Assert.True(single > stored[2].MessageId);
        // The next sequence is the highest stored sequence plus one, not the row count plus one:
        // after sequence 9 it is 10, though only four rows exist.
        Assert.Equal(10, await repository.GetNextSequenceAsync("s"));
        // A stream with no rows, even an unknown one, also starts at 1.
        Assert.Equal(1, await repository.GetNextSequenceAsync("other"));
    }

    [Fact]
    public async Task StatsAndRetention_CountProcessedRowsAndDeleteOnlyOldProcessedOnes()
    {
        await using var db = await OpenAsync();
        var repository = new StreamRepository(db);
        await repository.CreateStreamAsync(new StreamConfig { StreamId = "s" });
        var stored = await repository.InsertMessageBatchAsync(
            [Insert("s", 1, 100), Insert("s", 2, 200), Insert("s", 3, 300), Insert("s", 4, 400)]);
        await repository.MarkMessageProcessedAsync(stored[0].MessageId);
        await repository.MarkMessageProcessedAsync(stored[3].MessageId);

        // The third value is the unprocessed count, since it stays 2 after the processed row is
        // deleted. The last two are the oldest and newest ReceivedAt. An unknown stream gets zeros
        // and nulls instead of a null result.
        Assert.Equal(new StreamStats("s", 4, 2, 100, 400), await repository.GetStreamStatsAsync("s"));
        Assert.Equal(new StreamStats("none", 0, 0, null, null), await repository.GetStreamStatsAsync("none"));

        // Row 1 is processed and old, row 2 is old but unprocessed, row 4 is processed but new.
        Assert.Equal(1, await repository.DeleteExpiredMessagesAsync("s", 350));
        // Removing row 1 moves the oldest ReceivedAt from 100 to 200.
        Assert.Equal(new StreamStats("s", 3, 2, 200, 400), await repository.GetStreamStatsAsync("s"));
    }

    [Fact]
    public async Task RelayConfigs_CreateListUpdateAndDelete()
    {
        await using var db = await OpenAsync();
        await new StreamRepository(db).CreateStreamAsync(new StreamConfig { StreamId = "s" });
        var repository = new RelayRepository(db);
        var first = await repository.CreateRelayConfigAsync(new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = "http://127.0.0.1:1/a", Headers = """{"k":"v"}""" });
        var second = await repository.CreateRelayConfigAsync(new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = "http://127.0.0.1:1/b", HttpMethod = "PUT" });
        // Ids are positive and increase with each insert.
        Assert.True(second > first && first > 0);

        var configs = (await repository.GetRelayConfigsAsync("s")).OrderBy(c => c.ConfigId).ToList();
        Assert.Equal(["http://127.0.0.1:1/a", "http://127.0.0.1:1/b"], configs.Select(c => c.EndpointUrl));
        // Unset fields take the defaults: POST, a 5000 ms timeout and 3 retry attempts. Headers
        // are stored as the JSON string given.
        Assert.Equal(("POST", """{"k":"v"}""", 5000, 3), (configs[0].HttpMethod, configs[0].Headers, configs[0].TimeoutMs, configs[0].RetryAttempts));

        await repository.UpdateRelayConfigAsync(new RelayConfig { ConfigId = first, StreamId = "s", EndpointUrl = "http://127.0.0.1:1/c", Enabled = false });
        // After the update disables the first config, only the second is listed, because
        // GetRelayConfigsAsync returns enabled configs only.
        Assert.Equal([second], (await repository.GetRelayConfigsAsync("s")).Select(c => c.ConfigId));
        await repository.DeleteRelayConfigAsync(second);
        Assert.Empty(await repository.GetRelayConfigsAsync("s"));
    }

    [Fact]
    public async Task AttemptsAndDeadLetters_AreLoggedAndReadNewestFirst()
    {
        await using var db = await OpenAsync();
        var streams = new StreamRepository(db);
        await streams.CreateStreamAsync(new StreamConfig { StreamId = "s" });
        var stored = await streams.InsertMessageBatchAsync([Insert("s", 1, 1), Insert("s", 2, 2), Insert("s", 3, 3)]);
        var repository = new RelayRepository(db);
        var configId = await repository.CreateRelayConfigAsync(new RelayConfig { ConfigId = 0, StreamId = "s", EndpointUrl = "http://127.0.0.1:1/" });
        // An attempt without a response is stored with a NULL response_code, success as 0 and the
        // given attempt number and latency.
        await repository.LogRelayAttemptAsync(stored[0].MessageId, configId, 2, false, null, 17, "refused");
        Assert.Equal((2L, 0L, 17L, "refused"), (await db.QueryAsync<(long, long, long, string)>(
            "SELECT attempt_number, success, latency_ms, error_message FROM relay_attempts WHERE response_code IS NULL")).Single());

        // The CreatedAt values 100, 300 and 200 are out of insert order, so the read order shows
        // it sorts by CreatedAt.
        foreach (var (messageId, createdAt) in new[] { (stored[0].MessageId, 100L), (stored[1].MessageId, 300L), (stored[2].MessageId, 200L) })
        {
            await repository.WriteToDeadLetterAsync(new DeadLetterMessage
            {
                MessageId = messageId, StreamId = "s", ConfigId = configId, EndpointUrl = "http://127.0.0.1:1/",
                Payload = [1], ContentType = "text/plain", LastError = "HTTP 500: x", TotalAttempts = 3, CreatedAt = createdAt
            });
        }

        // With a limit of 2, the newest rows come back: CreatedAt 300, then 200.
        var newest = (await repository.GetDeadLettersAsync("s", 2)).ToList();
        Assert.Equal([stored[1].MessageId, stored[2].MessageId], newest.Select(d => d.MessageId));
        Assert.Equal(("HTTP 500: x", 3), (newest[0].LastError, newest[0].TotalAttempts));
        // Without a limit, all three rows are returned.
        Assert.Equal(3, (await repository.GetDeadLettersAsync("s")).Count());
        Assert.Equal(3, await repository.GetDeadLetterCountAsync("s"));
        // A stream with no dead letters counts 0.
        Assert.Equal(0, await repository.GetDeadLetterCountAsync("other"));
    }
}
