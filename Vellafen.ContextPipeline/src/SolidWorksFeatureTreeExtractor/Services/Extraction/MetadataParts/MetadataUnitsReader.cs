using System;
using System.Collections.Generic;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;

/// <summary>
///     Model unit-of-measure extraction off <see cref="MetadataExtractor" />. Reads the document's length and
///     angle units through <c>IUserUnit</c>, preferring the unit string and falling back to the full unit
///     name. A read failure is logged and skipped, leaving that key absent from the returned dictionary.
/// </summary>
internal static class MetadataUnitsReader
{
    /// <summary>
    ///     Returns the model's length and angle units as a key → unit-string dictionary.
    /// </summary>
    public static Dictionary<string, string> ExtractUnits(IModelDoc2 model)
    {
        // Always returns a dictionary, never null; an empty one means no unit could be read.
        var units = new Dictionary<string, string>();

        if (model is null)
            return units;

        StaticLogger.LogDebug("[ExtractUnits] Starting units extraction...");

        TryExtractUnit(model, swUserUnitsType_e.swLengthUnits, "length", units);
        TryExtractUnit(model, swUserUnitsType_e.swAngleUnits, "angle", units);

        StaticLogger.LogDebug("[ExtractUnits] Units extraction complete. Found {Count} unit(s): {Keys}",
            units.Count, string.Join(", ", units.Keys));

        return units;
    }

    private static void TryExtractUnit(IModelDoc2 model, swUserUnitsType_e unitType, string key,
        Dictionary<string, string> units)
    {
        try
        {
            StaticLogger.LogDebug("[ExtractUnits] Attempting to get {Key} unit...", key);
            var userUnit = ComReleaseScope.Own(model.GetUserUnit((int)unitType)) as IUserUnit;
            if (userUnit is null)
            {
                StaticLogger.LogWarning("[ExtractUnits] {Key} unit object is null", key);
                return;
            }

            // The short unit string is preferred; the full name is used only when the short form
            // is empty or whitespace.
            var unitString = userUnit.GetUnitsString(true);
            if (!string.IsNullOrWhiteSpace(unitString))
            {
                units[key] = unitString;
                StaticLogger.LogDebug("[ExtractUnits] ✓ {Key} unit extracted: {UnitString}", key, unitString);
                return;
            }

            var fullName = userUnit.GetFullUnitName(true);
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                units[key] = fullName;
                StaticLogger.LogDebug("[ExtractUnits] ✓ {Key} unit extracted (full): {FullName}", key, fullName);
                return;
            }

            // Neither form gave text, so the key stays absent rather than holding an empty value.
            StaticLogger.LogWarning("[ExtractUnits] {Key} unit found but empty", key);
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "[ExtractUnits] Exception extracting {Key} unit", key);
        }
    }
}
