namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What drawing mode is shown before it decides. It reads the same facts the
/// narration reads — the model's or the sheet's read-only indexes — so the
/// model judging the message and the model narrating the answer work from one
/// account, and naming a standard or scale stops being enough to produce one.
///
/// The picture is carried for exactly one decision: which part a part-named
/// request is about when the user addressed it without a number. The two are
/// the same part by construction — live part names come from the same
/// drawn-part set the picture is captured from — which is why the number,
/// which is exact, is asked for rather than matched from the same words.
/// </summary>
internal sealed record DrawingRoutingEvidence(
    string? ModelFacts,
    string? DrawingFacts,
    byte[]? ModelPicture);
