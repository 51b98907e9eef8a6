// ReviewedItem - a finding the reviewer was shown, and what the sheet names it as.
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;

namespace Vellafen.Drawings.Qa.Review;

/// <summary>
/// Elements hold the sheet's names for what the finding cites, distinct and in citing order; empty
/// when none resolve.
/// </summary>
public sealed record ReviewedItem(
    ReviewRevision Revision,
    IReadOnlyList<string> Elements);

/// <summary>
/// Items keep measured findings ahead of model findings.
/// </summary>
public sealed record ReviewAnswer(
    ReviewSheetOutcome Outcome,
    IReadOnlyList<ReviewedItem> Items);

/// <summary>
/// What happened on a run, as the boundary saw it - separately: whether the picture reached the model, whether
/// the model answered at all, whether the reference read.
/// </summary>
public sealed record ReviewRun(bool ImageSent, bool ModelAnswered, bool ReferenceRead);
