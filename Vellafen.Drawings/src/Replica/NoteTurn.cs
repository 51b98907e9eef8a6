namespace Vellafen.Drawings.Replica;

using Vellafen.Drawings.Contracts.Ddm;

/// <summary>
/// <b>READING A NOTE'S TURN, AND COMPARING A note.Angle AGAINST IT.</b>
///
/// SolidWorks reports <c>INote.Angle</c> the way SolidWorks's own API reports everything else: counter-
/// clockwise, INDEPENDENT OF VIEW ORIENTATION (measured, IView.RotateDrawingView against IAnnotationView.
/// GetRotation: a view's GetRotation tracks its rotation, Note.Angle never moved, and a decomposed bearing
/// moved with it). A NOTE IS NOT A rotated_draw SHEET GEOMETRY: that is a SKETCH whose start,
/// end, offsets and arc interpretation the RESIDUAL replays geometrically after its own Rotate, and turning
/// the sheet is what relies on that to keep the three views together, so its lines carry nothing a check
/// interprets geometrically. A note's exchange angle IS its geometry (a position on the sheet), so a turned
/// sheet's notes are measured against <c>SheetView.SheetRotationRad</c> — the same declared quantity the
/// residual is told and an HLR line's exchange direction is compared with: 0 (SolidWorks's own sense) on a
/// sheet. Nothing else happens — no extent gate, no note coverage gate, no reference
/// geometry — so the SMALLEST rotated_draw the derivation produces prints the same one-pair answer on a
/// sheet and on a turned one.
///
/// The comparison is BUILD-ROOTED, as the whole contract is: the persisted DDM note's
/// angle and the laid note's are each already decoded to one build's angle, and carrying a VALUE across
/// a build boundary is what the contract refuses. A laid note's angle is its writer's assignment,
/// verified by reading back: the reader decodes whatever that assignment FOUND on
/// disk, so what is compared is the reader's reading against the reference, and the one writing rule
/// is that SolidWorks TURNS THE TEXT, not the note.
///
/// SolidWorks may report a note's turn offset by whole turns, so the angle is compared MODULO A FULL TURN.
/// </summary>
internal static class NoteTurn
{
    /// <summary>One FULL TURN, what a note's reading is compared MODULO: every turn a note could reach is
    /// a full-turn offset of one such turn, so reading back 0 at a sheet turn of 0° and 2π at 360°+ is what
    /// "the drawn note's turn" MEANS (the page's absolute turn).</summary>
    private const double FullTurn = 2 * Math.PI;

    /// <summary>Half a turn: a straight note reads 0 or π.</summary>
    private const double HalfTurn = Math.PI;

    /// <summary>No turn: 0 rad.</summary>
    public const double None = 0;

    /// <summary>How far apart, in radians, two turns may read and still be the same turn.</summary>
    private const double SameTurnRad = 0.001;

    /// <summary>
    /// The turn a persisted note drew its text at, as the reader recorded it: the first text that bears
    /// an angle, wrapped into one full turn; null when no text bears one.
    /// </summary>
    public static double? Drawn(DdmNote note) =>
        note.DisplayData?.Texts.Select(static text => text.AngleRad).FirstOrDefault(static angle => angle is not null)
        is { } angle
            ? Wrapped(angle)
            : null;

    /// <summary>
    /// Distance measured AROUND THE CIRCLE, so two readings a full turn apart are the same turn, where the
    /// naive difference would call them 2π apart.
    /// </summary>
    public static bool Same(double left, double right)
    {
        // Wrapping the difference into one turn makes 0.0005 and 2π − 0.0005 land about 0.001
        // apart instead of nearly 2π.
        var apart = Wrapped(left - right);

        // The shorter arc is taken, so a difference of 6.2828 rad counts as about 0.0004 rad and
        // reads as the same turn.
        return Math.Min(apart, FullTurn - apart) <= SameTurnRad;
    }

    /// <summary>
    /// True for a turn that reads level: 0 or half a turn, within <see cref="SameTurnRad"/>.
    /// </summary>
    public static bool Level(double angle) => Same(angle, 0) || Same(angle, HalfTurn);

    /// <summary>
    /// C#'s % keeps the sign of the dividend, so adding a full turn and taking % again maps
    /// negatives into [0, 2π): -π/2 becomes 3π/2.
    /// </summary>
    private static double Wrapped(double angle) => ((angle % FullTurn) + FullTurn) % FullTurn;
}
