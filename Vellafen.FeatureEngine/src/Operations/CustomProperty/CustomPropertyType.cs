namespace Vellafen.FeatureEngine.Operations.CustomProperty;

/// <summary>The type a custom property is stored as (its numeric value is the host's type code).</summary>
public enum CustomPropertyType
{
    Text = 30,
    Date = 64,
    Number = 3,
    Double = 5,
    YesOrNo = 11,
}
