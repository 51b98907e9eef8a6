using Vellafen.FeatureEngine.Base;

namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Says when OMITTING the round's long-name field binds a sketch the same round created.
///
/// Only the sketch-name fields of feature operations bind this way; every other primary entity
/// field must be named.
/// </summary>
public static class SameRoundSketchBinding
{
    /// <summary>The long-name fields that bind a round's sketch.
    /// `sketchName` is the controlled feature's sketch; `profileSketchName` is `create_sweep`'s
    /// profile sketch, bound the same way.</summary>
    private static readonly string[] BindableFields = ["sketchName", "profileSketchName"];

    /// <summary>
    /// The long-name field bound the same way — OMITTED while this round created the
    /// sketch, NAMED when an earlier round did — or <c>null</c> when the contract has none.
    /// </summary>
    public static string? FieldFor(string? primaryEntityField) =>
        primaryEntityField is { Length: > 0 } && Array.Exists(BindableFields,
            field => string.Equals(field, primaryEntityField, StringComparison.OrdinalIgnoreCase))
            ? primaryEntityField : null;

    /// <summary>
    /// Whether this contract's primary entity field is one the same round's sketch binds — the
    /// feature operations (extrude, revolve, sweep, loft, cut, …). Reading the <em>bound</em>
    /// field keeps the two verdicts one decision: a `create_sweep` declaring `guidePid` is a
    /// feature op by its group, but its omission does not bind.
    /// </summary>
    public static bool Supports(NativeToolContract contract) =>
        contract is not null && FieldFor(contract.PrimaryEntityField) is not null;

    /// <summary>
    /// The model-facing statement of the same fact <see cref="Supports"/> licenses — ONE sentence,
    /// owned here, so every description that states it says the same thing.
    /// </summary>
    public static string GuidanceFor(string field) =>
        $"OMIT {field} when this round created the sketch — the host binds it, so the sketch and its " +
        $"feature ride in one round. Name {field} only for a sketch from an earlier round.";
}
