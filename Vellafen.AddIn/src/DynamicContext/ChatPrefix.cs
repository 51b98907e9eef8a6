/*
 * Records the settings a chat prefix was built under and tests whether it still fits a given model
 * and turn policy.
 */
using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

internal sealed record ChatPrefix(
    string ModelId,
    string ModeToken,
    bool ReadOnly,
    TurnPurpose Purpose,
    string? ComposedDocType,
    string? FollowedDocType,
    DocumentGuidance? AnnouncedGuidance,
    IReadOnlyList<string> UnlockedTools)
{
    /// <summary>
    /// The model id matches ignoring case, but the mode token must match exactly; doc types,
    /// guidance and unlocked tools play no part in the match.
    /// </summary>
    public bool Serves(string modelId, TurnExecutionPolicy turnPolicy) =>
        string.Equals(ModelId, modelId, StringComparison.OrdinalIgnoreCase)
        && string.Equals(ModeToken, turnPolicy.SelectedModeToken, StringComparison.Ordinal)
        && ReadOnly == turnPolicy.IsEffectivelyReadOnly
        && Purpose == turnPolicy.Purpose;
}
