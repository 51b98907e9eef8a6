using System;
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa;

/// <summary>Where a drawing's facts came from: the facts read from the standard and the facts chosen.</summary>
public sealed record DrawingSourceSummary(
    DrawnFrom From,
    IReadOnlyList<DrawnFact> FromStandard,
    IReadOnlyList<DrawnFact> Chosen);

/// <summary>One drawn fact: its value, what it was, and the kinds, count and texts read for it.</summary>
public sealed record DrawnFact(string Code)
{
    /// <summary>
    /// Value and Was stay null unless set.
    /// </summary>
    public string Value { get; init; }
    public string Was { get; init; }
    /// <summary>
    /// Kinds and Texts default to empty, never null, so readers need no null check.
    /// </summary>
    public IReadOnlyList<string> Kinds { get; init; } = Array.Empty<string>();
    /// <summary>
    /// Null means no count was read, which is different from a count of zero.
    /// </summary>
    public int? Count { get; init; }
    public IReadOnlyList<string> Texts { get; init; } = Array.Empty<string>();
}

/// <summary>The QA results of one part type judged under one company drawing standard.</summary>
public sealed record StandardJudgement(
    Vellafen.Drawings.Contracts.CompanyDrawingStandard Standard,
    string PartType,
    IReadOnlyList<DrawingQaResult> Results);
