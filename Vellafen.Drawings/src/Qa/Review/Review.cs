using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Qa.Gates;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// One group of review findings of the same kind in one view, worded as a single sentence by
/// <see cref="English"/>.
/// </summary>
public sealed record MeasuredGroup(
    string Id,
    ReviewFoundKind Kind,
    string ViewId,
    IReadOnlyList<string> Cites,
    IReadOnlyList<ReviewSubject> Subjects,
    int More,
    double? HeightMm,
    IReadOnlyList<string> Codes,
    IReadOnlyList<string> Messages)
{
    /// <summary>
    /// The placeholders are replaced in order with ordinal matching; a kind text without a
    /// placeholder is left unchanged there. With no height, "{height}" becomes an empty string, and
    /// More is passed so the subject list can mention the count of other items.
    /// </summary>
    public string English => Kind.English
        .Replace("{subjects}", ReviewListWords.Named(Subjects.Select(subject => subject.English).ToList(), More), StringComparison.Ordinal)
        .Replace("{height}", HeightMm is { } heightMm ? PackText.Number(heightMm) : "", StringComparison.Ordinal);
}

/// <summary>
/// A finding that was skipped, with its kind, code, cited rows and the reason it was skipped.
/// </summary>
public sealed record MeasuredSkip(string Kind, string Code, IReadOnlyList<string> Cites, string Because);
