namespace Vellafen.Drawings.Drafting;

using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

/// <summary>
/// Decides which general family of part a model is.
///
/// The archetype is what selects every rule, so it has to be decided before any of that runs,
/// and it has to be decided from evidence the engine already has — the recorded features and
/// the measured shape. A part is never labelled; it is read.
/// </summary>
public static class ArchetypeClassifier
{
    /// <summary>
    /// The slenderness, measured along the thinnest extent, below which a part is drawn as a
    /// plate.
    /// </summary>
    public const double PlateThicknessRatio = 0.15;

    /// <summary>
    /// The share of solid features that are revolves above which a rotational part is drawn as
    /// a turned part and not simply as a solid whose axis happens to be symmetric.
    /// </summary>
    public const double TurnedRevolveShare = 0.5;

    /// <summary>
    /// Assemblies, then flat patterns, then weldments, turned, molded and plate are tried in turn,
    /// and the first match wins, so an earlier rule overrides a later one. A prismatic part is what
    /// remains.
    /// </summary>
    public static ArchetypeDecision Classify(ModelContextSummary model)
    {
        ArgumentNullException.ThrowIfNull(model);

        var decision = new ArchetypeDecision();

        if (string.Equals(model.DocType, "assembly", StringComparison.OrdinalIgnoreCase))
        {
            decision.Archetype = "assembly";
            decision.Confidence = 1.0;
            decision.Evidence.Add("the document is an assembly");
            return decision;
        }

        // Sheet metal is decided by the feature, not the shape: a bent part's envelope is
        // sometimes a plate and sometimes not.
        if (model.MakesAFlatPattern)
        {
            decision.Archetype = "sheet_metal";
            decision.Confidence = 1.0;
            decision.Evidence.Add(model.HasFlatPattern ? "the part has a flat pattern" : "the part carries sheet-metal features");
            return decision;
        }

        var geometry = model.Geometry;
        var envelope = geometry?.Envelope;
        // A model with an envelope but no recorded features is still unknown, because every later
        // rule counts features and would otherwise default to prismatic on no evidence.
        if (envelope is null || geometry?.Features.Count is null or 0)
        {
            decision.Archetype = "unknown";
            decision.Confidence = 0;
            decision.Evidence.Add("no geometry index");
            return decision;
        }

        // Suppressed features are left out, so they do not count as evidence for the archetype.
        var features = geometry.Features.Where(f => !f.Suppressed).ToList();
        var revolves = features.Count(f => f.Kind == "revolve");
        var solids = features.Count(f => f.Kind is "extrude" or "revolve" or "sweep" or "loft");
        var weldments = features.Count(f => ModelFeatureTypes.IsWeldment(f.TypeName));
        var drafts = features.Count(f => f.Kind == "draft");
        var shells = features.Count(f => f.Kind == "shell");

        // The extents in order of length: the thinnest is the plate's thickness.
        var sorted = new[] { envelope.LengthX, envelope.LengthY, envelope.LengthZ }.OrderBy(s => s).ToList();
        var thickness = sorted[0];
        var widest = sorted[2];

        // Weldments are tested ahead of shape, so a welded frame of thin members is never read as
        // a plate.
        if (weldments > 0)
        {
            decision.Archetype = "weldment";
            decision.Confidence = 0.9;
            decision.Evidence.Add($"{weldments} weldment feature(s)");
            return decision;
        }

        // The solids guard keeps the division defined. With 2 revolves among 4 solid features the
        // share is 0.5, which reaches the threshold and reads as turned.
        if (geometry.Symmetry.RotationalAxis is not null && solids > 0 && (double)revolves / solids >= TurnedRevolveShare)
        {
            decision.Archetype = "turned";
            decision.Confidence = 0.9;
            decision.Evidence.Add($"rotational symmetry about {geometry.Symmetry.RotationalAxis} and {revolves} of {solids} solid features are revolves");
            decision.RunnerUp = "prismatic";
            return decision;
        }

        if (drafts > 0 && shells > 0)
        {
            decision.Archetype = "molded";
            decision.Confidence = 0.7;
            decision.Evidence.Add($"{drafts} draft and {shells} shell feature(s)");
            decision.RunnerUp = "casting";
            return decision;
        }

        // Both ratios must hold, so the part is thin against its width and its middle extent. A 5
        // x 40 x 100 mm part gives 0.05 and 0.125 and is a plate, while a 5 x 10 x 100 mm bar
        // fails on 0.5.
        if (widest > 0 && thickness / widest <= PlateThicknessRatio && thickness / sorted[1] <= 0.3)
        {
            decision.Archetype = "plate";
            decision.Confidence = 0.85;
            decision.Evidence.Add($"thickness {thickness:0.#} mm against {sorted[1]:0.#} x {sorted[2]:0.#} mm");
            decision.RunnerUp = "prismatic";
            return decision;
        }

        decision.Archetype = "prismatic";
        // A rotational axis without enough revolves still makes the prismatic reading less
        // certain, and turned is kept as the runner-up.
        decision.Confidence = geometry.Symmetry.RotationalAxis is null ? 0.8 : 0.6;
        decision.Evidence.Add($"{solids} solid feature(s), extents {envelope.LengthX:0.#} x {envelope.LengthY:0.#} x {envelope.LengthZ:0.#} mm");
        if (geometry.Symmetry.RotationalAxis is not null)
            decision.RunnerUp = "turned";
        return decision;
    }
}
