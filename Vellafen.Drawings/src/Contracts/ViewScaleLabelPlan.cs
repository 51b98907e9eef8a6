using System.Text.Json.Serialization;

namespace Vellafen.Drawings.Contracts;

/// <summary>
/// The views that carry a scale label, and each one's label.
/// </summary>
public sealed record ViewScaleLabelPlan([property: JsonPropertyName("kinds")] IReadOnlyList<LabelledViewKind> Kinds)
{
    /// <summary>The view's plan, or <c>null</c> where it is not a labelled view.</summary>
    public LabelledViewKind? For(string kind) => Kinds.FirstOrDefault(labelled => labelled.Kind == kind);
}
