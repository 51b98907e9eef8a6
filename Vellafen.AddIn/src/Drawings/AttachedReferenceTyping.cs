using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// What the picked models say about themselves before anything is placed.
///
/// <c>Classified</c> holds the classification of every picked path. <c>Refused</c> holds a
/// refusal for each path that came back without a part type and is not waiting for its drawing.
/// </summary>
public sealed record PickedReferences(
        IReadOnlyDictionary<string, AttachedReferenceClassification> Classified,
        IReadOnlyDictionary<string, PickRefusal> Refused)
{
    /// <summary>
    /// Empty on both sides; a lookup in it finds no classification and no refusal for any path.
    /// </summary>
    public static readonly PickedReferences None = new(
        new Dictionary<string, AttachedReferenceClassification>(),
        new Dictionary<string, PickRefusal>());

    /// <summary>
    /// Null means either that the path was classified without refusal or that it was never picked.
    /// </summary>
    public PickRefusal? RefusalFor(string path) => Refused.GetValueOrDefault(path);

    /// <summary>
    /// This path's own classification as typing; a path that was never classified is handed on
    /// as null.
    /// </summary>
    public ArtifactTyping TypingOf(string path) =>
        ArtifactTyping.For(Classified.GetValueOrDefault(path));
}

/// <summary>
/// What one picked reference resolves to, under its pair id: the model's own part type, the
/// refusal it answered with, or, for a part type that is not proven yet, that its type waits
/// for its drawing.
/// </summary>
public sealed record AttachedReferenceClassification(
    string? PartType,
    string PairId,
    PickRefusal? Refusal = null,
    bool TypeWaitsForItsDrawing = false)
{
    public static AttachedReferenceClassification Of(ModelTyping typing, string pairId)
    {
        var decision = typing.Decision;
        var partType = decision is not null
            ? RuleScopes.ForPartType(decision.Type)
            : null;

        // Without a decision, or with a type that maps to no part type, the typing's own refusal
        // is carried, which may itself be null.
        if (partType is null)
            return new AttachedReferenceClassification(null, pairId, typing.Refusal);

        // An unproven part type is not written yet: it waits for its drawing.
        return decision!.IsProven
            ? new AttachedReferenceClassification(partType, pairId)
            : new AttachedReferenceClassification(null, pairId, TypeWaitsForItsDrawing: true);
    }
}

/// <summary>
/// One pick's own refusal: the reason, the namesake path when another model stands for this
/// pick, and the reading's own detail.
/// </summary>
public sealed record PickRefusal(string Reason, string? NamesakePath = null, string? Detail = null);

/// <summary>
/// Reads what each picked model says about itself and records the answer under the model's
/// path and every drawing path of its pair.
/// </summary>
public static class AttachedReferenceTyping
{
    /// <summary>
    /// Every picked path against what its model says about itself. A pair's model is asked once,
    /// and the answer, with the pair id taken from the model's fingerprint, is recorded under the
    /// model path and each of its drawing paths. Paths are compared ignoring case.
    /// </summary>
    public static Dictionary<string, AttachedReferenceClassification> Classify(
            IReadOnlyList<StandardReferencePair> pairs,
            Func<string, ModelTyping> typeModel)
    {
        ArgumentNullException.ThrowIfNull(pairs);
        ArgumentNullException.ThrowIfNull(typeModel);

        // Keys ignore case, so two picks differing only in letter case share one entry and the
        // later one wins.
        var byPath = new Dictionary<string, AttachedReferenceClassification>(StringComparer.OrdinalIgnoreCase);

        foreach (var pair in pairs)
        {
            // The model is asked once per pair, before its paths are recorded, however many
            // drawings the pair has.
            var answer = AttachedReferenceClassification.Of(
                typeModel(pair.ModelPath), ReferencePairId.ForModel(DrawingFingerprint.FromFile(pair.ModelPath)));
            byPath[pair.ModelPath] = answer;
            // Every drawing path of the pair gets the very same answer object as its model, so a
            // drawing is never classified on its own; a path seen again in a later pair is
            // overwritten by that pair's answer.
            foreach (var path in pair.DrawingPaths) byPath[path] = answer;
        }

        return byPath;
    }

    /// <summary>
    /// The same classification, with each model typed by SolidWorks on its own thread.
    /// </summary>
    public static Dictionary<string, AttachedReferenceClassification> Classify(
        IReadOnlyList<StandardReferencePair> pairs,
        ISldWorks swApp,
        ISolidWorksThreadDispatcher solidWorksThread)
    {
        // Each model is typed through the dispatcher, so the SolidWorks calls run on its thread.
        return Classify(pairs, modelPath =>
            PairedModelTyping.TypeWithin(solidWorksThread, swApp, modelPath));
    }

    /// <summary>
    /// Classifies the picked pairs and derives their refusals; a missing or silent SolidWorks
    /// refuses every path rather than throwing.
    /// </summary>
    public static PickedReferences ClassifyPairs(
            IReadOnlyList<StandardReferencePair> pairs,
            ISldWorks? swApp,
            ISolidWorksThreadDispatcher solidWorksThread)
    {
        // Without SolidWorks every picked path is refused for the same reason.
        if (swApp is null)
        {
            Logger.Info("[Settings] SolidWorks is not available, so no picked model can be typed.");
            // All paths, model and drawing alike, get one refusal with this reason.
            return Untyped(pairs, "solidworks_not_ready");
        }

        // SolidWorks not answering refuses every picked path the same way.
        try
        {
            // A refusal is derived only for paths with no part type that are not waiting, so a
            // path waiting for its drawing stays classified but unrefused.
            return ByTheirModels(Classify(pairs, swApp, solidWorksThread));
        }
        catch (SolidWorksUnansweredException error)
        {
            Logger.Warn($"[Settings] the picked models were not typed: {error.Message}");
            // An unanswered model anywhere aborts the whole pick: no partial results are kept, and
            // every path is refused alike.
            return Untyped(pairs, "solidworks_unanswered");
        }
    }

    /// <summary>
    /// Every classification, and a refusal for each one that has no part type and is not waiting
    /// for its drawing: its own refusal, or "model_not_typed" where it gave none.
    /// </summary>
    private static PickedReferences ByTheirModels(
            Dictionary<string, AttachedReferenceClassification> classified) =>
        new(classified, classified
            .Where(entry => entry.Value.PartType is null && !entry.Value.TypeWaitsForItsDrawing)
            .ToDictionary(entry => entry.Key, entry =>
                entry.Value.Refusal ?? new PickRefusal("model_not_typed"),
                StringComparer.OrdinalIgnoreCase));

    private static PickedReferences Untyped(
        IReadOnlyList<StandardReferencePair> pairs,
        string reason)
    {
        // Every path is still classified, with an empty typing, so Classified covers the same keys
        // as Refused.
        var classified = Classify(pairs, _ => ModelTyping.Of(null));
        return new PickedReferences(classified, classified.Keys.ToDictionary(
            path => path,
            _ => new PickRefusal(reason),
            StringComparer.OrdinalIgnoreCase));
    }
}
