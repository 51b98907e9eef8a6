namespace Vellafen.Drawings.Execution;

using System.Globalization;
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.sldworks;

/// <summary>
/// The one answer to "did <c>IAnnotation.SetPosition2</c> actually move this annotation?".
/// The position is read before and after the call, and a move is only reported when the
/// readback shows it, whatever the call returned.
///
/// What it does NOT claim is that a verified position is a placed annotation: the
/// instance point may move while attached geometry such as a leader stays where it was,
/// so callers keep asking whether geometry followed after their positioning.
/// </summary>
internal static class AnnotationPositionWriter
{
    /// <summary>
    /// Below this, two readouts are the same place: a micrometre.
    /// </summary>
    public const double SamePositionToleranceMetres = 1e-6;

    /// <summary>
    /// These names go into readout messages and ComRead failures, so they read as the API members
    /// rather than as code symbols.
    /// </summary>
    private const string GetMember = "IAnnotation.GetPosition";
    private const string SetMember = "IAnnotation.SetPosition2";

    /// <summary>The readout's own shape: metres to the hundredth of a millimetre.</summary>
    private const string MetresFormat = "0.#####";

    /// <summary>
    /// Unreadable is the last member and falls to the default branch of Verdict, so any new outcome
    /// added here is reported as incomplete unless it gets its own case.
    /// </summary>
    public enum Result
    {
        /// <summary>Both readbacks answered and the point moved.</summary>
        Landed,

        /// <summary>Both readbacks answered and the point was already where it was asked
        /// to go. The annotation kept its position; the answer is not an error.</summary>
        AlreadyThere,

        /// <summary>The point is unchanged after the call — <c>true</c> or <c>false</c>
        /// notwithstanding. A position set that does not take is a move that did not
        /// happen.</summary>
        Unmoved,

        /// <summary>GetPosition did not answer: no annotation, a COM throw on either read,
        /// or a point that is not two numbers. Guessing at a before-or-after point would
        /// report a move that was never confirmed.</summary>
        Unreadable
    }

    /// <summary>
    /// Where an annotation now sits, or none when it cannot be read — a COM throw or a
    /// reply that is not two numbers.
    /// </summary>
    public static double[]? PositionOf(IAnnotation annotation) => Point(ComRead.Attempt<double[]>(GetMember, () => annotation.GetPosition() as double[]));

    /// <summary>
    /// Whether an annotation has moved since <paramref name="from"/> was read. Unreadable
    /// answers "no" — a move that cannot be confirmed is not one.
    /// </summary>
    public static bool MovedFrom(IAnnotation annotation, double[] from)
    {
        // An unreadable readback answers false here, never true, so callers cannot mistake a
        // failed read for a move.
        double[]? now = PositionOf(annotation);
        return now is not null && Apart(from, now);
    }

    /// <summary>
    /// One <c>IAnnotation.SetPosition2</c>, in sheet metres, with the position read before
    /// and after it. The call's answer is surfaced as <see cref="ComRead{T}"/> so a refusal
    /// is distinguishable from no answer.
    /// </summary>
    public static Move To(IAnnotation? annotation, double x, double y)
    {
        // A missing annotation is reported as Unreadable rather than thrown, so callers still get
        // a Move to pass to Verdict.
        if (annotation is null)
            return new Move(Result.Unreadable, null, null, "it exposes no annotation, so IAnnotation.SetPosition2 had nothing to position");

        // Both reads wrap the set, and each is attempted even when an earlier one failed, so the
        // message can say what the set returned alongside the read that failed.
        ComRead<double[]?> before = ComRead.Attempt(GetMember, () => annotation.GetPosition() as double[]);
        ComRead<bool> written = ComRead.Attempt(SetMember, () => annotation.SetPosition2(x, y, 0));
        ComRead<double[]?> after = ComRead.Attempt(GetMember, () => annotation.GetPosition() as double[]);

        // A before-point that is missing or shorter than two numbers counts as unreadable,
        // whatever the after-point shows.
        double[]? was = Point(before);
        if (was is null)
            return new Move(Result.Unreadable, null, Point(after), Unconfirmable(before, written));

        double[]? now = Point(after);
        if (now is null)
            return new Move(Result.Unreadable, was, null, Unconfirmable(after, written));

        // Any movement counts as Landed, even to a point other than the one requested; the check
        // is against the old position, not the target.
        if (Apart(was, now))
            return new Move(Result.Landed, was, now, $"it moved from {Describe(was)} to {Describe(now)}");

        // Reached only when the point did not move: a point within a micrometre of the target on
        // both axes is AlreadyThere, otherwise the set did not take.
        if (!Apart(now, [x, y]))
            return new Move(Result.AlreadyThere, was, now, $"it already sat at the requested {Describe(now)}");

        return new Move(Result.Unmoved, was, now, $"{SetMember} {Answer(written)} and it still reads back at {Describe(now)} rather than " +
                                                   $"the requested {Describe([x, y])}");
    }

    /// <summary>
    /// The shared verdict for an edit whose whole point is a placement. A confirmed move is
    /// a success carrying its placement; an annotation that already sat at the requested
    /// point is a success that changed nothing; a move that did not take is a refusal; and
    /// a move that could not be read back is incomplete, so the drawing is re-read before
    /// it is written again.
    /// </summary>
    public static DrawingEditResult Verdict(Move move, string subject, string whyItMayRefuse,
        NoteLayoutInfo? note = null, DimensionLayoutInfo? dimension = null)
    {
        // Only Landed carries a Placement, and only when both points are present; AlreadyThere
        // marks Changed false so nothing downstream treats it as an edit.
        switch (move.Outcome)
        {
            case Result.Landed:
                return new DrawingEditResult
                {
                    Success = true,
                    Message = $"moved {subject} — {move.Detail}",
                    Placement = move.Before is { } from && move.After is { } to ? SheetPlacement.Between(from, to) : null,
                    Note = note,
                    Dimension = dimension
                };

            case Result.AlreadyThere:
                return new DrawingEditResult
                {
                    Success = true,
                    Changed = false,
                    Message = $"{subject} was not moved: {move.Detail}, so nothing on the sheet changed",
                    Note = note,
                    Dimension = dimension
                };

            case Result.Unmoved:
                return DrawingEditResult.Refuse($"{subject} would not move: {move.Detail}. {whyItMayRefuse}");

            // Unreadable lands here, as incomplete rather than refused, because the set may have
            // taken without the readback showing it.
            default:
                return DrawingEditResult.Incomplete(
                    $"{subject} was written but the move cannot be confirmed: {move.Detail} — re-read the drawing before writing it again");
        }
    }

    /// <summary>
    /// The reason a position could not be confirmed, in the words of what was asked and
    /// what answered, not the enum name.
    /// </summary>
    private static string Unconfirmable(ComRead<double[]?> position, ComRead<bool> written) =>
        $"its position could not be read ({position.Describe()}), so {SetMember} {Answer(written)} proves nothing";

    /// <summary>
    /// A set that threw is worded as failed, distinct from one that answered false.
    /// </summary>
    private static string Answer(ComRead<bool> written) => written.IsMeasured ? "returned " + (written.Value ? "true" : "false") : "failed (" + written.Describe() + ")";

    /// <summary>
    /// Longer arrays are accepted and only their first two entries are used as x and y.
    /// </summary>
    private static double[]? Point(ComRead<double[]?> read) => read.Value is { Length: >= 2 } point ? point : null;

    /// <summary>
    /// Two points are apart when either coordinate differs by more than a micrometre.
    /// </summary>
    private static bool Apart(double[] left, double[] right) => Math.Abs(left[0] - right[0]) > SamePositionToleranceMetres || Math.Abs(left[1] - right[1]) > SamePositionToleranceMetres;

    /// <summary>
    /// The invariant culture keeps the decimal point a dot whatever the machine's locale, so the
    /// readout looks the same everywhere.
    /// </summary>
    private static string Describe(double[] point) => $"[{Metres(point[0])}, {Metres(point[1])}] m";
    private static string Metres(double value) => value.ToString(MetresFormat, CultureInfo.InvariantCulture);

    /// <summary>The outcome of one <c>SetPosition2</c>, with the evidence behind it.</summary>
    /// <param name="Before">The position before the move, when it could be read.</param>
    /// <param name="After">The position read back after it. Absent when it could not be
    /// read.</param>
    /// <param name="Detail">The reason, in the words of what was asked and what answered.</param>
    public readonly record struct Move(Result Outcome, double[]? Before, double[]? After, string Detail)
    {
        /// <summary>
        /// Whether the annotation moved. Only <see cref="Result.Landed"/> qualifies:
        /// <see cref="Result.AlreadyThere"/> left it where it was, and a move that could not
        /// be confirmed is not one.
        /// </summary>
        public bool Landed => Outcome == Result.Landed;
    }
}
