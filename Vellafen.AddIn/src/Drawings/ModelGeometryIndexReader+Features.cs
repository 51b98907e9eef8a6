/*
 * Walks the open document's top-level feature tree in order and turns each feature into an
 * IndexedFeature. Each one gets its kind, suppression state, the box, centroid and body taken from
 * a per-feature face summary, and up to twelve dimensions with tolerances. Face summaries are
 * built once and looked up by feature name, ignoring case. A feature or dimension that cannot be
 * read is skipped, while a failure that ends the walk is recorded in the index's diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class ModelGeometryIndexReader
{
    private static void ReadFeatures(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        BodyTopologySnapshot topology,
        ModelGeometryIndex index)
    {
        // The whole model folded once. A feature without faces of its own — a plane, a
        // sketch — is absent from `spatial`, and its spatial fields then stay unset.
        var spatial = FeatureSpatialIndex.Aggregate(topology.Faces)
            .Where(s => s.FeatureName is { Length: > 0 })
            .GroupBy(s => s.FeatureName!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

        // Counts only the features that were kept, so Order is a 1-based position among indexed
        // features. If the candidate offered order 3 is dropped, the next feature is offered order
        // 3 again.
        var walked = 0;
        SolidWorks.Interop.sldworks.IFeature? feature;
        // With no first feature there is nothing to walk, so the method returns after noting why.
        try { feature = doc.FirstFeature() as SolidWorks.Interop.sldworks.IFeature; }
        catch (Exception ex) { index.Diagnostics.Add("feature walk unavailable — " + ex.GetType().Name + ": " + ex.Message); return; }

        while (feature is not null)
        {
            var indexed = ReadFeature(feature, walked + 1, spatial, index.Envelope);
            if (indexed is not null)
            {
                walked++;
                index.Features.Add(indexed);
            }

            try { feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.IFeature; }
            catch (Exception ex)
            {
                // The rest of the tree is unread, so this is disclosed rather than passed over.
                index.Diagnostics.Add("feature walk stopped early — " + ex.GetType().Name + ": " + ex.Message);
                // Features already added stay in the index; only the rest of the tree is lost.
                break;
            }
        }
    }

    /// <summary>
    /// Returns null when the name cannot be read, is empty, or DescribesGeometry rejects the
    /// result; otherwise returns a filled feature carrying the order it was given.
    /// </summary>
    private static IndexedFeature? ReadFeature(
        SolidWorks.Interop.sldworks.IFeature feature,
        int order,
        IReadOnlyDictionary<string, FeatureSpatialIndex.FeatureSpatialSummary> spatial,
        ExtentsMm? envelope)
    {
        string name, type;
        try
        {
            name = feature.Name ?? "";
            type = feature.GetTypeName2() ?? "";
        }
        catch
        {
            return null;
        }

        // The name is the key into spatial, so an unnamed feature is dropped; an empty type name
        // is kept and left to the classifier.
        if (name.Length == 0) return null;

        var indexed = new IndexedFeature
        {
            Name = name,
            TypeName = type,
            Kind = FeatureKindVocabulary.Classify(type, name),
            Order = order,
        };

        // A suppressed feature is one the model says it does not have.
        try { indexed.Suppressed = feature.IsSuppressed(); } catch { }

        // A feature's own geometry comes from the faces it owns; a feature that owns no faces
        // leaves its extents unknown.
        if (spatial.TryGetValue(name, out var faceRead))
        {
            indexed.Extents = ExtentsMm.FromBoxArray(faceRead.BoxMm);
            indexed.Centroid = PointMm.FromArray(faceRead.CentroidMm);
            indexed.FaceCount = faceRead.FaceCount;
            indexed.BodyName = faceRead.BodyName;
            // True only when both the envelope and the feature's box are known and the box lies
            // within the envelope, allowing InternalFeatureMarginMm; an unknown envelope gives
            // false.
            indexed.InsideEnvelope = envelope is not null &&
                indexed.Extents is not null &&
                envelope.Encloses(indexed.Extents, InternalFeatureMarginMm);
        }

        // Dimensions are read before the keep-or-drop test, because a feature with no faces but
        // with dimensions still qualifies.
        ReadFeatureDimensions(feature, indexed);

        // A feature that yields nothing the drawing could use is left out.
        if (!DescribesGeometry(indexed)) return null;

        return indexed;
    }

    /// <summary>
    /// Whether a feature earned its place in the index: it owns faces, carries dimensions,
    /// is suppressed, or has a kind the vocabulary settled.
    /// </summary>
    private static bool DescribesGeometry(IndexedFeature feature)
        => feature.FaceCount > 0 ||
           feature.Dimensions.Count > 0 ||
           feature.Suppressed ||
           !string.Equals(feature.Kind, "other", StringComparison.Ordinal);

    private static void ReadFeatureDimensions(SolidWorks.Interop.sldworks.IFeature feature, IndexedFeature indexed)
    {
        SolidWorks.Interop.sldworks.IDisplayDimension? display;
        try { display = feature.GetFirstDisplayDimension() as SolidWorks.Interop.sldworks.IDisplayDimension; }
        catch { return; }

        // Stops once MaxDimensionsPerFeature have been added. Unreadable dimensions are skipped
        // without counting, so fifteen dimensions with four unreadable yield eleven.
        while (display is not null && indexed.Dimensions.Count < MaxDimensionsPerFeature)
        {
            var dimension = ReadDimension(display);
            if (dimension is not null) indexed.Dimensions.Add(dimension);
            try { display = feature.GetNextDisplayDimension(display) as SolidWorks.Interop.sldworks.IDisplayDimension; }
            catch { break; }
        }
    }

    /// <summary>
    /// Returns null when the dimension, its name or its value cannot be read; the tolerance and the
    /// two flags are optional extras.
    /// </summary>
    private static IndexedDimension? ReadDimension(SolidWorks.Interop.sldworks.IDisplayDimension display)
    {
        SolidWorks.Interop.sldworks.IDimension? dimension;
        try { dimension = display.GetDimension2(0); }
        catch { return null; }
        if (dimension is null) return null;

        string name;
        // FullName is preferred; Name is used only when FullName is null.
        try { name = dimension.FullName ?? dimension.Name ?? ""; }
        catch { return null; }
        if (name.Length == 0) return null;

        // An angular dimension is radians however the document is configured.
        if (ReadSystemValue(dimension) is not { } raw) return null;
        var paramType = ParamType(dimension);
        // A failed type read gives -1, which is not angular, so the value is then converted as a
        // length.
        var isAngular = paramType == (int)SolidWorks.Interop.swconst.swDimensionParamType_e.swDimensionParamTypeDoubleAngular;

        // For an angular dimension ValueMm holds degrees: 0.5 rad × 180/π = 28.6479, rounded to
        // 28.648. For a length, 0.0254 m becomes 25.4 mm, held to three decimals.
        var result = new IndexedDimension
        {
            Name = name,
            ValueMm = isAngular ? Math.Round(raw * (180.0 / Math.PI), 3) : Math.Round(UnitConvert.MetersToMm(raw), RoundedLengthDecimals),
        };

        try { result.MarkedForDrawing = display.MarkedForDrawing; } catch { }
        try { result.Driven = dimension.DrivenState == (int)SolidWorks.Interop.swconst.swDimensionDrivenState_e.swDimensionDriven; } catch { }

        ReadTolerance(dimension, isAngular, result);
        return result;
    }

    private static int ParamType(SolidWorks.Interop.sldworks.IDimension dimension)
    {
        try { return dimension.GetType(); } catch { return -1; }
    }

    private static double? ReadSystemValue(SolidWorks.Interop.sldworks.IDimension dimension)
    {
        try
        {
            var value = dimension.GetSystemValue3(
                (int)SolidWorks.Interop.swconst.swInConfigurationOpts_e.swThisConfiguration,
                null);

            if (value is double scalar) return scalar;
            // An array result gives its first element. Any other shape, or an exception, returns
            // null, and that drops the whole dimension.
            if (value is double[] { Length: > 0 } values) return values[0];
            return null;
        }
        catch { return null; }
    }

    private static void ReadTolerance(
        SolidWorks.Interop.sldworks.IDimension dimension,
        bool isAngular,
        IndexedDimension result)
    {
        int toleranceType;
        try { toleranceType = dimension.GetToleranceType(); } catch { return; }
        // A dimension with no tolerance keeps ToleranceType and both limits unset.
        if (toleranceType == (int)SolidWorks.Interop.swconst.swTolType_e.swTolNONE) return;

        // The type is recorded even when the limits below cannot be read.
        result.ToleranceType = ToleranceVocabulary.Name(toleranceType);
        try
        {
            // The first two values become the min and max limits, converted like the nominal
            // value, so 0.0001 m reads as 0.1 mm.
            if (dimension.GetToleranceValues() is not double[] { Length: >= 2 } values) return;
            result.ToleranceMinMm = ConvertToleranceValue(values[0], isAngular);
            result.ToleranceMaxMm = ConvertToleranceValue(values[1], isAngular);
        }
        catch { }
    }

    /// <summary>An angular tolerance is radians from the shell; a length tolerance is metres.</summary>
    private static double ConvertToleranceValue(double raw, bool isAngular)
        => isAngular ? Math.Round(raw * (180.0 / Math.PI), 3) : Math.Round(UnitConvert.MetersToMm(raw), RoundedLengthDecimals);
}
