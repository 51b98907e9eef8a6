namespace Vellafen.FeatureEngine.Serialization;

/// <summary>Whether a size is a diameter or a radius.</summary>
public enum SizeQuantity
{
    Diameter,
    Radius,
}
