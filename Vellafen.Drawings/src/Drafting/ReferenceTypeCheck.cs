using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Drafting;

/// <summary>
/// The outcome of reconciling the detected part type with the reader's verdict, together with the
/// recorded disagreement when a proven type was contradicted by the reader.
/// </summary>
public sealed record ReferenceTypeReconciliation(
    ReferenceTypeCheck Check,
    ReferenceTypeAudit? Audit = null);

/// <summary>
/// A proven part type that the reader contradicted, with the facts the reader gave for its answer.
/// </summary>
/// <param name="Detected">the type the detector proved</param>
/// <param name="Basis">how the detector settled it, for example <c>model</c> or <c>drawing</c></param>
/// <param name="Said">the type the reader gave</param>
/// <param name="Facts">the facts the reader gave for its answer</param>
public sealed record ReferenceTypeAudit(
    string? Detected,
    string? Basis,
    string Said,
    IReadOnlyList<string> Facts)
{

    /// <summary>
    /// The disagreement as one line, with the reader's facts when it gave any.
    /// </summary>
    public string Describe() =>
        $"the detector proved {Detected} ({Basis}) and the blind read said {Said}" +
        (Facts.Count == 0 ? "" : " from: " + string.Join("; ", Facts));
}

/// <summary>
/// Reconciles a detected part type with a reader's verdict; a verdict whose type is outside the
/// detected type's class (assembly versus part) is ignored rather than asked back.
/// </summary>
public static class ReferenceTypeReconciler
{
    /// <summary>
    /// Settle, confirm or ask back the detected part type against the reader's verdict.
    /// A proven type is settled; an unproven one is confirmed by the reader or asked back.
    /// </summary>
    public static ReferenceTypeReconciliation Reconcile(
        PartTypeDecision? detected, ReferencePartTypeVerdict? said)
    {
        // What the rule scopes make of the detector's word: a type they name, or nothing at all.
        var type = detected is { } d ? RuleScopes.ForPartType(d.Type) : null;
        if (type is null) return new(ReferenceTypeCheck.Untyped());
        // A proven type is settled whatever the reader said; the reader's disagreement only
        // becomes an audit record, and an "unsure" answer records nothing.
        if (detected!.IsProven) return new(ReferenceTypeCheck.Settled(type, SettlerOf(detected)), Audit: AuditOf(type, detected, said));
        if (said is null) return new(Unread(type, detected));

        // A reader's type of the same class that differs from the detector's is asked back.
        var byReader = OfItsClass(said.Type, type);
        // Checked before confirmation, so a reader's own differing type wins over a runner-up that
        // happens to match.
        if (byReader is not null && byReader != type) return new(ReferenceTypeCheck.Asked(type, byReader));

        var runnerUp = OfItsClass(said.RunnerUp, type);
        // Either the reader's type or the reader's runner-up matching the detected type is enough
        // to confirm it.
        if (byReader == type || runnerUp == type)
            return new(ReferenceTypeCheck.Settled(type, "confirmed"));

        // Otherwise the reader's runner-up, or failing that the detector's, is asked back.
        var recommended = runnerUp ?? RunnerUpOf(detected, type);
        // With no runner-up from either side, the type drops to untyped rather than staying
        // unconfirmed.
        return new(recommended is null
            ? ReferenceTypeCheck.Untyped()
            : ReferenceTypeCheck.Asked(type, recommended));
    }

    /// <summary>
    /// The reader gave no verdict: ask about the detector's runner-up when it is of the same class and
    /// differs from the type, otherwise leave the type unconfirmed.
    /// </summary>
    static ReferenceTypeCheck Unread(string type, PartTypeDecision detected)
    {
        var runnerUp = RunnerUpOf(detected, type);
        return runnerUp is null
            ? ReferenceTypeCheck.Unconfirmed(type)
            : ReferenceTypeCheck.Asked(type, runnerUp);
    }

    /// The detector's runner-up when it is of the type's class and is not the type itself.
    static string? RunnerUpOf(PartTypeDecision detected, string type) =>
        Other(OfItsClass(RuleScopes.ForPartType(detected.RunnerUp), type), type);

    /// <summary>
    /// Any basis other than "drawing", including null, is reported as "model".
    /// </summary>
    static string SettlerOf(PartTypeDecision detected) =>
        detected.Basis == "drawing" ? "drawing" : "model";

    /// <summary>
    /// The disagreement to record when the reader named a type other than the proven one, or null.
    /// </summary>
    static ReferenceTypeAudit? AuditOf(string type, PartTypeDecision detected, ReferencePartTypeVerdict? said) =>
        said is { } verdict && verdict.Type != "unsure" && verdict.Type != type
            ? new ReferenceTypeAudit(type, detected.Basis ?? "", verdict.Type, verdict.Facts)
            : null;

    /// <summary>
    /// Keeps a reader's answer only when it is a known part type of the same assembly-or-part class
    /// as the detected type; "unsure" and null give null.
    /// </summary>
    static string? OfItsClass(string? said, string type) =>
        said is not null && said != "unsure" &&
            RuleScopes.IsPartType(said) && PartTypes.IsAssembly(said) == PartTypes.IsAssembly(type)
            ? said : null;

    /// <summary>
    /// Ordinal comparison, so an alternative that differs from the type only by case still counts
    /// as different.
    /// </summary>
    static string? Other(string? alternative, string type) =>
        alternative is not null && !string.Equals(alternative, type, StringComparison.Ordinal) ? alternative : null;
}
