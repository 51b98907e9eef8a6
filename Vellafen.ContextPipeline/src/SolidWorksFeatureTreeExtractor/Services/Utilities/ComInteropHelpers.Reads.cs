using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

public static partial class ComInteropHelpers
{
    /// <summary>
    /// Late-bound double read with arguments; a null result, a missing member or a failed
    /// conversion all give null.
    /// </summary>
    public static double? SafeInvokeDouble(this object comObj, string memberName, params object[] args)
    {
        try
        {
            var value = comObj.GetType().InvokeMember(
                memberName,
                System.Reflection.BindingFlags.InvokeMethod | System.Reflection.BindingFlags.GetProperty,
                null,
                comObj,
                args);

            if (value == null) return null;
            return Convert.ToDouble(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Sets a property by late binding; false when the object refuses it or has no such property.
    /// </summary>
    public static bool TrySetProperty(object comObj, string propertyName, object value)
    {
        try
        {
            comObj.GetType().InvokeMember(
                propertyName,
                System.Reflection.BindingFlags.SetProperty,
                null,
                comObj,
                new[] { value });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The document's swDocumentTypes_e code, or null when there is no document or the read fails
    /// (unlike <see cref="GetSwDocumentType"/>, which answers 0 then).
    /// </summary>
    public static int? SwDocumentType(this IModelDoc2? doc)
    {
        if (doc == null)
            return null;
        try
        {
            var value = ((object)doc).GetType().InvokeMember(
                "GetType",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                doc,
                Array.Empty<object>());
            return value == null ? null : Convert.ToInt32(value);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>"Part", "Assembly", "Drawing", or "Unknown" for any other code.</summary>
    public static string GetDocumentTypeName(int swDocumentType)
    {
        DocumentTypeNames.TryGetName(swDocumentType, out string name);
        return name;
    }

    /// <summary>The readable name of a swTolType_e code; codes not listed become ToleranceType_n.</summary>
    public static string GetToleranceTypeName(int toleranceType)
    {
        return toleranceType switch
        {
            (int)swTolType_e.swTolNONE => "None",
            (int)swTolType_e.swTolBASIC => "Basic",
            (int)swTolType_e.swTolBILAT => "Bilateral",
            (int)swTolType_e.swTolLIMIT => "Limit",
            (int)swTolType_e.swTolSYMMETRIC => "Symmetric",
            (int)swTolType_e.swTolMIN => "Min",
            (int)swTolType_e.swTolMAX => "Max",
            _ => $"ToleranceType_{toleranceType}"
        };
    }

    /// <summary>The feature's name, or null when there is no feature or the read throws.</summary>
    public static string? SafeFeatureName(IFeature? feature)
    {
        if (feature == null)
            return null;
        try
        {
            return feature.Name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The name the document gives an entity (face, edge, vertex, plane); null when it has none,
    /// it is empty, or the read fails.
    /// </summary>
    public static string? TryGetEntityName(IModelDoc2? modelDoc, object? entity)
    {
        if (modelDoc == null || entity == null)
            return null;
        try
        {
            var name = modelDoc.GetEntityName(entity);
            return string.IsNullOrEmpty(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A sketch point's X, Y, Z (sketch space), or null when the object is not a readable point.
    /// </summary>
    public static double[]? TryGetSketchPointCoordinates(object? point)
    {
        if (point is not ISketchPoint sketchPoint)
            return null;
        try
        {
            return new[] { sketchPoint.X, sketchPoint.Y, sketchPoint.Z };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One suppression flag per named configuration, in the order given; null when the
    /// cross-configuration read cannot answer (so the caller can fall back), or when no names are given.
    /// </summary>
    public static bool[]? TryFeatureIsSuppressedInConfigurations(IFeature? feature, IReadOnlyList<string>? configNames)
    {
        if (feature == null || configNames == null || configNames.Count == 0)
            return null;
        try
        {
            var value = ((object)feature).GetType().InvokeMember(
                "IsSuppressed2",
                System.Reflection.BindingFlags.InvokeMethod,
                null,
                feature,
                new object?[] { (int)swInConfigurationOpts_e.swSpecifyConfiguration, configNames.ToArray() });

            if (value is bool[] flags && flags.Length == configNames.Count)
                return flags;
            if (value is object[] boxed && boxed.Length == configNames.Count)
                return boxed.Select(Convert.ToBoolean).ToArray();
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Whether a dimension is driven (reference) rather than driving. Takes the dimension or its
    /// display dimension; null when neither answers.
    /// </summary>
    public static bool? SafeInvokeDimensionIsDriven(object? dimensionOrDisplay)
    {
        if (dimensionOrDisplay == null)
            return null;
        var state = dimensionOrDisplay.SafeInvokeInt("DrivenState");
        if (state == null && dimensionOrDisplay.SafeInvokeObject("GetDimension2", 0) is { } dimension)
            state = dimension.SafeInvokeInt("DrivenState");
        return state == null ? null : state.Value == (int)swDimensionDrivenState_e.swDimensionDriven;
    }
}
