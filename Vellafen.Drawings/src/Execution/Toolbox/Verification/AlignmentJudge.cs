/*
 * Judges a view's alignment expectation against the group's before and after reads. Judge finds
 * the subject view and resolves the requested alignment; "release" goes to Released, which checks
 * whether the view's current alignment still ties it to its parent, and any other alignment goes
 * to OnOneLine, which compares both views' positions along the shared axis. Every verdict carries
 * the Claims predicate so that changes to the view's alignment, base view or position count toward
 * it.
 */
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Reference;
using Vellafen.FeatureEngine.Base;
using swconst = SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Execution.Toolbox.Verification;

/// <summary>
/// A view's alignment or line-up expectation:
/// a release is held against whether the view is still tied to its parent, any other
/// alignment against the two views sitting on one line along the shared axis.
/// </summary>
internal static class AlignmentJudge
{
    public static Judgement Judge(GroupReads reads, StatementScope scope, LinesUpWith lines)
    {
        var subjectKey = scope.Subject(DdmElementKind.View);
        var view = subjectKey == null ? null : reads.After.GetValueOrDefault(subjectKey);
        if (view == null) return RequirementJudge.NotThere(reads, scope, subjectKey);
        // A view with no alignment reading is ruled missing, not unobservable.
        if (!view.Carries(DdmFields.View.Alignment)) return Judgement.Missing(RequirementJudge.Mismatch(view, DdmFields.View.Alignment));
        var alignment = scope.Requested(lines.Alignment)?.AsText();
        if (alignment == null) return Judgement.Unobservable(scope.Unresolved(lines.Alignment));
        // Null when the view had no reading before the group, so Reading shows only the value
        // after.
        var was = reads.Before.GetValueOrDefault(view.Key);
        if (alignment == "release")
            return Released(view, was, Claims(view));
        var other = scope.Requested(lines.Other)?.AsText();
        if (other == null) return Judgement.Unobservable(scope.Unresolved(lines.Other));
        if (scope.ViewAfter(other) is { } onto) return OnOneLine(view, was, onto, alignment, Claims(view));
        return Judgement.Missing(
            DdmElementNames.Of(DdmElementKind.View, other) + " is not on the sheet after the group");
    }

    private static Judgement Released(DdmElement view, DdmElement? was, Func<DdmChange, bool> claims)
    {
        var evidence = Reading(view, was, DdmFields.View.Alignment);
        // An alignment text that names no swViewAlignment_e value fails the pattern and so counts
        // as released.
        return SwEnumNames.ValueOf<swconst.swViewAlignment_e>(view.Value(DdmFields.View.Alignment).AsText()) is { } current
               && DrawingViewRelationOps.AlignedToParent(current)
            ? Judgement.NotObserved(evidence + ", so it is still tied to its parent", claims) : Judgement.Proven(evidence, claims);
    }

    private static Judgement OnOneLine(DdmElement view, DdmElement? was, DdmElement other, string alignment, Func<DdmChange, bool> claims)
    {
        var evidence = Reading(view, was, DdmFields.View.Position);
        if (view.Value(DdmFields.View.Position).AsCoordinates() is not { } ours
            || other.Value(DdmFields.View.Position).AsCoordinates() is not { } theirs)
            return Judgement.Unobservable(evidence + ", and where " + other.Name + " sits was not read");
        var axis = AlignViewTool.SharedAxis(alignment);
        // The axis index picks one coordinate: with ours at 0.1 and theirs at 0.1004, off is
        // 0.0004, which is within 0.001, so the views count as on one line.
        var off = Math.Abs(ours[axis] - theirs[axis]);
        return off <= 0.001
            ? Judgement.Proven($"{evidence}, on one {alignment} line with {other.Name}", claims)
            : Judgement.NotObserved($"{evidence}, {UnitConvert.MillimetreText(off)} mm off the {alignment} line through {other.Name}", claims);
    }

    /// <summary>
    /// Shows "before -&gt; after" when a reading from before exists, or the current value alone
    /// when it does not.
    /// </summary>
    private static string Reading(DdmElement view, DdmElement? was, DdmField field) => was is null
        ? $"{view.Name} {field} reads {view.Value(field).Show()}"
        : $"{view.Name} {field} {was.Value(field).Show()} -> {view.Value(field).Show()}";

    /// <summary>
    /// Matches changes on this view's key for any of the three fields that alignment can move.
    /// </summary>
    private static Func<DdmChange, bool> Claims(DdmElement view) => change =>
        change.Key == view.Key && (change.Field == DdmFields.View.Alignment || change.Field == DdmFields.View.BaseView || change.Field == DdmFields.View.Position);
}
