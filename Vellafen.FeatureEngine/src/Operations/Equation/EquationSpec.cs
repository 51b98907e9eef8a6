using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>
/// Typed equation spec. The codec produces this; the executor consumes it.
/// </summary>
public sealed class EquationSpec : IFeatureTargetedSpec
{
    /// <summary>Kind of equation, stated by the caller or inferred by the codec; defaults to raw.</summary>
    [JsonPropertyName("kind")]
    public EquationKind Kind { get; init; } = EquationKind.Raw;

    /// <summary>The full expression string, e.g. <c>"Depth" = 15mm</c> or <c>"D1@Sketch1" = 25mm</c>.</summary>
    [JsonPropertyName("expression")]
    public string Expression { get; init; } = "";

    /// <summary>
    /// Identifier extracted from the expression's left-hand side, used to find an existing
    /// equation by name when editing in place. Empty when the expression has no LHS
    /// (e.g. a raw numeric expression) — those go through the add path exclusively.
    /// </summary>
    [JsonPropertyName("lhsName")]
    public string LhsName { get; init; } = "";

    /// <summary>The left-hand side is the target this spec names.</summary>
    string? IFeatureTargetedSpec.TargetFeatureName => LhsName;
}
