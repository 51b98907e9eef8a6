using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;
/// <summary>
/// Reads a custom property into a HeldProperty, so later code never has to go back to the property
/// manager.
/// </summary>
public static class CustomPropertyRead
{
    // false resolves the value freshly; true returns the value cached in the file.
    private const bool UseCached = false;

    public static HeldProperty Current(ICustomPropertyManager properties, string name)
    {
        // Any result other than NotPresent counts as present, and null text from the call becomes
        // an empty string.
        if (properties.Get6(name, UseCached, out string? stored, out string? resolved,
                out _, out _) != (int)swCustomInfoGetResult_e.swCustomInfoGetResult_NotPresent)
            return new(true, stored ?? "", resolved ?? "");
        return HeldProperty.Absent;
    }
}
