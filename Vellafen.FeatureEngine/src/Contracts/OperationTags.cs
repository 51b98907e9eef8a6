namespace Vellafen.FeatureEngine.Contracts;

/// <summary>Wire names of operations that are named in messages as well as registered.</summary>
public static class OperationTags
{
    public const string EquationSet = "set_equation";
}
