namespace Vellafen.FeatureEngine.Operations.Equation;

/// <summary>What an equation sets: a global variable, a dimension, or raw text.</summary>
public enum EquationKind
{
    Raw,
    Global,
    Dimension,
}
