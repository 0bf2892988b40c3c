/*
 * Gives each stream its own tracing source and, when an endpoint is set, a tracer provider that
 * exports that source's activities over OTLP gRPC. The Start methods open activities tagged with
 * the stream id and hand them to the caller. The caller owns each activity and ends it by
 * disposing it, as BatchWriter does with a using block. Dispose releases the source and the
 * provider together.
 */
using System.Diagnostics;
using System.Text.Json;
using OpenTelemetry;
using OpenTelemetry.Exporter;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;

namespace SelroLix.Core.Telemetry;

public sealed class StreamTelemetry : IStreamTelemetry, IDisposable
{
    private readonly ActivitySource _activitySource;
    private readonly string _streamId;
    private readonly TracerProvider? _tracerProvider;

    public StreamTelemetry(string streamId, string? otelEndpoint, string? otelHeaders)
    {
        _streamId = streamId;
        // The source name includes the stream id, and the provider below subscribes to exactly
        // this name, so each stream's provider exports only its own spans.
        _activitySource = new ActivitySource($"SelroLix.{streamId}");

        if (!string.IsNullOrEmpty(otelEndpoint))
        {
            _tracerProvider = Sdk.CreateTracerProviderBuilder()
                .AddSource(_activitySource.Name)
                .AddOtlpExporter(opt =>
                {
                    opt.Endpoint = new Uri(otelEndpoint);
                    opt.Protocol = OtlpExportProtocol.Grpc;

                    // Parse headers if provided (JSON dictionary)
                    if (!string.IsNullOrEmpty(otelHeaders))
                    {
                        // The headers setting is a JSON object of strings, flattened into the
                        // exporter's comma-separated key=value form; for example {"a":"1","b":"2"}
                        // becomes "a=1,b=2".
                        var headers = JsonSerializer.Deserialize<Dictionary<string, string>>(otelHeaders);
                        if (headers != null)
                        {
                            opt.Headers = string.Join(",", headers.Select(kvp => $"{kvp.Key}={kvp.Value}"));
                        }
                    }
                })
                .Build();
        }
    }

    public Activity? StartIngestActivity()
    {
        // StartActivity returns null when nothing listens to the source, as when no endpoint was
        // configured, hence the null-conditional tag calls and the nullable return.
        var activity = _activitySource.StartActivity("ingest", ActivityKind.Server);
        activity?.SetTag("stream.id", _streamId);
        return activity;
    }

    public Activity? StartBatchWriteActivity(int messageCount)
    {
        var activity = _activitySource.StartActivity("batch_write", ActivityKind.Internal);
        activity?.SetTag("stream.id", _streamId);
        activity?.SetTag("message.count", messageCount);
        return activity;
    }

    public Activity? StartRelayActivity(string endpointUrl)
    {
        var activity = _activitySource.StartActivity("relay", ActivityKind.Client);
        activity?.SetTag("stream.id", _streamId);
        activity?.SetTag("endpoint.url", endpointUrl);
        return activity;
    }

    public void Dispose()
    {
        _activitySource?.Dispose();
        _tracerProvider?.Dispose();
    }
}
