/*
 * Reads type-specific parameters from SolidWorks features and stores them on a FeatureTreeNode.
 * PopulateFeatureParameters picks one branch from the node's TypeName. The extrude, cut, fillet,
 * chamfer, rib and reference-plane extractors return typed parameter records that are assigned to
 * the node, while the hole, revolve, shell and pattern extractors write loose values into
 * node.Properties. The extrude, cut, fillet, chamfer and reference-plane extractors call
 * AccessSelections(model, null) on the feature data before reading it and call
 * ReleaseSelectionAccess in a finally block. Most values are probed under several method or
 * property names through ComInteropHelpers, and the first candidate that yields a value is used.
 * Fillet and chamfer edges go through ExtractEdgeReference, and the entities that define a
 * reference plane go through ExtractReferenceEntity.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Extensions.Logging;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Parameters;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// Extracts feature-specific parameters based on feature type.
/// </summary>
public sealed partial class FeatureParameterExtractor(ILogger? logger = null)
{
    private readonly ILogger? _logger = logger;

    /// <summary>
    /// Populates type-specific parameter data for a feature node.
    /// </summary>
    public void PopulateFeatureParameters(
        IFeature feature, 
        FeatureTreeNode node, 
        IModelDoc2 model,
        bool includeExtrudeContourDetails = true)
    {
        // The branch is chosen from the node's TypeName, not by asking the feature again, so the
        // caller must fill TypeName before calling. A null or empty name returns at once and
        // leaves every field and property of the node untouched.
        var typeName = node.TypeName;
        if (string.IsNullOrEmpty(typeName))
            return;

        // Extrude parameters
        if (typeName == "BossExtrude" || typeName == "Extrusion" || typeName == "Boss")
        {
            // Fills node.Extrude. When TryExtractExtrude fails it returns null and that null is
            // assigned, replacing any value the node already held. includeExtrudeContourDetails is
            // passed through and decides whether contour selections are read.
            node.Extrude = TryExtractExtrude(feature, model, includeExtrudeContourDetails);
        }
        // Cut-Extrude parameters - check name first since SolidWorks sometimes returns wrong type
        // If feature name starts with "Boss-Extrude" it's actually a BossExtrude, not a Cut
        else if (typeName == "CutExtrude" || typeName == "Cut" || typeName == "ICE")
        {
            // Example: with TypeName "CutExtrude" and feature name "Boss-Extrude4", the node
            // receives Extrude data and CutExtrude stays untouched. With the name "Cut-Extrude1",
            // only CutExtrude is filled.
            if (LooksLikeBossExtrudeName(feature.Name))
            {
                node.Extrude = TryExtractExtrude(feature, model, includeExtrudeContourDetails);
            }
            else
            {
                node.CutExtrude = TryExtractCutExtrude(feature, model);
            }
        }
        // Fillet parameters
        else if (typeName == "Fillet")
        {
            // The fillet, chamfer, rib and reference-plane branches need an exact, case-sensitive
            // match. A type name such as "VarFillet" matches none of them and none of the
            // substring tests below, so the node is left as it was.
            node.Fillet = TryExtractFillet(feature, model);
        }
        // Chamfer parameters
        else if (typeName == "Chamfer")
        {
            node.Chamfer = TryExtractChamfer(feature, model);
        }
        // Rib parameters
        else if (typeName == "Rib")
        {
            node.Rib = TryExtractRib(feature, model);
        }
        // Reference Plane parameters
        else if (typeName == "RefPlane")
        {
            node.ReferencePlane = TryExtractReferencePlane(feature, model);
        }
        // Hole features
        else if (typeName?.IndexOf("Hole", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // This is a case-insensitive substring test, so any type name containing "hole" in any
            // casing lands here. It runs before the Revolve and Pattern tests, so a name
            // containing both "Hole" and "Pattern" is treated as a hole and no pattern keys are
            // written.
            TryExtractHoleProperties(feature, node);
        }
        // Revolve features
        else if (typeName?.IndexOf("Revolve", StringComparison.OrdinalIgnoreCase) >= 0 || 
                 typeName?.IndexOf("Revolved", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // Any type name that contains "Revolve" in any casing matches here, including names
            // that also contain "Revolved". A name like "RevCut" contains neither word and does
            // not reach this branch.
            TryExtractRevolveProperties(feature, node);
        }
        // Shell features
        else if (typeName == "Shell")
        {
            // Shell needs an exact match. Its result is written only as the "shellThickness" key
            // in node.Properties, not as a typed record.
            TryExtractShellProperties(feature, node);
        }
        // Pattern features
        else if (typeName?.IndexOf("Pattern", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            // This is the last branch. A type name that reaches this point without containing
            // "Pattern" leaves the node unchanged, and no log entry is written.
            TryExtractPatternProperties(feature, node);
        }
    }

    // ===== Type Detection Helpers =====

    private static bool LooksLikeBossExtrudeName(string? featureName)
    {
        // A feature with no name can't be recognized as a boss, so cut type names stay on the cut
        // path.
        if (string.IsNullOrEmpty(featureName))
            return false;
        
        // This is a case-insensitive prefix test. "boss-extrude2" and "Boss-Extrude-Thin1" return
        // true, while "Cut-Extrude1" and "Copy of Boss-Extrude1" return false because the text
        // must start the name.
        return featureName.StartsWith("Boss-Extrude", StringComparison.OrdinalIgnoreCase);
    }

    // ===== Type-Specific Extractors =====

    private static void TryExtractHoleProperties(IFeature feat, FeatureTreeNode node)
    {
        // A single try covers the whole body, so an exception from any probe stops the remaining
        // reads. Keys already written stay on the node, for example holeDepth without
        // holeDiameter.
        try
        {
            var definition = feat.GetDefinition();
            if (definition == null) return;
            
            // The method name is tried before the property name. The ?? chain moves to the next
            // candidate only when the previous one yields null, so a depth of 0 from GetDepth is
            // kept and Depth is never read.
            var depth = ComInteropHelpers.SafeInvokeDouble(definition, "GetDepth")
                     ?? ComInteropHelpers.SafeGetPropertyDouble(definition, "Depth");
            if (depth.HasValue)
                node.Properties["holeDepth"] = depth.Value;
            
            // There are three candidates in order: GetDiameter, then the HoleDiameter property,
            // then Diameter. The first non-null value becomes holeDiameter.
            var diameter = ComInteropHelpers.SafeInvokeDouble(definition, "GetDiameter")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(definition, "HoleDiameter")
                        ?? ComInteropHelpers.SafeGetPropertyDouble(definition, "Diameter");
            if (diameter.HasValue)
                node.Properties["holeDiameter"] = diameter.Value;
            
            // Both candidate names are called as methods, not read as properties.
            var endCondition = ComInteropHelpers.SafeInvokeInt(definition, "GetEndCondition")
                            ?? ComInteropHelpers.SafeInvokeInt(definition, "EndCondition");
            if (endCondition.HasValue)
            {
                node.Properties["endCondition"] = endCondition.Value;
                // The readable end-condition name is stored next to the raw code, so consumers of
                // Properties don't need the mapping in ComInteropHelpers.
                node.Properties["endConditionName"] = ComInteropHelpers.GetEndConditionName(endCondition.Value);
            }
        }
        catch
        {
            // Not all hole definitions support these methods
        }
    }

    private static void TryExtractRevolveProperties(IFeature feat, FeatureTreeNode node)
    {
        try
        {
            var definition = feat.GetDefinition();
            if (definition == null) return;
            
            // The same method is called once with true for the forward direction and once with
            // false for the reverse direction.
            var angleForward = ComInteropHelpers.SafeInvokeObject(definition, "GetRevolutionAngle", new object[] { true });
            var angleReverse = ComInteropHelpers.SafeInvokeObject(definition, "GetRevolutionAngle", new object[] { false });
            
            // Only results that are a boxed double are kept. A null or any other type is skipped
            // on its own, so a node can carry the forward angle without the reverse one.
            if (angleForward is double df)
                node.Properties["revolveAngleForward"] = df;
            if (angleReverse is double dr)
                node.Properties["revolveAngleReverse"] = dr;
        }
        catch
        {
            // Not all revolve definitions support these methods
        }
    }

    private static void TryExtractShellProperties(IFeature feat, FeatureTreeNode node)
    {
        try
        {
            var definition = feat.GetDefinition();
            if (definition == null) return;
            
            // Here the property is tried before the method, the reverse of the hole depth order. A
            // zero thickness from the property is kept, and GetThickness is then not called.
            var thickness = ComInteropHelpers.SafeGetPropertyDouble(definition, "Thickness")
                         ?? ComInteropHelpers.SafeInvokeDouble(definition, "GetThickness");
            if (thickness.HasValue)
                node.Properties["shellThickness"] = thickness.Value;
        }
        catch
        {
            // Not all shell definitions support these methods
        }
    }

    private static void TryExtractPatternProperties(IFeature feat, FeatureTreeNode node)
    {
        try
        {
            var definition = feat.GetDefinition();
            if (definition == null) return;
            
            // GetFeatureCount is tried before FeatureCount, and both are called as methods. A
            // missing count leaves "patternCount" out of Properties rather than writing 0.
            var count = ComInteropHelpers.SafeInvokeInt(definition, "GetFeatureCount")
                     ?? ComInteropHelpers.SafeInvokeInt(definition, "FeatureCount");
            if (count.HasValue)
                node.Properties["patternCount"] = count.Value;
            
            // Spacing is read on its own after the count, so a definition may supply one without
            // the other.
            var spacing = ComInteropHelpers.SafeInvokeDouble(definition, "GetSpacing")
                       ?? ComInteropHelpers.SafeGetPropertyDouble(definition, "Spacing");
            if (spacing.HasValue)
                node.Properties["patternSpacing"] = spacing.Value;
        }
        catch
        {
            // Not all pattern definitions support these methods
        }
    }

    /// <summary>
    /// Builds an ExtrudeParameters record. Depths and end conditions are read without local guards,
    /// so if any of those four calls throws, the outer catch logs a warning and the method returns
    /// null. The draft, direction, merge and contour reads are each wrapped separately, so a
    /// failure in one of them only leaves that field null.
    /// </summary>
    private static ExtrudeParameters? TryExtractExtrude(IFeature feat, IModelDoc2 model, bool includeContourDetails = true)
    {
        try
        {
            // The as-cast yields null both when the definition is null and when it is not extrude
            // data. That case returns null without writing a log entry.
            var extrudeData = feat.GetDefinition() as IExtrudeFeatureData2;
            if (extrudeData == null)
                return null;

            // The inner try/finally pairs ReleaseSelectionAccess with the AccessSelections call
            // below, so release runs whether the reads finish or throw.
            try
            {
                // Access selections before reading data
                extrudeData.AccessSelections(model, null);

                // Extract extrusion parameters
                double forwardDepth = extrudeData.GetDepth(true);
                // The boolean argument picks the direction: true is forward and false is reverse.
                // The same convention applies to GetEndCondition and GetDraftAngle.
                double reverseDepth = extrudeData.GetDepth(false);
                int forwardEndCondition = extrudeData.GetEndCondition(true);
                int reverseEndCondition = extrudeData.GetEndCondition(false);
                
                // Draft angles (may throw if not supported)
                double? forwardDraft = null;
                double? reverseDraft = null;
                bool? draftOutward = null;
                // One try covers all three reads. If GetDraftAngle(false) throws, forwardDraft
                // keeps its value while reverseDraft and draftOutward stay null.
                try
                {
                    forwardDraft = extrudeData.GetDraftAngle(true);
                    reverseDraft = extrudeData.GetDraftAngle(false);
                    draftOutward = ComInteropHelpers.SafeInvokeBool(extrudeData, "DraftOutward");
                }
                catch { }

                // Direction vector
                double[]? direction = null;
                bool? reverseDirection = null;
                try
                {
                    // Only the first three elements are copied into a new array. A result that is
                    // not a double[], or that has fewer than three values, leaves DirectionVector
                    // null.
                    var dirResult = ComInteropHelpers.SafeInvokeObject(extrudeData, "GetDirection");
                    if (dirResult is double[] dirArr && dirArr.Length >= 3)
                        direction = new[] { dirArr[0], dirArr[1], dirArr[2] };
                    
                    // ReverseDirection is still read when no direction vector was obtained,
                    // because it sits in the same try and comes after the copy.
                    reverseDirection = ComInteropHelpers.SafeInvokeBool(extrudeData, "ReverseDirection");
                }
                catch { }

                // Merge result
                bool? mergeResult = null;
                try
                {
                    mergeResult = ComInteropHelpers.SafeInvokeBool(extrudeData, "MergeResult");
                }
                catch { }

                // Extract sketch reference using centralized method
                var sketchRef = SketchFeatureDiscovery.TryGetPrimarySketchUnderFeature(feat, model);

                // Extract contour information
                List<ContourSelection>? contours = null;
                // When contour details are off, SelectedContours stays null. This also skips
                // GetContours and the per-contour persistent-ID and area lookups.
                if (includeContourDetails)
                {
                    try
                    {
                        var contoursArr = ComInteropHelpers.SafeInvokeObject(extrudeData, "GetContours");
                        // A null, non-array or empty result leaves contours null rather than an
                        // empty list, so consumers can't tell "no contours" from "not read".
                        if (contoursArr is object[] cArr && cArr.Length > 0)
                        {
                            contours = [];
                            // Index keeps the position in the original array, so null entries
                            // leave gaps. Example: [c0, null, c2] yields contours with indices 0
                            // and 2. If entry 0 is null, no contour is marked IsOuter.
                            for (int i = 0; i < cArr.Length; i++)
                            {
                                var c = cArr[i];
                                if (c == null) continue;

                                var contour = new ContourSelection
                                {
                                    Index = i,
                                    IsOuter = i == 0, // First contour is typically outer
                                    PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(model, c)
                                };
                                
                                // showParams holds the GetArea result. When it has a value, the
                                // record is copied with `with` to add AreaSquareMeters. Otherwise
                                // the area stays unset.
                                var showParams = ComInteropHelpers.SafeInvokeDouble(c, "GetArea");
                                if (showParams.HasValue)
                                    contour = contour with { AreaSquareMeters = showParams.Value };

                                // A contour is added even when its area and persistent ID could
                                // not be read.
                                contours.Add(contour);
                            }
                        }
                    }
                    catch { }
                }

                // The record is built inside the inner try, so the finally block releases
                // selection access after every value above has been read.
                return new ExtrudeParameters
                {
                    ForwardDepthMeters = forwardDepth,
                    ReverseDepthMeters = reverseDepth,
                    ForwardEndCondition = forwardEndCondition,
                    ForwardEndConditionName = ComInteropHelpers.GetEndConditionName(forwardEndCondition),
                    ReverseEndCondition = reverseEndCondition,
                    ReverseEndConditionName = ComInteropHelpers.GetEndConditionName(reverseEndCondition),
                    DirectionVector = direction,
                    ReverseDirection = reverseDirection,
                    ForwardDraftAngleRadians = forwardDraft,
                    ReverseDraftAngleRadians = reverseDraft,
                    DraftOutward = draftOutward,
                    MergeResult = mergeResult,
                    Sketch = sketchRef,
                    SelectedContours = contours
                };
            }
            finally
            {
                // An exception from release is swallowed, so it can't replace the returned record
                // or the exception already propagating.
                try { extrudeData.ReleaseSelectionAccess(); } catch { }
            }
        }
        catch (Exception ex)
        {
            // Any failure not caught locally ends here. The method returns null, and the caller
            // assigns that null to the node.
            StaticLogger.LogWarning(ex, "Failed to extract extrude parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// Builds a FilletParameters record from ISimpleFilletFeatureData2. Unlike the extrude path, a
    /// null or mismatched definition is logged as a warning. The only unguarded read after
    /// AccessSelections is DefaultRadius. Every other value comes through a ComInteropHelpers probe
    /// or a local try, so a throw from DefaultRadius sends the method to the outer catch.
    /// </summary>
    private static FilletParameters? TryExtractFillet(IFeature feat, IModelDoc2 model)
    {
        try
        {
            var definition = feat.GetDefinition();
            if (definition == null)
            {
                // A null name is logged as an empty string so the message placeholder is always
                // filled.
                StaticLogger.LogWarning("TryExtractFillet: GetDefinition returned null for feature '{FeatureName}'", feat.Name ?? "");
                return null;
            }
            
            var filletData = definition as ISimpleFilletFeatureData2;
            if (filletData == null)
            {
                // The runtime type name of the definition goes into the warning, which shows what
                // kind of data the feature supplied instead.
                StaticLogger.LogWarning("TryExtractFillet: GetDefinition returned {DefType} (expected ISimpleFilletFeatureData2) for feature '{FeatureName}'",
                    definition.GetType().Name, feat.Name ?? "");
                return null;
            }

            try
            {
                // Access selections before reading data
                filletData.AccessSelections(model, null);

                // Extract fillet parameters
                double defaultRadius = filletData.DefaultRadius;
                
                // There are two candidate names and the first non-null result wins. When neither
                // yields a value, FilletType stays null, FilletTypeName becomes an empty string,
                // and the variable-radius block below is skipped.
                int? filletTypeValue = ComInteropHelpers.SafeInvokeInt(filletData, "Type")
                                    ?? ComInteropHelpers.SafeInvokeInt(filletData, "GetType");
                bool? tangentPropValue = ComInteropHelpers.SafeInvokeBool(filletData, "GetTangentPropagation")
                                      ?? ComInteropHelpers.SafeInvokeBool(filletData, "TangentPropagation");
                // This defaults to 0 when GetItemCount yields nothing. It is provisional, because
                // a non-empty list of edge references replaces it later.
                int itemCountValue = ComInteropHelpers.SafeInvokeInt(filletData, "GetItemCount") ?? 0;
                // Additional fillet options
                bool? p2tfValue = ComInteropHelpers.SafeInvokeBool(filletData, "PropagateToTangentFaces");
                bool? curvContValue = ComInteropHelpers.SafeInvokeBool(filletData, "CurvatureContinuous");
                // Radius2 is only read when AsymmetricFillet is true.
                bool? asymValue = ComInteropHelpers.SafeInvokeBool(filletData, "AsymmetricFillet");
                double? radius2Value = asymValue == true
                    ? ComInteropHelpers.SafeGetPropertyDouble(filletData, "Radius2")
                    : null;

                // Extract edge references
                List<EdgeReference>? edges = null;
                try
                {
                    // Try different methods to get edges
                    var edgesArr = ComInteropHelpers.SafeInvokeObject(filletData, "Edges") as object[];
                    
                    // If that didn't work, try FilletItems
                    if (edgesArr == null || edgesArr.Length == 0)
                    {
                        // FilletItems is tried only when Edges gave null, a non-array value or an
                        // empty array.
                        edgesArr = ComInteropHelpers.SafeInvokeObject(filletData, "FilletItems") as object[];
                    }
                    
                    // Try getting the setback edges
                    if (edgesArr == null || edgesArr.Length == 0)
                    {
                        // GetSetbackEdges is the third source and is likewise used only if both
                        // earlier attempts gave no items.
                        edgesArr = ComInteropHelpers.SafeInvokeObject(filletData, "GetSetbackEdges") as object[];
                    }
                    
                    // Each ExtractEdgeReference call receives the position in the array as its
                    // index, so skipped null entries leave gaps in the Index values.
                    if (edgesArr is object[] edgeObjArr && edgeObjArr.Length > 0)
                    {
                        edges = [];
                        for (int i = 0; i < edgeObjArr.Length; i++)
                        {
                            var edgeObj = edgeObjArr[i];
                            if (edgeObj == null) continue;
                            
                            var edgeRef = ExtractEdgeReference(edgeObj, i, model);
                            if (edgeRef != null)
                                edges.Add(edgeRef);
                        }
                        
                        // Update item count if we found edges
                        if (edges.Count > 0)
                        {
                            // Example: GetItemCount reports 2 and three edge references are built,
                            // so ItemCount becomes 3. If every reference comes back null, edges is
                            // an empty list and ItemCount keeps the GetItemCount value.
                            itemCountValue = edges.Count;
                            StaticLogger.LogDebug("Extracted {EdgeCount} edge references for fillet {FeatureName}", edges.Count, feat.Name);
                        }
                    }
                }
                catch (Exception edgeEx)
                {
                    // edges is assigned before the loop, so an exception midway leaves a partial
                    // list in the result. ItemCount is not updated in that case.
                    StaticLogger.LogDebug(edgeEx, "Failed to extract edges for fillet {FeatureName}", feat.Name);
                }

                // Extract variable radius points if applicable
                List<VariableRadiusPoint>? varPoints = null;
                // A null FilletType also skips this block, so VariableRadiusPoints stays null.
                if (filletTypeValue == 1) // Variable fillet
                {
                    try
                    {
                        var varPointsArr = ComInteropHelpers.SafeInvokeObject(filletData, "GetVariableRadiusPoints") as object[];
                        if (varPointsArr is object[] vpArr && vpArr.Length > 0)
                        {
                            varPoints = [];
                            for (int i = 0; i < vpArr.Length; i++)
                            {
                                var vp = vpArr[i];
                                if (vp == null) continue;
                                
                                // Both values are needed for a point. Example: a point with
                                // Parameter 0.5 but no readable Radius is dropped, and the
                                // remaining points keep their order.
                                double? param = ComInteropHelpers.SafeInvokeDouble(vp, "Parameter");
                                double? radius = ComInteropHelpers.SafeInvokeDouble(vp, "Radius");
                                if (param.HasValue && radius.HasValue)
                                    varPoints.Add(new VariableRadiusPoint { Parameter = param.Value, RadiusMeters = radius.Value });
                            }
                        }
                    }
                    catch { }
                }

                // This message is written at information level for every fillet that gets this
                // far, not only for problem cases.
                StaticLogger.LogInformation("TryExtractFillet: extracted radius={Radius}m for feature '{FeatureName}'",
                    defaultRadius, feat.Name ?? "");
                // FilletTypeName is mapped only when a type was read. An unmapped code such as 7
                // becomes "Unknown(7)".
                return new FilletParameters
                {
                    DefaultRadiusMeters = defaultRadius,
                    FilletType = filletTypeValue,
                    FilletTypeName = filletTypeValue.HasValue ? GetFilletTypeName(filletTypeValue.Value) : "",
                    TangentPropagation = tangentPropValue,
                    ItemCount = itemCountValue,
                    PropagateToTangentFaces = p2tfValue,
                    CurvatureContinuous = curvContValue,
                    AsymmetricFillet = asymValue,
                    Radius2Meters = radius2Value,
                    Edges = edges,
                    VariableRadiusPoints = varPoints
                };
            }
            finally
            {
                // Release runs even if a read above threw. Failures during release are ignored, as
                // in the other extractors.
                try { filletData.ReleaseSelectionAccess(); } catch { }
            }
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "Failed to extract fillet parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// Extracts detailed information from an edge object.
    /// Edge objects can be IEdge, IFace2, or other selection entities.
    /// </summary>
    private static EdgeReference? ExtractEdgeReference(object edgeObj, int index, IModelDoc2 model)
    {
        // Any exception not handled by the inner guards returns null, and the fillet and chamfer
        // loops then skip that entry.
        try
        {
            // The record is grown by `with` copies. Each step adds only the fields it managed to
            // read, so unread fields keep their defaults.
            var edgeRef = new EdgeReference { Index = index };
            
            // Determine what type of selection object this is
            string entityType = "Unknown";
            
            // The type tests run in the order edge, face, loop. An object matching none of them
            // keeps "Unknown" but still gets a persistent ID and a selection name if those calls
            // succeed.
            if (edgeObj is IEdge)
            {
                entityType = "Edge";
            }
            else if (edgeObj is IFace2)
            {
                entityType = "Face";
            }
            else if (edgeObj is ILoop2)
            {
                entityType = "Loop";
            }
            
            edgeRef = edgeRef with { EntityType = entityType };
            
            // Extract persistent reference ID (works for all selection types)
            var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(model, edgeObj);
            // Whitespace-only or empty IDs are not stored, so PersistentReferenceId stays at its
            // default.
            if (!string.IsNullOrWhiteSpace(persistentId))
                edgeRef = edgeRef with { PersistentReferenceId = persistentId };
            
            // Try to get selection name
            var selName = ComInteropHelpers.SafeInvokeObject(edgeObj, "GetNameForSelection") as string;
            if (!string.IsNullOrEmpty(selName))
                edgeRef = edgeRef with { SelectionName = selName };
            
            // Handle IEdge type
            var edge = edgeObj as IEdge;
            // Only IEdge objects get length, curve, vertex and adjacent-face data. IFace2 objects
            // take the face branch below, and loops get only the common fields set above.
            if (edge != null)
            {
                // Get length
                var length = ComInteropHelpers.SafeInvokeDouble(edge, "GetLength");
                if (length.HasValue)
                    edgeRef = edgeRef with { LengthMeters = length.Value };
                
                // Extract curve information
                try
                {
                    var curve = edge.GetCurve();
                    if (curve != null)
                    {
                        // If the curve reports IsLine, the code is set to 0 without calling
                        // GetCurveType. If GetCurveType yields null, CurveType stays unset, and
                        // the circle test below fails because null equals neither 1 nor 2.
                        var curveType = (curve as ICurve)?.IsLine() == true ? 0 : ComInteropHelpers.SafeInvokeInt(curve, "GetCurveType");
                        if (curveType.HasValue)
                            edgeRef = edgeRef with { CurveType = GetCurveTypeName(curveType.Value) };
                        
                        // For circles, get the center point and radius
                        if (curveType == 1 || curveType == 2) // Circle or Arc
                        {
                            var circleParams = ComInteropHelpers.SafeInvokeObject(curve, "CircleParams") as double[];
                            // CircleParams must hold at least seven values. Elements 0 to 2 are
                            // stored as the center and element 6 as the radius. Example: [0.01,
                            // 0.02, 0, 0, 0, 1, 0.005] gives the center (0.01, 0.02, 0) and a
                            // radius of 0.005.
                            if (circleParams != null && circleParams.Length >= 7)
                            {
                                edgeRef = edgeRef with { CenterPoint = [circleParams[0], circleParams[1], circleParams[2]], RadiusMeters = circleParams[6] };
                            }
                        }
                    }
                }
                catch { }
                
                // Get start and end vertices
                try
                {
                    // Both vertices are read before either point. A null or non-IVertex result
                    // leaves that endpoint unset without stopping the other one.
                    var startVertex = edge.GetStartVertex() as IVertex;
                    var endVertex = edge.GetEndVertex() as IVertex;
                    
                    if (startVertex != null)
                    {
                        var startPoint = startVertex.GetPoint() as double[];
                        if (startPoint != null && startPoint.Length >= 3)
                            edgeRef = edgeRef with { StartPoint = [startPoint[0], startPoint[1], startPoint[2]] };
                    }
                    
                    if (endVertex != null)
                    {
                        var endPoint = endVertex.GetPoint() as double[];
                        if (endPoint != null && endPoint.Length >= 3)
                            edgeRef = edgeRef with { EndPoint = [endPoint[0], endPoint[1], endPoint[2]] };
                    }
                    
                    // Compute midpoint
                    if (edgeRef.StartPoint != null && edgeRef.EndPoint != null)
                    {
                        // This is the plain average of the two endpoints, so for an arc it lies on
                        // the chord, not on the curve. Example: start (0, 0, 0) and end (0.02,
                        // 0.01, 0) give (0.01, 0.005, 0).
                        edgeRef = edgeRef with { MidPoint =
                        [
                            (edgeRef.StartPoint[0] + edgeRef.EndPoint[0]) / 2,
                            (edgeRef.StartPoint[1] + edgeRef.EndPoint[1]) / 2,
                            (edgeRef.StartPoint[2] + edgeRef.EndPoint[2]) / 2
                        ] };
                    }
                }
                catch { }
                
                // Get adjacent faces
                try
                {
                    // The parent feature comes from the first adjacent face only. If that entry is
                    // not an IFace2, the whole block is skipped, including the face ID collection
                    // below.
                    var adjacentFaces = edge.GetTwoAdjacentFaces2() as object[];
                    if (adjacentFaces != null && adjacentFaces.Length > 0)
                    {
                        // Get info about the first adjacent face
                        var face1 = adjacentFaces[0] as IFace2;
                        if (face1 != null)
                        {
                            // Get the parent feature of the face
                            var parentFeature = face1.GetFeature() as IFeature;
                            if (parentFeature != null)
                            {
                                edgeRef = edgeRef with { ParentFeatureName = parentFeature.Name, ParentFeatureType = parentFeature.GetTypeName2() };
                            }
                            
                            // Get persistent IDs for adjacent faces
                            var faceIds = new List<string>();
                            // IDs are collected from every non-null adjacent face, not only the
                            // first, and blank IDs are skipped.
                            foreach (var face in adjacentFaces)
                            {
                                if (face != null)
                                {
                                    var faceId = ComInteropHelpers.TryGetPersistentReferenceId(model, face);
                                    if (!string.IsNullOrWhiteSpace(faceId))
                                        faceIds.Add(faceId);
                                }
                            }
                            
                            if (faceIds.Count > 0)
                                edgeRef = edgeRef with { AdjacentFacePRIDs = faceIds };
                        }
                    }
                }
                catch { }
            }
            // Handle IFace2 type (sometimes selection gives us the face itself)
            else if (edgeObj is IFace2 selectedFace)
            {
                // Get face area
                var area = ComInteropHelpers.SafeInvokeDouble(selectedFace, "GetArea");
                // The face branch runs only for objects that are not IEdge. The area is stored
                // only when GetArea yields a value.
                if (area.HasValue)
                    edgeRef = edgeRef with { AreaSquareMeters = area.Value };
                
                // Get surface type
                try
                {
                    var surface = selectedFace.GetSurface();
                    if (surface is ISurface surf)
                    {
                        int? surfType = null;
                        // Identity() has its own try, so a failure there only skips SurfaceType
                        // and the plane data, and the parent-feature lookup below still runs.
                        try { surfType = surf.Identity(); } catch { }
                        if (surfType.HasValue)
                            edgeRef = edgeRef with { SurfaceType = GetSurfaceTypeName(surfType.Value) };
                        
                        // For planar faces, get normal
                        if (surfType == 4001) // Plane
                        {
                            var planeParams = ComInteropHelpers.SafeInvokeObject(surface, "PlaneParams") as double[];
                            // PlaneParams must hold at least six values. Elements 0 to 2 are
                            // stored as FaceNormal and elements 3 to 5 as FaceCentroid. Example:
                            // [0, 0, 1, 0.01, 0.02, 0.03] gives the normal (0, 0, 1) and the point
                            // (0.01, 0.02, 0.03).
                            if (planeParams != null && planeParams.Length >= 6)
                            {
                                edgeRef = edgeRef with { FaceNormal = [planeParams[0], planeParams[1], planeParams[2]], FaceCentroid = [planeParams[3], planeParams[4], planeParams[5]] };
                            }
                        }
                    }
                }
                catch { }
                
                // Get parent feature
                try
                {
                    // The parent feature lookup has its own try, so a failure in the surface block
                    // above doesn't prevent it.
                    var parentFeat = selectedFace.GetFeature() as IFeature;
                    if (parentFeat != null)
                    {
                        edgeRef = edgeRef with { ParentFeatureName = parentFeat.Name, ParentFeatureType = parentFeat.GetTypeName2() };
                    }
                }
                catch { }
            }
            
            return edgeRef;
        }
        catch (Exception ex)
        {
            // The failure is logged at debug level only, so a dropped edge reference leaves no
            // warning.
            StaticLogger.LogDebug(ex, "Failed to extract edge reference at index {Index}", index);
            return null;
        }
    }
    
    /// <summary>
    /// Gets the curve type name from the curve type enum value.
    /// </summary>
    private static string GetCurveTypeName(int curveType)
    {
        // Unmapped codes keep their number in the name. Example: 12 gives "CurveType_12".
        // ExtractEdgeReference passes 0 for edges whose curve reports IsLine.
        return curveType switch
        {
            0 => "Line",
            1 => "Circle",
            2 => "Arc",
            3 => "Ellipse",
            4 => "EllipticalArc",
            5 => "Parabola",
            6 => "Hyperbola",
            7 => "BSpline",
            8 => "Helix",
            _ => $"CurveType_{curveType}"
        };
    }
    
    /// <summary>
    /// Gets the surface type name from the surface type enum value.
    /// </summary>
    private static string GetSurfaceTypeName(int surfType)
    {
        // Unmapped codes keep their number in the name. Example: 4010 gives "SurfaceType_4010".
        // Only code 4001 triggers the plane-parameter read in ExtractEdgeReference.
        return surfType switch
        {
            4001 => "Plane",
            4002 => "Cylinder",
            4003 => "Cone",
            4004 => "Sphere",
            4005 => "Torus",
            4006 => "BSurf",
            4007 => "Blend",
            4008 => "Offset",
            4009 => "Extrusion",
            _ => $"SurfaceType_{surfType}"
        };
    }

    /// <summary>
    /// Builds a ChamferParameters record. The type code read first decides which values are sought:
    /// the angle only for type 1, Distance2 only for type 2, and vertices only for type 3.
    /// Distance1 and the angle each walk a long chain of alternative sources, and each later source
    /// is tried only while the value is still missing.
    /// </summary>
    private static ChamferParameters? TryExtractChamfer(IFeature feat, IModelDoc2 model)
    {
        try
        {
            // A null or non-chamfer definition returns null without logging, unlike the fillet
            // path.
            var chamferData = feat.GetDefinition() as IChamferFeatureData2;
            if (chamferData == null)
                return null;

            try
            {
                // Access selections before reading data
                chamferData.AccessSelections(model, null);

                // Extract chamfer parameters
                int type = chamferData.Type;
                // Zero marks "not found yet". Every fallback below tests distance1 == 0, so a real
                // zero distance can't be told apart from a missing one, and all sources are tried
                // for it.
                double distance1 = 0;
                // This stays null until some source yields a positive angle. The dimension
                // fallback further down tests it for null.
                double? angleRadians = null;
                
                // Get item count - use SafeInvokeInt first, then try accessing Edges array directly
                int itemCount = ComInteropHelpers.SafeInvokeInt(chamferData, "GetItemCount") ?? 0;
                // The Edges array length is used only when GetItemCount yields nothing or 0. The
                // edge loop at the end may replace the count again.
                if (itemCount == 0)
                {
                    try
                    {
                        var edgesArrForCount = chamferData.Edges as object[];
                        if (edgesArrForCount != null && edgesArrForCount.Length > 0)
                        {
                            itemCount = edgesArrForCount.Length;
                            StaticLogger.LogDebug("Got itemCount from Edges array: {ItemCount}", itemCount);
                        }
                    }
                    catch (Exception countEx)
                    {
                        StaticLogger.LogDebug(countEx, "Failed to get itemCount from Edges");
                    }
                }
                
                StaticLogger.LogDebug("Chamfer feature has {ItemCount} items, type {ChamferType}", itemCount, type);
                
                // Primary distance (Distance1) - try property first
                var dist1Prop = ComInteropHelpers.SafeGetPropertyDouble(chamferData, "Distance1");
                // Only positive values are accepted here, so a zero or negative Distance1 lets the
                // search go on to the Distance property.
                if (dist1Prop.HasValue && dist1Prop.Value > 0)
                {
                    distance1 = dist1Prop.Value;
                    StaticLogger.LogDebug("Got Distance1 from property: {Distance}", distance1);
                }
                
                // If that didn't work, try getting from the Distance property or method
                if (distance1 == 0)
                {
                    var distProp = ComInteropHelpers.SafeGetPropertyDouble(chamferData, "Distance");
                    if (distProp.HasValue && distProp.Value > 0)
                    {
                        distance1 = distProp.Value;
                        StaticLogger.LogDebug("Got Distance from property: {Distance}", distance1);
                    }
                }
                if (distance1 == 0)
                {
                    var egcd = ComInteropHelpers.SafeInvokeObject(chamferData, "GetEdgeChamferDistance", new object[] { 0 });
                    if (egcd != null)
                    {
                        distance1 = Convert.ToDouble(egcd);
                        StaticLogger.LogDebug("Got distance from GetEdgeChamferDistance(0): {Distance}", distance1);
                    }
                }
                if (distance1 == 0)
                {
                    // Distance is called here as a method with index 0. The acceptance rule
                    // matches GetEdgeChamferDistance(0): any non-null value is converted, with no
                    // sign check.
                    var distIdx = ComInteropHelpers.SafeInvokeObject(chamferData, "Distance", new object[] { 0 });
                    if (distIdx != null)
                    {
                        distance1 = Convert.ToDouble(distIdx);
                        StaticLogger.LogDebug("Got distance from Distance(0) method: {Distance}", distance1);
                    }
                }
                
                // Also try GetDistance method (without parameters)
                if (distance1 == 0)
                {
                    // GetDistance is called without arguments. Only a positive result is accepted.
                    var gd = ComInteropHelpers.SafeInvokeDouble(chamferData, "GetDistance");
                    if (gd.HasValue && gd.Value > 0)
                    {
                        distance1 = gd.Value;
                        StaticLogger.LogDebug("Got Distance from GetDistance() method: {Distance}", distance1);
                    }
                }
                
                // Try accessing edges to get individual chamfer distances
                if (distance1 == 0)
                {
                    try
                    {
                        // This last group runs only when the Edges array is non-empty, even though
                        // its first two attempts call GetDistance on the chamfer data, not on an
                        // edge.
                        var edgesArrDist = chamferData.Edges as object[];
                        if (edgesArrDist != null && edgesArrDist.Length > 0)
                        {
                            StaticLogger.LogDebug("Got {EdgeCount} edges from chamfer", edgesArrDist.Length);
                            
                            // Try GetDistance(index) via SafeInvokeObject
                            try
                            {
                                var gdIdx0 = ComInteropHelpers.SafeInvokeObject(chamferData, "GetDistance", new object[] { 0 });
                                if (gdIdx0 != null)
                                {
                                    distance1 = Convert.ToDouble(gdIdx0);
                                    StaticLogger.LogDebug("Got distance from GetDistance(0): {Distance}", distance1);
                                }
                            }
                            catch (Exception gdIdxExGa)
                            {
                                StaticLogger.LogDebug(gdIdxExGa, "GetDistance(index) via SafeInvokeObject failed");
                            }
                            
                            // If that didn't work, try to call GetDistance(index) directly via reflection
                            if (distance1 == 0)
                            {
                                try
                                {
                                    // GetMethod looks up the public methods of the runtime type.
                                    // If there are several GetDistance overloads, it throws
                                    // AmbiguousMatchException, which the catch below logs at debug
                                    // level.
                                    var methodInfo = chamferData.GetType().GetMethod("GetDistance");
                                    if (methodInfo != null)
                                    {
                                        var parameters = methodInfo.GetParameters();
                                        // One parameter means an index, so 0 is passed. Zero
                                        // parameters means a plain call. Any other parameter count
                                        // is skipped and distance1 stays 0.
                                        if (parameters.Length == 1) // GetDistance(index)
                                        {
                                            var result = methodInfo.Invoke(chamferData, [0]);
                                            if (result != null)
                                            {
                                                distance1 = Convert.ToDouble(result);
                                                StaticLogger.LogDebug("Got distance from GetDistance(0) via reflection: {Distance}", distance1);
                                            }
                                        }
                                        else if (parameters.Length == 0) // GetDistance() - no parameters
                                        {
                                            var result = methodInfo.Invoke(chamferData, []);
                                            if (result != null)
                                            {
                                                distance1 = Convert.ToDouble(result);
                                                StaticLogger.LogDebug("Got distance from GetDistance() via reflection: {Distance}", distance1);
                                            }
                                        }
                                    }
                                }
                                catch (Exception gdIdxEx)
                                {
                                    StaticLogger.LogDebug(gdIdxEx, "GetDistance via direct reflection failed");
                                }
                            }
                            
                            // If still no distance, try to get from edge object directly
                            if (distance1 == 0)
                            {
                                try
                                {
                                    // Only the first edge is checked for a ChamferDistance
                                    // property. Its value is accepted without a sign check.
                                    var edgeObj = edgesArrDist[0];
                                    if (edgeObj != null)
                                    {
                                        // Try to access properties directly
                                        var distProp = ComInteropHelpers.SafeGetPropertyDouble(edgeObj, "ChamferDistance");
                                        if (distProp.HasValue)
                                        {
                                            distance1 = distProp.Value;
                                            StaticLogger.LogDebug("Got ChamferDistance from edge: {Distance}", distance1);
                                        }
                                    }
                                }
                                catch (Exception edgeEx)
                                {
                                    StaticLogger.LogDebug(edgeEx, "Failed to get distance from edge object");
                                }
                            }
                        }
                    }
                    catch (Exception distEx)
                    {
                        StaticLogger.LogDebug(distEx, "Failed to extract chamfer distances from edges");
                    }
                }

                // Angle (only for AngleDistance chamfers, type 1)
                if (type == 1)
                {
                    // For AngleDistance chamfers, up to seven sources are tried in order: the
                    // EdgeChamferAngle property, the Angle property, GetEdgeChamferAngle(0),
                    // GetAngle(), GetAngle(0), Angle(0), and properties on the first edge. Each
                    // source accepts only a positive value.
                    var angleProp = ComInteropHelpers.SafeGetPropertyDouble(chamferData, "EdgeChamferAngle");
                    if (angleProp.HasValue && angleProp.Value > 0)
                    {
                        angleRadians = angleProp.Value;
                        StaticLogger.LogDebug("Got angle from EdgeChamferAngle property: {Angle} radians ({AngleDeg} degrees)",
                            angleRadians, angleRadians * 180.0 / Math.PI);
                    }
                    // This test looks at angleProp, not angleRadians. Example: EdgeChamferAngle
                    // returns -0.1, which is non-null and non-zero, so the Angle property is
                    // skipped. angleRadians is still null, so the search resumes at
                    // GetEdgeChamferAngle(0).
                    if (!angleProp.HasValue || angleProp.Value == 0)
                    {
                        angleProp = ComInteropHelpers.SafeGetPropertyDouble(chamferData, "Angle");
                        if (angleProp.HasValue && angleProp.Value > 0)
                        {
                            angleRadians = angleProp.Value;
                            StaticLogger.LogDebug("Got angle from Angle property: {Angle} radians ({AngleDeg} degrees)",
                                angleRadians, angleRadians * 180.0 / Math.PI);
                        }
                    }
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        var egca = ComInteropHelpers.SafeInvokeObject(chamferData, "GetEdgeChamferAngle", new object[] { 0 });
                        if (egca != null)
                        {
                            // Conversion failures here are not caught locally, so they end in the
                            // outer catch and the method returns null.
                            double egcaValue = Convert.ToDouble(egca);
                            if (egcaValue > 0)
                            {
                                angleRadians = egcaValue;
                                StaticLogger.LogDebug("Got angle from GetEdgeChamferAngle(0): {Angle} radians ({AngleDeg} degrees)",
                                    angleRadians, angleRadians * 180.0 / Math.PI);
                            }
                        }
                    }
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        angleProp = ComInteropHelpers.SafeInvokeDouble(chamferData, "GetAngle");
                        if (angleProp.HasValue && angleProp.Value > 0)
                        {
                            angleRadians = angleProp.Value;
                            StaticLogger.LogDebug("Got angle from GetAngle() method: {Angle} radians ({AngleDeg} degrees)",
                                angleRadians, angleRadians * 180.0 / Math.PI);
                        }
                    }
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        var ga0 = ComInteropHelpers.SafeInvokeObject(chamferData, "GetAngle", new object[] { 0 });
                        if (ga0 != null)
                        {
                            double ga0Value = Convert.ToDouble(ga0);
                            if (ga0Value > 0)
                            {
                                angleRadians = ga0Value;
                                StaticLogger.LogDebug("Got angle from GetAngle(0): {Angle} radians ({AngleDeg} degrees)",
                                    angleRadians, angleRadians * 180.0 / Math.PI);
                            }
                        }
                    }
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        var angleIdx = ComInteropHelpers.SafeInvokeObject(chamferData, "Angle", new object[] { 0 });
                        if (angleIdx != null)
                        {
                            double angleIdxValue = Convert.ToDouble(angleIdx);
                            if (angleIdxValue > 0)
                            {
                                angleRadians = angleIdxValue;
                                StaticLogger.LogDebug("Got angle from Angle(0) method: {Angle} radians ({AngleDeg} degrees)",
                                    angleRadians, angleRadians * 180.0 / Math.PI);
                            }
                        }
                    }
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        try
                        {
                            var edgesArrAngle = chamferData.Edges as object[];
                            if (edgesArrAngle != null && edgesArrAngle.Length > 0)
                            {
                                var edgeObj = edgesArrAngle[0];
                                if (edgeObj != null)
                                {
                                    var edgeAngle = ComInteropHelpers.SafeGetPropertyDouble(edgeObj, "ChamferAngle");
                                    if (edgeAngle.HasValue && edgeAngle.Value > 0)
                                    {
                                        angleRadians = edgeAngle.Value;
                                        StaticLogger.LogDebug("Got angle from edge ChamferAngle property: {Angle} radians ({AngleDeg} degrees)",
                                            angleRadians, angleRadians * 180.0 / Math.PI);
                                    }
                                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                                    {
                                        var edgeChamferAngle = ComInteropHelpers.SafeGetPropertyDouble(edgeObj, "EdgeChamferAngle");
                                        if (edgeChamferAngle.HasValue && edgeChamferAngle.Value > 0)
                                        {
                                            angleRadians = edgeChamferAngle.Value;
                                            StaticLogger.LogDebug("Got angle from edge EdgeChamferAngle property: {Angle} radians ({AngleDeg} degrees)",
                                                angleRadians, angleRadians * 180.0 / Math.PI);
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception angleEx)
                        {
                            StaticLogger.LogDebug(angleEx, "Failed to get angle from edge");
                        }
                    }
                    // Only one warning is written. If the angle is missing, the angle warning wins
                    // even when the distance is missing too. The distance warning appears only
                    // when an angle was found.
                    if (!angleRadians.HasValue || angleRadians.Value == 0)
                    {
                        StaticLogger.LogWarning("Could not extract chamfer angle for AngleDistance chamfer. Distance={Distance}, ItemCount={ItemCount}", distance1, itemCount);
                    }
                    else if (distance1 == 0)
                    {
                        StaticLogger.LogWarning("Could not extract chamfer distance for AngleDistance chamfer. ItemCount={ItemCount}, Angle={Angle}", itemCount, angleRadians);
                    }
                }

                // Second distance (Distance2) - only for DistanceDistance (type 2) chamfers
                double? distance2Value = null;
                // Distance2 is read only for type 2, and the first source that yields any value
                // stops the search. That value is kept only if it is positive.
                if (type == 2)
                {
                    // Example: the Distance2 property yields -0.001, which has a value, so the
                    // four later sources are skipped. The value is then rejected as non-positive,
                    // and Distance2Meters ends up null.
                    var dist2Prop = ComInteropHelpers.SafeGetPropertyDouble(chamferData, "Distance2");
                    if (!dist2Prop.HasValue)
                    {
                        var egcd1 = ComInteropHelpers.SafeInvokeObject(chamferData, "GetEdgeChamferDistance", new object[] { 1 });
                        if (egcd1 != null) { dist2Prop = Convert.ToDouble(egcd1); StaticLogger.LogDebug("Got Distance2 from GetEdgeChamferDistance(1): {Distance2}", dist2Prop); }
                    }
                    if (!dist2Prop.HasValue)
                    {
                        var distIdx1 = ComInteropHelpers.SafeInvokeObject(chamferData, "Distance", new object[] { 1 });
                        if (distIdx1 != null) { dist2Prop = Convert.ToDouble(distIdx1); StaticLogger.LogDebug("Got Distance2 from Distance(1): {Distance2}", dist2Prop); }
                    }
                    if (!dist2Prop.HasValue)
                    {
                        dist2Prop = ComInteropHelpers.SafeInvokeDouble(chamferData, "GetDistance2");
                    }
                    if (!dist2Prop.HasValue)
                    {
                        var gd2 = ComInteropHelpers.SafeInvokeObject(chamferData, "GetDistance2", new object[] { 0 });
                        if (gd2 != null) { dist2Prop = Convert.ToDouble(gd2); }
                    }
                    if (dist2Prop.HasValue && dist2Prop.Value > 0)
                    {
                        distance2Value = dist2Prop.Value;
                        StaticLogger.LogDebug("Got Distance2: {Distance2}", distance2Value);
                    }
                }
                
                // If distance or angle is still missing, fall back to the feature's dimensions
                if (distance1 == 0 || (type == 1 && angleRadians == null))
                {
                    // This fallback runs when Distance1 is still 0 or a type-1 chamfer has no
                    // angle. The GetParameters result is only counted in a debug message and feeds
                    // no value.
                    try
                    {
                        // Try GetParameters first
                        var parameters = ComInteropHelpers.SafeInvokeObject(feat, "GetParameters") as object[];
                        if (parameters != null && parameters.Length > 0)
                        {
                            StaticLogger.LogDebug("Found {ParamCount} parameters in feature parameter table", parameters.Length);
                        }
                        
                        // Alternative: Try to get from feature's dimension manager
                        object? dimManager = null;
                        try
                        {
                            // GetDimensionManager is called on the model with the feature as its
                            // argument. An exception here leaves dimManager null, and the
                            // dimension scan is skipped.
                            dimManager = ComInteropHelpers.SafeInvokeObject(model, "GetDimensionManager", new object[] { feat });
                        }
                        catch { }
                        if (dimManager != null)
                        {
                            var dims = ComInteropHelpers.SafeInvokeObject(dimManager, "GetDimensions") as object[];
                            if (dims != null && dims.Length > 0)
                            {
                                StaticLogger.LogDebug("Found {DimCount} dimensions for chamfer feature", dims.Length);
                                // Each dimension needs both a value and a selection name. The
                                // "Distance" test comes first, so a name containing both words
                                // fills the distance. Only the first matching dimension sets each
                                // value.
                                foreach (var dim in dims)
                                {
                                    if (dim == null) continue;
                                    try
                                    {
                                        var dimValue = ComInteropHelpers.SafeInvokeDouble(dim, "GetValue");
                                        var dimName = ComInteropHelpers.SafeInvokeObject(dim, "GetNameForSelection") as string;
                                        if (dimValue.HasValue && !string.IsNullOrEmpty(dimName))
                                        {
                                            StaticLogger.LogDebug("Found dimension: {Name} = {Value}", dimName, dimValue.Value);
                                            if (dimName.Contains("Distance", StringComparison.OrdinalIgnoreCase) && distance1 == 0)
                                            {
                                                distance1 = dimValue.Value;
                                                StaticLogger.LogDebug("Extracted distance from dimension: {Distance}", distance1);
                                            }
                                            else if (dimName.Contains("Angle", StringComparison.OrdinalIgnoreCase) && angleRadians == null && type == 1)
                                            {
                                                // The dimension value is stored without conversion.
                                                // AngleDegrees below assumes radians, so a value of
                                                // 0.5236 becomes about 30 degrees.
                                                angleRadians = dimValue.Value; // Usually in radians
                                                StaticLogger.LogDebug("Extracted angle from dimension: {Angle} radians", angleRadians);
                                            }
                                        }
                                    }
                                    catch (Exception dimEx)
                                    {
                                        StaticLogger.LogDebug(dimEx, "Failed to process dimension");
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception paramEx)
                    {
                        StaticLogger.LogDebug(paramEx, "Failed to extract from feature parameters/dimensions");
                    }
                }
                
                // Common chamfer parameters
                bool? flipDirection = ComInteropHelpers.SafeInvokeBool(chamferData, "FlipDirection")
                                   ?? ComInteropHelpers.SafeInvokeBool(chamferData, "GetFlipDirection");
                
                // Degrees are derived only from a positive radian value. Example: π/4 gives 45. A
                // missing angle leaves AngleDegrees null.
                double? angleDegrees = null;
                if (angleRadians.HasValue && angleRadians.Value > 0)
                {
                    angleDegrees = angleRadians.Value * 180.0 / Math.PI;
                }
                
                // Extract edge references if available
                List<EdgeReference>? edges = null;
                try
                {
                    // Edges is read again here to build full edge references, independent of
                    // whether the earlier count or distance lookups used it.
                    var edgesArr = chamferData.Edges as object[];
                    if (edgesArr is object[] eArr && eArr.Length > 0)
                    {
                        edges = [];
                        for (int i = 0; i < eArr.Length; i++)
                        {
                            var edgeObj = eArr[i];
                            if (edgeObj == null) continue;
                            
                            var edgeRef = ExtractEdgeReference(edgeObj, i, model);
                            if (edgeRef != null)
                                edges.Add(edgeRef);
                        }
                        
                        // Update item count if we found edges
                        if (edges.Count > 0)
                        {
                            // Example: GetItemCount returns 0, Edges holds 4 items, and one
                            // reference fails, so ItemCount ends at 3. If no reference is built,
                            // the earlier count stays.
                            itemCount = edges.Count;
                            StaticLogger.LogDebug("Extracted {EdgeCount} edge references for chamfer {FeatureName}", edges.Count, feat.Name);
                        }
                    }
                }
                catch (Exception edgeEx)
                {
                    StaticLogger.LogDebug(edgeEx, "Failed to extract edges for chamfer {FeatureName}", feat.Name);
                }

                // Extract vertex references for vertex chamfers
                List<VertexReference>? vertices = null;
                // Vertex data is gathered only for type 3. Other chamfer types return Vertices as
                // null.
                if (type == 3) // Vertex chamfer
                {
                    try
                    {
                        var verticesArr = ComInteropHelpers.SafeInvokeObject(chamferData, "Vertices") as object[];
                        if (verticesArr is object[] vArr && vArr.Length > 0)
                        {
                            vertices = [];
                            for (int i = 0; i < vArr.Length; i++)
                            {
                                var vObj = vArr[i];
                                if (vObj == null) continue;
                                
                                // A vertex reference is added even when its persistent ID is
                                // missing or the object is not an IVertex. In that case Point
                                // stays unset, and Index keeps the array position.
                                var vertexRef = new VertexReference
                                {
                                    Index = i,
                                    PersistentReferenceId = ComInteropHelpers.TryGetPersistentReferenceId(model, vObj)
                                };
                                
                                // Try to get vertex point
                                if (vObj is IVertex v)
                                {
                                    var pt = v.GetPoint() as double[];
                                    if (pt != null && pt.Length >= 3)
                                        vertexRef = vertexRef with { Point = [pt[0], pt[1], pt[2]] };
                                }
                                
                                vertices.Add(vertexRef);
                            }
                        }
                    }
                    catch { }
                }

                // Get tangent propagation flag
                bool? tangentProp = ComInteropHelpers.SafeInvokeBool(chamferData, "TangentPropagation")
                                 ?? ComInteropHelpers.SafeInvokeBool(chamferData, "GetTangentPropagation");
                
                // A missing FlipDirection becomes false. Distance1Meters is 0 when every source
                // failed, and it is never null.
                var chamferResult = new ChamferParameters
                {
                    ChamferType = type,
                    ChamferTypeName = GetChamferTypeName(type),
                    Distance1Meters = distance1,
                    Distance2Meters = distance2Value,
                    AngleRadians = angleRadians,
                    AngleDegrees = angleDegrees,
                    FlipDirection = flipDirection ?? false,
                    ItemCount = itemCount,
                    TangentPropagation = tangentProp,
                    Edges = edges,
                    Vertices = vertices
                };
                
                // Missing Distance2 and angle values are logged as 0 through GetValueOrDefault.
                // The logged type is the mapped name, for example "AngleDistance".
                StaticLogger.LogDebug(
                    "Chamfer extraction result: Type={Type}, D1={D1}, D2={D2}, Angle={Angle}, Items={Items}, Edges={EdgeCount}",
                    chamferResult.ChamferTypeName,
                    distance1,
                    distance2Value.GetValueOrDefault(),
                    angleRadians.GetValueOrDefault(),
                    itemCount,
                    edges?.Count ?? 0);
                
                return chamferResult;
            }
            finally
            {
                // Release is paired with the AccessSelections call above and runs even after an
                // exception. Release errors are swallowed.
                try { chamferData.ReleaseSelectionAccess(); } catch { }
            }
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "Failed to extract chamfer parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// Builds a RibParameters record without calling AccessSelections. Every field falls back to a
    /// default (0 or false), so a successful call never leaves a field null, and an unreadable
    /// value looks the same as a real zero.
    /// </summary>
    private static RibParameters? TryExtractRib(IFeature feat, IModelDoc2 model)
    {
        try
        {
            var ribData = feat.GetDefinition() as IRibFeatureData;
            if (ribData == null)
                return null;

            // The property is tried before the method. Example: neither yields a value, so
            // ThicknessMeters is 0.
            double thickness = ComInteropHelpers.SafeGetPropertyDouble(ribData, "Thickness")
                            ?? ComInteropHelpers.SafeInvokeDouble(ribData, "GetThickness")
                            ?? 0;

            // The default 0 maps to "FirstSide", so an unreadable side reports the same name as a
            // real first-side rib.
            int side = ComInteropHelpers.SafeInvokeInt(ribData, "GetSide")
                    ?? ComInteropHelpers.SafeInvokeInt(ribData, "Side")
                    ?? 0;

            double draftAngle = ComInteropHelpers.SafeGetPropertyDouble(ribData, "DraftAngle")
                             ?? ComInteropHelpers.SafeInvokeDouble(ribData, "GetDraftAngle")
                             ?? 0;

            // DraftInward is tried before GetDraftInward. false is used when neither yields a
            // value.
            bool draftInward = ComInteropHelpers.SafeInvokeBool(ribData, "DraftInward")
                            ?? ComInteropHelpers.SafeInvokeBool(ribData, "GetDraftInward")
                            ?? false;

            // The default 0 maps to "Blind" through GetRibExtrusionTypeName.
            int extrusionType = ComInteropHelpers.SafeInvokeInt(ribData, "ExtrusionType")
                             ?? ComInteropHelpers.SafeInvokeInt(ribData, "GetExtrusionType")
                             ?? 0;

            return new RibParameters
            {
                ThicknessMeters = thickness,
                Side = side,
                SideName = GetRibSideName(side),
                DraftAngleRadians = draftAngle,
                DraftInward = draftInward,
                ExtrusionType = extrusionType,
                ExtrusionTypeName = GetRibExtrusionTypeName(extrusionType)
            };
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "Failed to extract rib parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// Builds a CutExtrudeParameters record. Direction, merge and contours are not read. Unlike the
    /// extrude path, the draft angles and FlipSideToCut have no local guard, so a throw from any of
    /// them makes the whole method return null.
    /// </summary>
    private static CutExtrudeParameters? TryExtractCutExtrude(IFeature feat, IModelDoc2 model)
    {
        try
        {
            var extrudeData = feat.GetDefinition() as IExtrudeFeatureData2;
            if (extrudeData == null)
                return null;

            try
            {
                // Access selections before reading data
                extrudeData.AccessSelections(model, null);

                // Extract cut-extrude specific parameters
                double forwardDepth = extrudeData.GetDepth(true);
                double reverseDepth = extrudeData.GetDepth(false);
                int forwardEndCondition = extrudeData.GetEndCondition(true);
                int reverseEndCondition = extrudeData.GetEndCondition(false);
                // Because these calls are not wrapped, a feature whose data rejects GetDraftAngle
                // yields no cut parameters at all. The depth and end-condition values read above
                // are lost too.
                double forwardDraft = extrudeData.GetDraftAngle(true);
                double reverseDraft = extrudeData.GetDraftAngle(false);

                // FlipSideToCut - unique to CutExtrude
                bool flipSideToCut = extrudeData.FlipSideToCut;

                // Extract sketch reference using centralized method
                var sketchRef = SketchFeatureDiscovery.TryGetPrimarySketchUnderFeature(feat, model);

                return new CutExtrudeParameters
                {
                    ForwardDepthMeters = forwardDepth,
                    ReverseDepthMeters = reverseDepth,
                    ForwardEndCondition = forwardEndCondition,
                    ForwardEndConditionName = ComInteropHelpers.GetEndConditionName(forwardEndCondition),
                    ReverseEndCondition = reverseEndCondition,
                    ReverseEndConditionName = ComInteropHelpers.GetEndConditionName(reverseEndCondition),
                    ForwardDraftAngleRadians = forwardDraft,
                    ReverseDraftAngleRadians = reverseDraft,
                    FlipSideToCut = flipSideToCut,
                    Sketch = sketchRef
                };
            }
            finally
            {
                // Release runs after the record is built or after a failed read. Errors from it
                // are swallowed.
                try { extrudeData.ReleaseSelectionAccess(); } catch { }
            }
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "Failed to extract cut-extrude parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// These codes feed ChamferTypeName. Unmapped codes keep their number, for example 5 gives
    /// "Unknown(5)". Codes 1, 2 and 3 also drive the angle, Distance2 and vertex branches above.
    /// </summary>
    private static string GetChamferTypeName(int type) => type switch
    {
        0 => "Distance",
        1 => "AngleDistance",
        2 => "DistanceDistance",
        3 => "Vertex",
        _ => $"Unknown({type})"
    };

    /// <summary>
    /// Only code 1 changes extraction, because it enables the variable-radius point read. The other
    /// names are labels only.
    /// </summary>
    private static string GetFilletTypeName(int type) => type switch
    {
        0 => "ConstantRadius",
        1 => "VariableRadius",
        2 => "Face",
        3 => "FullRound",
        _ => $"Unknown({type})"
    };

    /// <summary>
    /// TryExtractRib uses 0 both for a real first side and as its fallback, so both give
    /// "FirstSide".
    /// </summary>
    private static string GetRibSideName(int side) => side switch
    {
        0 => "FirstSide",
        1 => "SecondSide",
        2 => "Midplane",
        _ => $"Unknown({side})"
    };

    /// <summary>
    /// Unmapped codes keep their number, for example 3 gives "Unknown(3)".
    /// </summary>
    private static string GetRibExtrusionTypeName(int type) => type switch
    {
        0 => "Blind",
        1 => "UpToNext",
        2 => "UpToSurface",
        _ => $"Unknown({type})"
    };

    /// <summary>
    /// Builds a ReferencePlaneParameters record. The plane type, distance, angle, flags, reference
    /// entities and transform are each read inside their own guard, so a failure in one group
    /// leaves only its fields at their defaults. The outer catch handles only failures outside
    /// those guards, such as in AccessSelections.
    /// </summary>
    private static ReferencePlaneParameters? TryExtractReferencePlane(IFeature feat, IModelDoc2 model)
    {
        try
        {
            var planeData = feat.GetDefinition() as IRefPlaneFeatureData;
            if (planeData == null)
                return null;

            try
            {
                // Access selections before reading data
                planeData.AccessSelections(model, null);

                // Extract reference plane type
                int planeType = 0;
                try
                {
                    // A missing type becomes 0, which maps to "Default".
                    var planeTypeValue = ComInteropHelpers.SafeInvokeInt(planeData, "Type");
                    planeType = planeTypeValue ?? 0;
                }
                catch { }

                // Extract distance/offset
                double? distance = null;
                try
                {
                    // The property is tried before the method. Both missing leaves
                    // OffsetDistanceMeters null, not 0.
                    distance = ComInteropHelpers.SafeGetPropertyDouble(planeData, "Distance")
                            ?? ComInteropHelpers.SafeInvokeDouble(planeData, "GetDistance");
                }
                catch { }

                // Extract angle
                double? angle = null;
                try
                {
                    angle = ComInteropHelpers.SafeGetPropertyDouble(planeData, "Angle")
                         ?? ComInteropHelpers.SafeInvokeDouble(planeData, "GetAngle");
                }
                catch { }

                // Extract reverse direction / flip offset flags
                bool reverseDirection = false;
                bool flipOffset = false;
                try
                {
                    // ReverseDirection is tried before GetReverseDirection. The value is copied
                    // only when one of them yields a result, so otherwise it stays false.
                    var revDir = ComInteropHelpers.SafeInvokeBool(planeData, "ReverseDirection")
                              ?? ComInteropHelpers.SafeInvokeBool(planeData, "GetReverseDirection");
                    if (revDir.HasValue)
                        reverseDirection = revDir.Value;
                    
                    try
                    {
                        // ReversedReferenceDirection is called with index 0. Convert.ToBoolean
                        // turns a non-zero number into true, so a result of 1 gives FlipOffset
                        // true. The nested try keeps reverseDirection if this call fails.
                        var flipValue = ComInteropHelpers.SafeInvokeObject(planeData, "ReversedReferenceDirection", [0]);
                        if (flipValue != null)
                            flipOffset = Convert.ToBoolean(flipValue);
                    }
                    catch { }
                }
                catch { }

                // Extract reference entities (the entities used to define this plane)
                ReferenceEntity? firstRef = null;
                ReferenceEntity? secondRef = null;
                ReferenceEntity? thirdRef = null;

                try
                {
                    // GetReferences is tried only when Selections gives null, a non-array value or
                    // an empty array.
                    var refsArr = ComInteropHelpers.SafeInvokeObject(planeData, "Selections") as object[];
                    if (refsArr == null || refsArr.Length == 0)
                    {
                        refsArr = ComInteropHelpers.SafeInvokeObject(planeData, "GetReferences") as object[];
                    }
                    
                    if (refsArr is object[] rArr && rArr.Length > 0)
                    {
                        // At most three entries are used, and each goes to the slot matching its
                        // position. If the entity at index 1 is null, SecondReference stays null
                        // while ThirdReference can still be set.
                        for (int i = 0; i < rArr.Length && i < 3; i++)
                        {
                            var entity = ExtractReferenceEntity(rArr[i], i, planeData, model);
                            if (entity != null)
                            {
                                if (i == 0) firstRef = entity;
                                else if (i == 1) secondRef = entity;
                                else if (i == 2) thirdRef = entity;
                            }
                        }
                    }
                }
                catch (Exception refEx)
                {
                    StaticLogger.LogDebug(refEx, "Failed to extract reference entities for plane {FeatureName}", feat.Name);
                }

                // Extract geometric properties (Normal, Origin, TransformMatrix)
                double[]? normal = null;
                double[]? origin = null;
                double[]? transformMatrix = null;

                try
                {
                    // Get actual geometry from the feature
                    var specificFeature = feat.GetSpecificFeature2();
                    
                    // The transform comes from the specific feature, not from the definition data.
                    // If the specific feature is not an IRefPlane, Normal, Origin and
                    // TransformMatrix all stay null.
                    if (specificFeature is IRefPlane refPlane)
                    {
                        var transform = refPlane.Transform;
                        if (transform != null)
                        {
                            var mthData = ((IMathTransform)transform).ArrayData as double[];
                            // The transform array must hold at least 16 values. Elements 6, 7 and
                            // 8 are read as the normal and elements 9 to 11 as the origin, so any
                            // other layout would place the normal and origin on the wrong numbers.
                            if (mthData != null && mthData.Length >= 16)
                            {
                                // TransformMatrix holds the array returned by ArrayData itself.
                                // Normal and Origin are new three-element arrays.
                                transformMatrix = mthData;
                                // Normal from elements 6, 7, 8; origin (translation) from elements 9-11
                                normal = new double[] { mthData[6], mthData[7], mthData[8] };
                                origin = new double[] { mthData[9], mthData[10], mthData[11] };
                            }
                        }
                    }
                }
                catch { }

                // AngleDegrees is derived only when an angle was read. Example: 0.5236 radians
                // gives about 30.
                return new ReferencePlaneParameters
                {
                    PlaneType = planeType,
                    PlaneTypeName = GetPlaneTypeName(planeType),
                    OffsetDistanceMeters = distance,
                    AngleRadians = angle,
                    AngleDegrees = angle.HasValue ? angle.Value * 180.0 / Math.PI : null,
                    ReverseDirection = reverseDirection,
                    FlipOffset = flipOffset,
                    FirstReference = firstRef,
                    SecondReference = secondRef,
                    ThirdReference = thirdRef,
                    Normal = normal,
                    Origin = origin,
                    TransformMatrix = transformMatrix
                };
            }
            finally
            {
                // Release is paired with the AccessSelections call and runs whatever happened in
                // the guarded reads. Its errors are ignored.
                try { planeData.ReleaseSelectionAccess(); } catch { }
            }
        }
        catch (Exception ex)
        {
            StaticLogger.LogWarning(ex, "Failed to extract reference plane parameters for feature {FeatureName}", feat.Name);
            return null;
        }
    }

    /// <summary>
    /// Extracts details about a reference entity used to define a reference plane.
    /// </summary>
    private static ReferenceEntity? ExtractReferenceEntity(object refObj, int index, IRefPlaneFeatureData planeDef, IModelDoc2 model)
    {
        // A null entry gives null, which leaves that reference slot empty in
        // TryExtractReferencePlane.
        if (refObj == null) return null;
        
        try
        {
            var refEntity = new ReferenceEntity();
            string entityTypeString = "Unknown";
            string? entityName = null;
            bool isBasePlane = false;
            
            // Determine entity type
            if (refObj is IRefPlane refPlane2)
            {
                entityTypeString = "Plane";
                // Try to determine if it's a standard plane (Front/Top/Right)
                try
                {
                    // Here GetNameForSelection is called with a false argument. When it gives a
                    // non-empty name, the standard-plane lookup below is skipped.
                    entityName = ComInteropHelpers.SafeInvokeObject(refPlane2, "GetNameForSelection", new object[] { false }) as string;
                    
                    // Check if it's one of the standard planes
                    if (string.IsNullOrEmpty(entityName))
                    {
                        // Each default plane is looked up by name and its specific feature is
                        // compared to refPlane2 by reference. The checks run in the order Front,
                        // Top, Right, and the first match sets the name.
                        if ((ComInteropHelpers.SafeInvokeObject(model, "FeatureByName", new object[] { "Front Plane" }) as IFeature)?.GetSpecificFeature2() == refPlane2)
                            entityName = "Front Plane";
                        else if ((ComInteropHelpers.SafeInvokeObject(model, "FeatureByName", new object[] { "Top Plane" }) as IFeature)?.GetSpecificFeature2() == refPlane2)
                            entityName = "Top Plane";
                        else if ((ComInteropHelpers.SafeInvokeObject(model, "FeatureByName", new object[] { "Right Plane" }) as IFeature)?.GetSpecificFeature2() == refPlane2)
                            entityName = "Right Plane";
                    }
                    
                    // Only these three exact names mark a base plane. A plane whose selection name
                    // differs from them stays false even if it is one of the defaults.
                    isBasePlane = entityName == "Front Plane" || entityName == "Top Plane" || entityName == "Right Plane";
                }
                catch { }
            }
            else if (refObj is IFace2 refFace)
            {
                entityTypeString = "Face";
                entityName = ComInteropHelpers.SafeInvokeObject(refFace, "GetNameForSelection") as string;
            }
            else if (refObj is IEdge refEdge)
            {
                entityTypeString = "Edge";
                entityName = ComInteropHelpers.SafeInvokeObject(refEdge, "GetNameForSelection") as string;
            }
            else if (refObj is IVertex)
            {
                entityTypeString = "Vertex";
            }
            else if (refObj is IFeature feat)
            {
                // The feature type name is used as the entity type, with "Feature" used when it is
                // null. Base-plane status needs both type "RefPlane" and one of the three standard
                // names.
                entityTypeString = feat.GetTypeName2() ?? "Feature";
                entityName = feat.Name;
                
                // Check if it's a base plane
                if (entityTypeString == "RefPlane" && (entityName == "Front Plane" || entityName == "Top Plane" || entityName == "Right Plane"))
                    isBasePlane = true;
            }
            
            // Get persistent reference ID
            var persistentId = ComInteropHelpers.TryGetPersistentReferenceId(model, refObj);
            
            // Get constraint type from plane definition
            int? constraintType = null;
            string? constraintTypeName = null;
            try
            {
                // The constraint is read by the same index as the selection, which ties each
                // reference to its own constraint. Example: a result of 8 gives ConstraintType 8
                // and the name "Distance".
                var ctResult = ComInteropHelpers.SafeInvokeObject(planeDef, "ReferenceConstraint", new object[] { index });
                if (ctResult != null)
                {
                    constraintType = Convert.ToInt32(ctResult);
                    constraintTypeName = GetRefPlaneConstraintTypeName(constraintType.Value);
                }
            }
            catch { }
            
            // One `with` copy sets all collected fields together. Fields that could not be read
            // remain null, or false for IsBasePlane.
            refEntity = refEntity with { Name = entityName, EntityType = entityTypeString, PersistentReferenceId = persistentId, IsBasePlane = isBasePlane, ConstraintType = constraintType, ConstraintTypeName = constraintTypeName };
            
            return refEntity;
        }
        catch (Exception ex)
        {
            StaticLogger.LogDebug(ex, "Failed to extract reference entity at index {Index}", index);
            return null;
        }
    }

    /// <summary>
    /// Maps plane type codes for TryExtractReferencePlane. It is internal, so other code in the
    /// assembly can use the same names. Unmapped codes keep their number, for example 11 gives
    /// "Unknown(11)".
    /// </summary>
    internal static string GetPlaneTypeName(int type) => type switch
    {
        0 => "Default",
        1 => "ReferencePoint",
        2 => "Parallel",
        3 => "Perpendicular",
        4 => "Angle",
        5 => "Offset",
        6 => "Surface",
        7 => "ThreePoints",
        8 => "LinePoint",
        9 => "MidPlane",
        10 => "TwoLines",
        _ => $"Unknown({type})"
    };

    /// <summary>
    /// Maps the ReferenceConstraint codes read by ExtractReferenceEntity. Unmapped codes keep their
    /// number, for example 12 gives "Unknown(12)".
    /// </summary>
    internal static string GetRefPlaneConstraintTypeName(int type) => type switch
    {
        0 => "Coincident",
        1 => "Parallel",
        2 => "Perpendicular",
        3 => "AtAngle",
        4 => "Tangent",
        5 => "MidPlane",
        6 => "Symmetric",
        7 => "Width",
        8 => "Distance",
        9 => "ProjectToSurface",
        _ => $"Unknown({type})"
    };
}
