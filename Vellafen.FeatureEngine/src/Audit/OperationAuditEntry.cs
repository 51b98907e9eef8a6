/*
 * One audited tool call: request, tool, input and result JSON, duration and success; string fields
 * start empty rather than null.
 */
namespace Vellafen.FeatureEngine.Audit;

public sealed record OperationAuditEntry
{
    public DateTimeOffset Timestamp { get; init; }
    public string RequestId { get; init; } = "";
    public string Tool { get; init; } = "";
    public string InputJson { get; init; } = "";
    public string ResultJson { get; init; } = "";
    public long DurationMs { get; init; }
    public bool Success { get; init; }
}
