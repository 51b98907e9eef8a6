using Newtonsoft.Json;

namespace Vellafen.AddIn.Utils;

/// <summary>
/// Windows Error Reporting details collected for a prior session's crash.
/// </summary>
internal sealed record PriorCrashTelemetry(
    [property: JsonProperty("pid")] int Pid,
    [property: JsonProperty("addInVersion")] string? AddInVersion,
    [property: JsonProperty("werReport")] string? ReportStatus,
    [property: JsonProperty("werEvent")] string? EventType,
    [property: JsonProperty("werFatal")] bool? Fatal,
    [property: JsonProperty("hostVersion")] string? HostVersion,
    [property: JsonProperty("faultModule")] string? FaultModule,
    [property: JsonProperty("faultModuleVersion")] string? FaultModuleVersion,
    [property: JsonProperty("exceptionCode")] string? ExceptionCode,
    [property: JsonProperty("faultOffset")] string? FaultOffset,
    [property: JsonProperty("coreClrFault")] bool? CoreClrFault,
    [property: JsonProperty("precedingFaultModule")] string? PrecedingFaultModule);

/// <summary>
/// One conclusion from the prior-session investigation: how a previous session ended.
/// </summary>
internal sealed record SessionExit(
    int Pid,
    SessionExitKind Kind,
    DateTime? LastHeartbeatUtc,
    TimeSpan? Lifetime,
    string? UnfinishedBatch = null);
