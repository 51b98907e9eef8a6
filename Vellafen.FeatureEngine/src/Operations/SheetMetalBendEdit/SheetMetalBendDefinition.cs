using System.Reflection;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;

/// <summary>
/// The definition object of one bend-bearing sheet-metal feature. The feature-data interfaces
/// differ per feature kind (base flange, edge flange, hem, ...) but all carry BendRadius and most
/// UseDefaultBendRadius, so they are read and written by member name.
/// </summary>
public sealed class SheetMetalBendDefinition
{
    private readonly object _data;

    private SheetMetalBendDefinition(object data, string family)
    {
        _data = data;
        Family = family;
    }

    /// <summary>The feature kind, for messages.</summary>
    public string Family { get; }

    /// <summary>The definition of the feature, or null when it has none carrying BendRadius.</summary>
    public static SheetMetalBendDefinition? Of(IFeature feature)
    {
        object? data;
        string family;
        try
        {
            data = feature.GetDefinition();
            family = feature.GetTypeName2() + " feature data";
        }
        catch (Exception) { return null; }
        if (data is null) return null;
        var definition = new SheetMetalBendDefinition(data, family);
        return definition.ReadRadiusMeters() is null ? null : definition;
    }

    public double? ReadRadiusMeters() => Get("BendRadius") is { } value ? Convert.ToDouble(value) : null;

    public bool? ReadInheritsDefaultRadius() => Get("UseDefaultBendRadius") is bool inherits ? inherits : null;

    public SheetMetalSelectionAccess OpenSelections(IModelDoc2 topDoc, IComponent2? component)
    {
        try
        {
            return Invoke("AccessSelections", topDoc, component) is true
                ? SheetMetalSelectionAccess.Granted
                : SheetMetalSelectionAccess.Refused;
        }
        catch (Exception) { return SheetMetalSelectionAccess.Unanswered; }
    }

    public void CloseSelections()
    {
        try { Invoke("ReleaseSelectionAccess"); }
        catch (Exception) { /* nothing was held */ }
    }

    public bool TryStopInheritingDefaultRadius() => TrySet("UseDefaultBendRadius", false);

    public bool TryWriteRadiusMeters(double radiusMeters) => TrySet("BendRadius", radiusMeters);

    public bool Commit(IFeature feature, IModelDoc2 topDoc, IComponent2? component) =>
        feature.ModifyDefinition(_data, topDoc, component!);

    private object? Get(string property)
    {
        try { return _data.GetType().InvokeMember(property, BindingFlags.GetProperty, null, _data, null); }
        catch (Exception) { return null; }
    }

    private bool TrySet(string property, object value)
    {
        try
        {
            _data.GetType().InvokeMember(property, BindingFlags.SetProperty, null, _data, new[] { value });
            return true;
        }
        catch (Exception) { return false; }
    }

    private object? Invoke(string method, params object?[] args) =>
        _data.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, _data, args);
}
