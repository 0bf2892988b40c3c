/*
 * The start: runs SelroLix.Core in the .NET Generic Host. Creates the stream from the configured
 * defaults when it is missing, writes each message into the stream's ingest channel, waits until
 * none of the stream's messages is unprocessed, prints its stats and dead letters, and stops the
 * host, which disposes StreamManager.
 */
using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SelroLix.Core.Configuration;
using SelroLix.Core.Database;
using SelroLix.Core.Models;
using SelroLix.Core.Services;

// At least a stream id, an endpoint URL and one message are required; fewer arguments print usage
// and exit with code 1.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: dotnet run --project examples/SelroLix.Example -- <streamId> <endpointUrl> <message>...");
    return 1;
}
var (streamId, endpointUrl, messages) = (args[0], args[1], args[2..]);

// Using the binaries' folder as the content root makes the configuration files load from the
// output directory, not from the working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
// Get returns null when the section is missing, and options.DataPath would then throw.
var options = builder.Configuration.GetSection(SelroLixOptions.SectionName).Get<SelroLixOptions>()!;

using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
// The connection is opened before Build so it can be registered as a finished instance. Declared
// with await using, it is disposed at the end, after the host at the last lines.
await using var connection = await new DatabaseInitializer(
    Path.Combine(options.DataPath, "selrolix.db"), options.Sqlite, loggerFactory.CreateLogger<DatabaseInitializer>()).InitializeAsync();

builder.Services.AddSingleton(connection);
builder.Services.AddSingleton<IStreamRepository, StreamRepository>();
builder.Services.AddSingleton<IRelayRepository, RelayRepository>();
builder.Services.AddHttpClient("RelayClient");
builder.Services.AddSingleton<StreamManager>();
builder.Services.AddHostedService<RetentionWorker>();
var host = builder.Build();

var streams = host.Services.GetRequiredService<IStreamRepository>();
var relays = host.Services.GetRequiredService<IRelayRepository>();
// Only a missing stream is created; an existing one keeps its stored settings and relays, and the
// endpoint URL argument then goes unused.
if (await streams.GetStreamAsync(streamId) is null)
{
    var defaults = options.Defaults;
    await streams.CreateStreamAsync(new StreamConfig
    {
        StreamId = streamId, ChannelCapacity = defaults.ChannelCapacity, BatchIntervalMs = defaults.BatchIntervalMs,
        BatchMaxSize = defaults.BatchMaxSize, RetentionHours = defaults.RetentionHours,
        RelayWorkerCount = defaults.RelayWorkerCount, CreatedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
    });
    await relays.CreateRelayConfigAsync(new RelayConfig { ConfigId = 0, StreamId = streamId, EndpointUrl = endpointUrl });
}

var manager = host.Services.GetRequiredService<StreamManager>();
// InitializeAsync must run before TryGetStream, which only finds streams the manager has loaded; a
// disabled stream is not found.
await manager.InitializeAsync();
await host.StartAsync();

// The wait target is the rows already stored plus the new messages, for example 5 + 2 = 7.
var stored = (await streams.GetStreamStatsAsync(streamId))!.MessageCount + messages.Length;
if (manager.TryGetStream(streamId, out var context))
{
    foreach (var message in messages)
    {
        await context!.IngestChannel.Writer.WriteAsync(new IncomingMessage
        {
            StreamId = streamId, ContentType = "text/plain", Payload = Encoding.UTF8.GetBytes(message),
            ReceivedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        });
        // The received counter is bumped here by the writer, once per written message.
        Interlocked.Increment(ref context.TotalMessagesReceived);
    }

    // Bounded wait: the messages must be stored first, then none of them left unprocessed.
    for (var waited = Stopwatch.StartNew(); waited.Elapsed < TimeSpan.FromMinutes(1); await Task.Delay(100))
    {
        var progress = await streams.GetStreamStatsAsync(streamId);
        // The loop polls every 100 ms and gives up after a minute, and the stats are printed
        // either way.
        if (progress!.MessageCount >= stored && progress.UnprocessedCount == 0) break;
    }
}
else
{
    Console.Error.WriteLine($"Stream {streamId} is disabled.");
}

Console.WriteLine(await streams.GetStreamStatsAsync(streamId));
Console.WriteLine($"Dead letters: {await relays.GetDeadLetterCountAsync(streamId)}");
foreach (var deadLetter in await relays.GetDeadLettersAsync(streamId))
    Console.WriteLine($"  {deadLetter.EndpointUrl}: {deadLetter.LastError}");

await host.StopAsync();
// Disposing the host disposes its container, and with it StreamManager, while the connection is
// still open.
await ((IAsyncDisposable)host).DisposeAsync();
// The exit code is 1 only when the stream was not active; failed deliveries or a timed-out wait
// still return 0.
return context is null ? 1 : 0;
