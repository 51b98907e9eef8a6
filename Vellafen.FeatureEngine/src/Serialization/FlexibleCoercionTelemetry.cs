namespace Vellafen.FeatureEngine.Serialization;

/// <summary>
/// Reports when a lenient converter turned a null or empty value into a default.
/// </summary>
public static class FlexibleCoercionTelemetry
{
    /// <summary>Called with the converter's name, the token kind and the value it was coerced to.</summary>
    public static Action<string, string, string>? OnCoercion;

    internal static void RecordNullCoercion(string converterName, string coercedValue)
    {
        try
        {
            // The token kind is always "Null", even when the value came from a blank string.
            OnCoercion?.Invoke(converterName, "Null", coercedValue);
        }
        catch
        {
            // A failing observer must never break deserialisation.
        }
    }
}
