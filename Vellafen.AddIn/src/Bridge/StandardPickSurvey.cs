/*
 * Reads each picked file through an injected reader, then plans the pick against what the standard
 * already holds. All outside work goes through four delegates given at construction. An empty pick
 * is planned at once, with no typing and an empty listing. Otherwise the standard is listed, the
 * pick is typed and a plan is built. Where that plan asks to replace, the code asks whether a new
 * standard may be created and marks the offer. A listing that cannot be read makes the survey
 * return null instead of a plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Drawings;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// Surveys a pick of references for a standard and plans what to do with it.
/// </summary>
internal sealed class StandardPickSurvey
{
    /// <summary>
    /// Lists the standard's artifacts; a null result means the listing could not be read.
    /// </summary>
    private readonly Func<DrawingArtifactScope, Task<IReadOnlyList<ListedArtifact>?>> _held;
    private readonly Func<StandardReferencePick, PickedReferences> _type;

    // Reads one file and reports nothing back.
    private readonly Func<string, Task> _reading;
    /// <summary>
    /// Called only when a plan asks to replace, to choose between offering and withholding a new
    /// standard.
    /// </summary>
    private readonly Func<DrawingArtifactScope, Task<bool>> _mayCreateAStandard;

    public StandardPickSurvey(
        Func<DrawingArtifactScope, Task<IReadOnlyList<ListedArtifact>?>> held,
        Func<StandardReferencePick, PickedReferences> type,
        Func<string, Task> reading,
        Func<DrawingArtifactScope, Task<bool>> mayCreateAStandard)
    {
        _held = held ?? throw new ArgumentNullException(nameof(held));
        _type = type ?? throw new ArgumentNullException(nameof(type));
        _reading = reading ?? throw new ArgumentNullException(nameof(reading));
        _mayCreateAStandard = mayCreateAStandard ?? throw new ArgumentNullException(nameof(mayCreateAStandard));
    }

    /// <summary>
    /// Reads every picked file, then plans the pick against what the standard already holds.
    /// Returns null where the standard's listing could not be read.
    /// </summary>
    public async Task<ReferencePickPlan?> RunAsync(
        DrawingArtifactScope scope,
        StandardReferencePick pick,
        string? declaredPartType)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(pick);

        // A pair's model path is read before its drawing paths, in the order the pairs are given.
        foreach (string path in pick.Pairs.SelectMany(pair => pair.DrawingPaths.Prepend(pair.ModelPath)))
        {
            await _reading(path).ConfigureAwait(false);
        }

        // Nothing to decide about.
        if (pick.Pairs.Count == 0)
        {
            return Planned(scope, pick, PickedReferences.None, declaredPartType, Array.Empty<ListedArtifact>());
        }

        // Checked after each awaited step, so a lease that ends during the survey throws
        // OperationCanceledException instead of returning a plan.
        CancellationToken signedOut = scope.Lease.Ended;
        signedOut.ThrowIfCancellationRequested();
        IReadOnlyList<ListedArtifact>? held = await _held(scope).ConfigureAwait(false);
        signedOut.ThrowIfCancellationRequested();
        if (held is null)
        {
            return null; // Not judged, not decided.
        }

        PickedReferences typing = _type(pick);
        signedOut.ThrowIfCancellationRequested();

        ReferencePickPlan plan = Planned(scope, pick, typing, declaredPartType, held);
        // A plan that replaces nothing is returned without asking about a new standard.
        if (!plan.AsksToReplace)
        {
            return plan;
        }

        bool mayCreate = await _mayCreateAStandard(scope).ConfigureAwait(false);
        signedOut.ThrowIfCancellationRequested();
        return plan with
        {
            NewStandard = mayCreate ? NewStandardOffer.Offered : NewStandardOffer.Withheld
        };
    }

    /// <summary>
    /// Each plan gets a new id: a Guid written as 32 hex digits with no hyphens.
    /// </summary>
    private static ReferencePickPlan Planned(
        DrawingArtifactScope scope,
        StandardReferencePick pick,
        PickedReferences typing,
        string? declaredPartType,
        IReadOnlyList<ListedArtifact> listed) =>
        ReferencePickPlan.Of(
            Guid.NewGuid().ToString("N"),
            scope,
            pick,
            typing,
            declaredPartType,
            listed,
            Vellafen.Drawings.Reference.DrawingFingerprint.FromFile);
}
