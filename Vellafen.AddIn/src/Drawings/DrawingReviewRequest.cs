/*
 * Immutable record bundling the inputs for one drawing review; the chat scope and focus are
 * optional, and the focus defaults to a full review.
 */
using System.Collections.Generic;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Qa;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings;

public sealed record DrawingReviewRequest(
    string DrawingPath,
    DrawingPlan Plan,
    IReadOnlyList<string> CreatedViews,
    CompanyDrawingStandard Standard,
    string UserRequest,
    DrawingChatScope? Chat = null,
    DrawingReviewFocus Focus = DrawingReviewFocus.Full)
{
    /// <summary>
    /// This is init-only and outside the positional constructor, so it is set through an object
    /// initializer or a with-expression and stays null otherwise.
    /// </summary>
    public DrawingVisualReview? Carried { get; init; }
    /// <summary>
    /// Record equality compares this array by reference, so two requests holding identical image
    /// bytes in separate arrays are not equal.
    /// </summary>
    public byte[]? ReferenceSheetPng { get; init; }
}
