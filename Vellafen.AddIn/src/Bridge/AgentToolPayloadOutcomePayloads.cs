using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Response-shape records for the agent-tool payload and outcome contract.
/// The contract names a uniform shape for every tool so downstream
/// agent-loop code can deconstruct cleanly.
///
/// <para>Records carry named properties and participate in
/// <c>with</c>-expressions, so an `Outcome with { Realized = N }` shape
/// lands without ceremony.</para>
/// </summary>
internal sealed record AgentToolSubjectPayload(
    string? Name = null,
    string? Sketch = null,
    string? Face = null,
    string? FaceSide = null,
    double? DepthMm = null,
    double? RadiusMm = null,
    double? DiameterMm = null,
    double? ThicknessMm = null,
    int? Count = null,
    string? Material = null,
    string? Query = null,
    string? Path = null);

internal sealed record AgentToolDocumentPayload(
    string Title,
    string? Path = null);

/// <summary>
/// Params holds only whole-number values keyed by name, so a failure can carry counts or limits but
/// no text or fractional measurements. A null Params means the code has no parameters.
/// </summary>
internal sealed record AgentToolFailurePayload(
    string Code,
    IReadOnlyDictionary<string, long>? Params = null);

internal sealed record AgentToolSourcesPayload(
    int Count,
    IReadOnlyList<string> Titles);

/// <summary>
/// Every field is optional, so a tool reports only what applies to it. Requested and Realized are
/// separate so a partial result, such as three of four requested, stays visible.
/// </summary>
internal sealed record AgentToolOutcomePayload(
    int? Requested = null,
    int? Realized = null,
    string? Feature = null,
    string? Verification = null,
    IReadOnlyList<string>? Notes = null,
    AgentToolSourcesPayload? Sources = null,
    string? Screenshot = null);
