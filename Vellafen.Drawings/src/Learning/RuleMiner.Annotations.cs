using System.Text.Json.Nodes;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Learning;

public sealed partial class RuleMiner
{
    /// <summary>
    /// Mines the annotation rules scope by scope: each reference's leadered notes are read once, and
    /// the component labels among them are learned over that scope's references only.
    /// </summary>
    private void AnnotationRules(StandardRuleSet set, List<MinedReference> allRefs)
    {
        foreach (var scope in Scopes(allRefs))
        {
            var reads = allRefs
                .Where(r => r.Scope == scope && r.Ddm is not null)
                .Select(r => new AnnotationRead(r.Record, r.Ddm, LeaderedNotes.Read(r.Ddm, ComponentIdentityIndex.From(r.Ddm))))
                .ToList();
            if (reads.Count == 0) continue;
            ComponentLabelRules(set, scope, reads);
        }
    }

    /// <summary>
    /// How far the references go in labelling their components: how many references were read, how
    /// many label any component, how many views carry a label, and the share of the components their
    /// parts lists name that a label names (absent where no parts list names any).
    /// </summary>
    private static JsonObject Coverage(List<AnnotationRead> reads)
    {
        var labelling = reads.Where(r => r.Notes.Any(IsAComponentLabel)).ToList();
        var labelledViews = labelling.Sum(r => r.Notes.Where(IsAComponentLabel)
            .Select(n => n.ViewName).Distinct(StringComparer.Ordinal).Count());
        var listed = labelling.Sum(r => r.Ddm.Tables.Where(t => t.Bom is not null)
            .SelectMany(t => t.Bom!.Rows.SelectMany(row => row.Components))
            .Distinct(StringComparer.Ordinal).Count());
        var labelled = labelling.Sum(r => r.Notes.Where(IsAComponentLabel)
            .Select(n => n.Target.Component).OfType<string>().Distinct(StringComparer.Ordinal).Count());
        return new JsonObject
        {
            ["references"] = reads.Count,
            ["labelling"] = labelling.Count,
            ["labelledViews"] = labelledViews,
            ["fraction"] = listed > 0 ? Math.Round(Math.Min(1.0, (double)labelled / listed), 3) : null,
        };
    }

    /// <summary>
    /// How the labels fall on the components: how many components are labelled, and the most labels
    /// one component carries.
    /// </summary>
    private static JsonObject PerOf(IEnumerable<ReadLeaderNote> labels)
    {
        var perComponent = labels
            .Where(n => n.Target.Component is not null)
            .GroupBy(n => n.Target.Component!, StringComparer.Ordinal)
            .Select(g => g.Count())
            .ToList();
        return new JsonObject
        {
            ["components"] = perComponent.Count,
            ["mostOnOne"] = perComponent.Count > 0 ? perComponent.Max() : 0,
        };
    }

    private static bool IsAComponentLabel(ReadLeaderNote note) =>
        note.Kind == "component_label" && note.NamesItsComponent;

    /// <summary>
    /// A view's ink box [x0, y0, x1, y1] measured from the view's own position, so the box reads the
    /// same wherever the view sits on its sheet; null without a box or a position.
    /// </summary>
    private static double[]? NearestTo(double[]? boxSheetM, double[]? positionM) =>
        boxSheetM is { Length: >= 4 } box && positionM is { Length: >= 2 } at
            ? [box[0] - at[0], box[1] - at[1], box[2] - at[0], box[3] - at[1]]
            : null;

    /// <summary>
    /// The classes of the features a view shows — each feature's name without the number the model
    /// counts it by — once each, in order of first appearance; null when the features were not read.
    /// </summary>
    private static JsonArray? FeatureClasses(List<string>? features) =>
        features is null
            ? null
            : new JsonArray(features
                .Select(feature => feature.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9').Trim())
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .Select(name => (JsonNode?)JsonValue.Create(name))
                .ToArray());
}
