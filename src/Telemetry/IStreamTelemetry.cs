/*
 * Tracing hooks that may return null instead of a started Activity.
 */
using System.Diagnostics;

namespace SelroLix.Core.Telemetry;

public interface IStreamTelemetry : IDisposable
{
    Activity? StartBatchWriteActivity(int messageCount);
    Activity? StartRelayActivity(string endpointUrl);
}
