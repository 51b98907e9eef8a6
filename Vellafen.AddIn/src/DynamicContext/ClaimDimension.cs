namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The dimension of a quantity in a claim.</summary>
public enum ClaimDimension
{
    Length,
    Mass,
}
