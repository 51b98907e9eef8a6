using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The subject of a successful tool call — the SOURCE thing. Field names mirror
/// the agent prompt's Call summaries (design_built / feature_modified). Every field is
/// optional; a call reports only the ones that fit its shape.</summary>
public sealed record ToolSubject(
    string? Name = null,
    string? Sketch = null,
    string? Face = null,
    FaceSide? FaceSide = null,
    double? DepthMm = null,
    double? RadiusMm = null,
    double? DiameterMm = null,
    double? ThicknessMm = null,
    int? Count = null,
    string? Material = null,
    string? Query = null,
    string? Path = null
);

/// <summary>The document a tool call acted on, for cross-document verification.</summary>
public sealed record ToolDocument(string Title, string? Path);

/// <summary>The feature-engine rejection, verbatim. <see cref="Code"/> is the raw
/// snake_case vocabulary for model-bound output — corrective, not classifying, so the
/// closed enum is the wrong place for it.</summary>
public sealed record ToolFailure(string Code, IReadOnlyDictionary<string, long>? Params = null);

/// <summary>The provenance summary of a tool call: how many sources it drew on, and
/// their titles.</summary>
public sealed record ToolSources(int Count, IReadOnlyList<string>? Titles);

/// <summary>How a successful tool call turned out.</summary>
/// <param name="Requested">What was asked for — the target count.</param>
/// <param name="Notes">Flags from the tool result — additive notes on a reported
/// success.</param>
/// <param name="Screenshot">Viewport snapshot path, when a viewport dump was produced.</param>
public sealed record ToolOutcome(
    int? Requested = null,
    int? Realized = null,
    string? Feature = null,
    ToolVerification? Verification = null,
    ToolOutcomeNotes Notes = ToolOutcomeNotes.None,
    ToolSources? Sources = null,
    string? Screenshot = null
);
