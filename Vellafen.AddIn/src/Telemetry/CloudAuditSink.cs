using Vellafen.AddIn.Core.Usage;
using Vellafen.FeatureEngine.Audit;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Telemetry
{
    // Mirrors each Feature Engine operation-audit entry to the cloud telemetry
    // backend (kind = ops_audit). Best-effort and side-effect free:
    // VellafenTelemetry.Emit queues + spools + uploads on its own background
    // timer, and never throws into the caller.
    public sealed class CloudAuditSink : IOperationAuditSink
    {
        public void Append(OperationAuditEntry entry)
        {
            try
            {
                // Reparses the file writer's line so the cloud record matches the local audit file
                // field for field.
                var token = JToken.Parse(AuditFileWriter.BuildJsonLine(entry));
                if (token is JObject ops)
                {
                    // Stitch the active agent trace id onto this record
                    // (only when an agent trace is active).
                    var activeTraceId = AgentTraceContext.Current?.TraceId;
                    // Added only to a JSON object; any other token is sent without a trace id.
                    if (!string.IsNullOrEmpty(activeTraceId))
                        ops["traceId"] = activeTraceId;
                }

                var summary = (entry.Success ? "ok " : "fail ") + entry.Tool;
                VellafenTelemetry.Emit(
                    "ops_audit",
                    TelemetryLevel.Info,
                    summary,
                    token);
            }
            catch
            {
                // Telemetry must never destabilize the host or the audited operation.
            }
        }
    }
}
