/*
 * Edge sharpness, with Unknown as the default zero value ahead of Smooth and Sharp.
 */
namespace Vellafen.FeatureEngine.Context;

public enum EdgeSharpness
{
    Unknown,
    Smooth,
    Sharp,
}
