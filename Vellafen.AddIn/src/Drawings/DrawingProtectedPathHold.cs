/*
 * Turns a protected-path verdict into a hold that carries a chat code, English prose and a detail
 * payload, or into null when nothing is refused. For maps a single verdict. ForTheDrawingOf checks
 * the model path and then the drawing path derived from it, and returns the first hold it finds.
 * WhenTheRulesCouldNotBeRead keeps only the unreadable-rules case. Said wraps any hold as
 * localized text for the bridge.
 */
using Vellafen.Drawings;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The path the drawing in hand hangs on is protected, so the drawing is held back rather than handed out.
///
/// The guard it answers to is the same one the model tools use (<see cref="ProtectedPathGuard"/>), so a
/// path it names is refused the same way here.
/// </summary>
/// <param name="Code">
/// <c>agent.protectedPathRefused</c> when the protection rules could not be read, or
/// <c>agent.protectedPathBlocked</c> when a protection rule names the path.
/// </param>
/// <param name="Prose">
/// English the chat carries alongside the code.
/// </param>
/// <param name="Detail">
/// For <c>agent.protectedPathRefused</c>, the path itself. In the other case it is the protection
/// pattern that set the hold on.
/// </param>
internal readonly record struct DrawingProtectedPathHold(string Code, string Prose, string Detail)
{
    /// <summary>
    /// The hold as localized text, with <see cref="Detail"/> as its payload.
    /// </summary>
    internal Vellafen.AddIn.Core.Bridge.LocalizedText Said =>
        new(Code, Prose, Vellafen.AddIn.Core.Bridge.LocalizedPayload.Detail(Detail));

    /// <summary>
    /// What <paramref name="verdict"/> costs the drawing in hand — null when it does not refuse.
    /// </summary>
    internal static DrawingProtectedPathHold? For(ProtectedPathVerdict verdict, string modelPath)
    {
        // A verdict that does not refuse yields null, so callers can chain checks with ?? and fall
        // through to the next path.
        if (!verdict.Refuses)
        {
            return null;
        }

        // Only the unreadable-rules outcome counts as "refused". Any other refusing outcome
        // becomes "blocked", and its detail is the matching pattern rather than the path.
        bool cannotWriteBack = verdict.Outcome is ProtectedPathOutcome.RulesCannotBeRead;
        return new DrawingProtectedPathHold(
            Code: cannotWriteBack ? "agent.protectedPathRefused" : "agent.protectedPathBlocked",
            Prose: ProtectedPathRefusal.Explain(verdict, modelPath),
            Detail: cannotWriteBack ? modelPath : verdict.Pattern);
    }

    /// <summary>
    /// What the resolved <paramref name="modelPath"/> and the drawing beside it cost the drawing in
    /// hand. The model path is checked first; when it is not refused, the drawing's own path is.
    /// </summary>
    internal static DrawingProtectedPathHold? ForTheDrawingOf(string modelPath)
    {
        // The drawing path is worked out before either check runs, even when the model path alone
        // decides the result.
        string drawingPath = VellafenDrawingNames.First(modelPath);
        // Because of ??, the drawing path is evaluated only when the model path gives no hold. The
        // hold's prose and detail name whichever path refused.
        return For(ProtectedPathGuard.EvaluatePath(modelPath), modelPath)
            ?? For(ProtectedPathGuard.EvaluatePath(drawingPath), drawingPath);
    }

    /// <summary>
    /// A hold only when the verdict says the protection rules could not be read; any other outcome
    /// gives none.
    /// </summary>
    internal static DrawingProtectedPathHold? WhenTheRulesCouldNotBeRead(
        ProtectedPathVerdict verdict, string modelPath) =>
        verdict.Outcome is ProtectedPathOutcome.RulesCannotBeRead
            ? For(verdict, modelPath)
            : null;
}
