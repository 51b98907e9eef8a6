namespace Vellafen.FeatureEngine.Context;

/// <summary>How much of a body's topology a read covers.</summary>
public enum BodyTopologyScope
{
    Everything,
}
