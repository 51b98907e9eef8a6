using System.Collections.Generic;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>What we can draw faces for, or that the library is not built in.</summary>
internal sealed record DrawingReadinessPayload(
    bool Available,
    string? StandardId);

/// <summary>The library's standard-backed templates, for the template picker.</summary>
internal sealed record DrawingBrowseTemplatePayload(string Path);

/// <summary>
/// Plan for importing reference drawings into StandardId. Error and Cancelled sit beside the lists,
/// so a failed or cancelled plan still has this same shape.
/// </summary>
internal sealed record ReferencePlanPayload(
    string StandardId,
    string PlanId,
    bool Cancelled,
    string? Error,
    IReadOnlyList<RefusedReferencePayload> Refused,
    IReadOnlyList<ReferenceQuestionPayload> Questions,
    int FilesWithoutAQuestion = 0,
    bool OffersNewStandard = false,
    bool AtStandardsLimit = false);

/// <summary>
/// NamesakePath is non-nullable, so a refusal with no namesake still carries a string.
/// </summary>
internal sealed record RefusedReferencePayload(
    string FileName,
    string Reason,
    string NamesakePath,
    /// <summary>
    /// The one fact behind the reason - the missing tag, the bad value.
    /// Blank where the reason says all it needs to.
    /// </summary>
    string Detail);

/// <summary>
/// A null PartType is a legal question; the options offer files to settle it.
/// </summary>
internal sealed record ReferenceQuestionPayload(
    string? PartType,
    IReadOnlyList<string> Held,
    IReadOnlyList<ReferenceOptionPayload> Options);

internal sealed record ReferenceOptionPayload(string OptionId, string FileName);

/// <summary>
/// PlanId ties the type prompts back to the plan they follow.
/// </summary>
internal sealed record ReferenceTypingPayload(
    string PlanId,
    IReadOnlyList<ReferenceTypeQuestionPayload> Questions);

/// <summary>
/// One reference whose part type the engineer is asked for: the option the answer quotes, the
/// file, and the part types offered.
/// </summary>
internal sealed record ReferenceTypeQuestionPayload(string OptionId, string FileName, IReadOnlyList<string> Choices);
