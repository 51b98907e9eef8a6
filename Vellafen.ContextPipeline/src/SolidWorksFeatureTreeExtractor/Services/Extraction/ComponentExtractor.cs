using System;
using System.Collections.Generic;
using System.Reflection;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;

/// <summary>
/// Extracts comprehensive component node information including geometry, properties, and metadata
/// Supports assemblies, components, bodies, faces, edges, and vertices
/// </summary>
public sealed partial class ComponentExtractor
{
    private readonly ILogger? _logger;

    public ComponentExtractor(ILogger? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Populate component node with comprehensive information
    /// </summary>
    public void PopulateComponentNode(FeatureTreeNode node, IComponent2 component, IModelDoc2 modelDoc)
    {
        // This makes a second GetModelDoc2 call on the component, separate from the one made below
        // for the referenced document.
        node.TypeName = GuessComponentTypeName(component);
        var props = node.Properties;

        // Basic component properties
        try { props["isVirtual"] = component.IsVirtual; } catch { }
        try { props["name2"] = component.Name2 ?? ""; } catch { }
        
        // Check if hidden - could be "Hidden" or "IsHidden" or need to check visibility
        try
        {
            // Each name is tried in turn and the first non-null result wins. "isHidden" is written
            // only if some name gives a value, so a missing key means unknown and does not mean
            // visible.
            bool? isHidden = ComInteropHelpers.SafeInvokeBool(component, "Hidden") ?? 
                           ComInteropHelpers.SafeInvokeBool(component, "IsHidden") ?? 
                           ComInteropHelpers.SafeInvokeBool(component, "GetHidden");
            if (isHidden.HasValue)
            {
                props["isHidden"] = isHidden.Value;
            }
        }
        catch { }
        try
        {
            int suppState = component.GetSuppression();
            props["suppressionState"] = suppState;
            // suppressionState keeps the raw code. The two flags are derived from it, so both are
            // false for any other state, such as fully resolved.
            props["isLightweight"] = suppState == (int)swComponentSuppressionState_e.swComponentLightweight;
            props["isSuppressed"] = suppState == (int)swComponentSuppressionState_e.swComponentSuppressed;
        }
        catch { }
        try { props["configuration"] = component.ReferencedConfiguration ?? ""; } catch { }

        // Extract referenced document and get mass properties from it (includes transform)
        IModelDoc2? refDoc = null;
        try
        {
            // Use GetModelDoc2 which handles lazy loading properly
            object obj = component.GetModelDoc2();
            if (obj != null && obj is IModelDoc2 refModelDoc)
            {
                refDoc = refModelDoc;
                props["referencedDocument"] = refDoc.GetPathName() ?? "";
            }
            else
            {
                // Fallback: try GetPathName directly via reflection
                try
                {
                    props["referencedDocument"] = component.GetPathName();
                }
                catch
                {
                    try
                    {
                        // This is tried only when the typed GetPathName call throws. It covers
                        // interop builds where the member is exposed as a property rather than a
                        // method.
                        object? pathObj = component.GetType().InvokeMember("GetPathName",
                            BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, component, Array.Empty<object>());
                        props["referencedDocument"] = pathObj?.ToString() ?? "";
                    }
                    catch
                    {
                        // If all else fails, leave referencedDocument unset
                    }
                }
            }
        }
        catch { }

        // Extract mass properties from the referenced document
        if (refDoc != null)
        {
            // Mass properties come from the referenced document, not the component instance.
            // Values are therefore those of the source file and do not reflect the instance
            // placement.
            ExtractComponentMassProperties(props, refDoc);
        }

        // Component transform
        try
        {
            MathTransform? transform = component.Transform2;
            if (transform != null)
            {
                // Transform2.ArrayData is read as at least 12 doubles: nine rotation terms in
                // indexes 0 to 8, then the translation in 9 to 11. A shorter array falls back to a
                // zero translation but is still stored as the matrix.
                double[] xformArray = (double[])transform.ArrayData;
                // Extract translation from transform matrix (last column, elements 9-11)
                double[] translation = xformArray.Length >= 12 ? new[] { xformArray[9], xformArray[10], xformArray[11] } : new[] { 0.0, 0.0, 0.0 };
                // The "rotation" and "scale" entries are always fixed at zeros and 1.0 and are not
                // read from the matrix. Only "matrix" and "translation" carry real values.
                props["transform"] = new Dictionary<string, object>
                {
                    ["matrix"] = xformArray,
                    ["translation"] = translation,
                    ["rotation"] = new[] { 0.0, 0.0, 0.0 },
                    ["scale"] = 1.0
                };
            }
        }
        catch { }

        // Component bounding box (component returns values in meters)
        try
        {
            // GetBox(false, false) is read as six values: the minimum x, y, z followed by the
            // maximum x, y, z. Anything shorter leaves "boundingBox" unset.
            double[] box = (double[])component.GetBox(false, false);
            if (box != null && box.Length >= 6)
            {
                props["boundingBox"] = new Dictionary<string, object>
                {
                    ["xMin"] = box[0],
                    ["yMin"] = box[1],
                    ["zMin"] = box[2],
                    ["xMax"] = box[3],
                    ["yMax"] = box[4],
                    ["zMax"] = box[5]
                };
            }
        }
        catch { }

        // Component color/material from referenced document
        ExtractComponentColor(props, component, refDoc);
    }

    /// <summary>
    /// Extract mass properties from a component's referenced document
    /// Uses Extension.CreateMassProperty() which handles late binding internally
    /// </summary>
    private static void ExtractComponentMassProperties(Dictionary<string, object> props, IModelDoc2 modelDoc)
    {
        try
        {
            // Check if document is a drawing
            int docType = ComInteropHelpers.GetSwDocumentType(modelDoc);
            // Drawings are skipped because they carry no solid geometry to measure.
            if (docType == (int)swDocumentTypes_e.swDocDRAWING)
            {
                return; // Drawings don't have mass properties
            }

            ModelDocExtension? ext = modelDoc.Extension;
            if (ext == null)
            {
                return;
            }

            // Create the mass property object, falling back to late binding
            object? massProp = null;
            try
            {
                massProp = ext.CreateMassProperty();
            }
            catch
            {
                // This runs only if the typed call throws. An exception here is caught by the
                // outer handler, so the whole method then records nothing.
                massProp = ext.GetType().InvokeMember("CreateMassProperty",
                    BindingFlags.InvokeMethod, null, ext, Array.Empty<object>());
            }
            
            if (massProp == null)
            {
                return;
            }
            
            // Recalculate mass properties - invoke on the IMassProperty object directly
            bool needsRecalc = false;
            try
            {
                // Recalculate reports its error code through this argument slot. InvokeMember
                // writes by-ref results back into the array, so recalcArgs[0] must be read after
                // the call and not from a local copy.
                object[] recalcArgs = { 0 };
                bool result = Convert.ToBoolean(massProp.GetType().InvokeMember("Recalculate",
                    BindingFlags.InvokeMethod, null, massProp, recalcArgs));
                // Check if an error occurred after calculation
                if (Convert.ToInt32(recalcArgs[0]) != 0)
                {
                    result = false;
                }
                // A failed Recalculate call or a non-zero error code means nothing is read. A call
                // that throws sets needsRecalc to true, so the reads are still attempted.
                needsRecalc = result;
            }
            catch
            {
                // If Recalculate fails, just try to read properties (may work without recalc)
                needsRecalc = true;
            }
            
            // needsRecalc is really a "go ahead and read" flag. Returning here skips every
            // property read below.
            if (!needsRecalc)
            {
                return;
            }
            try
            {
                // Each value is tried as a method call first, then as a property get, so the code
                // works with either shape of binding. The two reads at 226 and 240 follow the same
                // pattern.
                double? mass = ComInteropHelpers.SafeInvokeDouble(massProp, "Mass") ?? 
                              ComInteropHelpers.SafeGetPropertyDouble(massProp, "Mass");
                // Mass, volume, surface area and density are stored only when they are positive. A
                // zero or failed read leaves the key absent rather than writing 0.
                if (mass.HasValue && mass.Value > 0)
                {
                    props["mass"] = mass.Value;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "Failed to extract mass property");
            }

            try
            {
                double? volume = ComInteropHelpers.SafeInvokeDouble(massProp, "Volume") ?? 
                                ComInteropHelpers.SafeGetPropertyDouble(massProp, "Volume");
                if (volume.HasValue && volume.Value > 0)
                {
                    props["volume"] = volume.Value;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "Failed to extract volume property");
            }

            try
            {
                double? surfaceArea = ComInteropHelpers.SafeInvokeDouble(massProp, "SurfaceArea") ?? 
                                     ComInteropHelpers.SafeGetPropertyDouble(massProp, "SurfaceArea");
                if (surfaceArea.HasValue && surfaceArea.Value > 0)
                {
                    props["surfaceArea"] = surfaceArea.Value;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "Failed to extract surface area property");
            }

            // CenterOfMass returns double[4] where first 3 elements are x,y,z
            try
            {
                // CenterOfMass is read only as a property. Only the first three elements are kept,
                // and an array shorter than 3 leaves "centerOfMass" unset.
                double[]? com = ComInteropHelpers.SafeGetPropertyArray(massProp, "CenterOfMass") as double[];
                if (com != null && com.Length >= 3)
                {
                    props["centerOfMass"] = new[] { com[0], com[1], com[2] };
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "Failed to extract center of mass property");
            }

            try
            {
                double? density = ComInteropHelpers.SafeInvokeDouble(massProp, "Density") ?? 
                                 ComInteropHelpers.SafeGetPropertyDouble(massProp, "Density");
                if (density.HasValue && density.Value > 0)
                {
                    props["density"] = density.Value;
                }
            }
            catch (Exception ex)
            {
                StaticLogger.LogDebug(ex, "Failed to extract density property");
            }
        }
        catch
        {
            // Ignore errors in mass property extraction (may fail if document doesn't support it)
        }
    }

    /// <summary>
    /// Extract color and material from a component
    /// </summary>
    private static void ExtractComponentColor(Dictionary<string, object> props, IComponent2 component, IModelDoc2? refDoc)
    {
        try
        {
            // Try to get material from the component
            try
            {
                // The material name returned by either call is discarded, so no material key is
                // ever written to props.
                component.GetType().InvokeMember("GetMaterialPropertyName2",
                    BindingFlags.InvokeMethod, null, component, Array.Empty<object>());
            }
            catch
            {
                try
                {
                    component.GetType().InvokeMember("GetMaterialIdName",
                        BindingFlags.InvokeMethod, null, component, Array.Empty<object>());
                }
                catch { }
            }

            // Try to get color from referenced document render material
            if (refDoc != null)
            {
                try
                {
                    ModelDocExtension? ext = refDoc.Extension;
                    if (ext != null)
                    {
                        // GetRenderMaterial is a method that can be safely invoked via late binding
                        object? renderMat = null;
                        try
                        {
                            renderMat = ext.GetType().InvokeMember("GetRenderMaterial",
                                BindingFlags.InvokeMethod, null, ext, Array.Empty<object>());
                        }
                        catch
                        {
                            // If method invocation fails, renderMat remains null
                        }
                        
                        if (renderMat != null)
                        {
                            try
                            {
                                double? rColor = ComInteropHelpers.SafeInvokeDouble(renderMat, "Red") ?? 
                                               ComInteropHelpers.SafeGetPropertyDouble(renderMat, "Red");
                                double? gColor = ComInteropHelpers.SafeInvokeDouble(renderMat, "Green") ?? 
                                               ComInteropHelpers.SafeGetPropertyDouble(renderMat, "Green");
                                double? bColor = ComInteropHelpers.SafeInvokeDouble(renderMat, "Blue") ?? 
                                               ComInteropHelpers.SafeGetPropertyDouble(renderMat, "Blue");
                                
                                // Colour is written only when all three channels were read. A
                                // partial read leaves "color" unset.
                                if (rColor.HasValue && gColor.HasValue && bColor.HasValue)
                                {
                                    props["color"] = new Dictionary<string, double>
                                    {
                                        ["r"] = rColor.Value,
                                        ["g"] = gColor.Value,
                                        ["b"] = bColor.Value
                                    };
                                }
                            }
                            catch { }
                        }
                    }
                }
                catch { }
            }
        }
        catch
        {
            // Ignore errors in material/color extraction
        }
    }

    /// <summary>
    /// Guess component type name based on document type
    /// </summary>
    private static string GuessComponentTypeName(IComponent2 component)
    {
        try
        {
            // Use GetModelDoc2 which handles lazy loading properly
            object obj = component.GetModelDoc2();
            if (obj != null && obj is IModelDoc2 refModelDoc)
            {
                int docType = ComInteropHelpers.GetSwDocumentType(refModelDoc);
                // Any document type other than assembly, part or drawing maps to "Component". A
                // failed lookup maps to "Component" as well.
                return docType switch
                {
                    (int)swDocumentTypes_e.swDocASSEMBLY => "Assembly",
                    (int)swDocumentTypes_e.swDocPART => "Part",
                    (int)swDocumentTypes_e.swDocDRAWING => "Drawing",
                    _ => "Component"
                };
            }
        }
        catch
        {
            // Ignore errors when trying to determine type
        }
        return "Component";
    }

    /// <summary>
    /// Populate body node information
    /// </summary>
    public static void PopulateBodyNode(FeatureTreeNode node, IBody2 body, IModelDoc2 modelDoc)
    {
        node.TypeName = "Body";
        try
        {
            node.Properties["name"] = body.Name ?? "";
        }
        catch
        {
            // Ignore errors when getting body name
        }

        try
        {
            // "GetType" is tried as a fallback name on the COM object. Its result is stored only
            // if the call yields an int.
            int? bodyType = ComInteropHelpers.SafeInvokeInt(body, "GetBodyType") ?? 
                           ComInteropHelpers.SafeInvokeInt(body, "GetType");
            if (bodyType.HasValue)
            {
                node.Properties["bodyType"] = bodyType.Value;
            }
        }
        catch
        {
            // Ignore errors when getting body type
        }

        try
        {
            int? faceCount = ComInteropHelpers.SafeInvokeInt(body, "GetFaceCount");
            if (faceCount.HasValue)
            {
                node.Properties["faceCount"] = faceCount.Value;
            }
        }
        catch
        {
            // Ignore errors when getting face count
        }

        try
        {
            bool? isSuppressed = ComInteropHelpers.SafeInvokeBool(body, "IsSuppressed");
            if (isSuppressed.HasValue)
            {
                node.Properties["isSuppressed"] = isSuppressed.Value;
            }
        }
        catch
        {
            // Ignore errors when checking suppression state
        }
    }

    /// <summary>
    /// Populate face node information
    /// </summary>
    public static void PopulateFaceNode(FeatureTreeNode node, IFace2 face, IModelDoc2 modelDoc)
    {
        node.TypeName = "Face";
        try
        {
            node.Properties["area"] = face.GetArea();
        }
        catch
        {
            // Ignore errors when getting face area
        }
        
        try
        {
            ISurface? surface = face.GetSurface() as ISurface;
            if (surface != null)
            {
                try
                {
                    // Identity() returns the numeric surface kind code, which is stored as is.
                    node.Properties["surfaceType"] = surface.Identity();
                }
                catch
                {
                    // Ignore errors when getting surface type
                }
            }
        }
        catch
        {
            // Ignore errors when getting surface information
        }
    }

    /// <summary>
    /// Populate edge node information
    /// </summary>
    public static void PopulateEdgeNode(FeatureTreeNode node, IEdge edge, IModelDoc2 modelDoc)
    {
        node.TypeName = "Edge";
        try
        {
            // Use late binding to avoid interop signature mismatch
            double? length = ComInteropHelpers.SafeInvokeDouble(edge, "GetLength");
            if (length.HasValue)
            {
                node.Properties["length"] = length.Value;
            }
        }
        catch
        {
            // Ignore errors when getting edge length
        }

        try
        {
            object curve = edge.GetCurve();
            if (curve != null)
            {
                // Try to get curve type using safe invoke
                int? curveType = ComInteropHelpers.SafeInvokeInt(curve, "GetType");
                if (curveType.HasValue)
                {
                    node.Properties["curveType"] = curveType.Value;
                }
            }
        }
        catch
        {
            // Ignore errors when getting curve type
        }
    }

    /// <summary>
    /// Populate vertex node information
    /// </summary>
    public static void PopulateVertexNode(FeatureTreeNode node, IVertex vertex, IModelDoc2 modelDoc)
    {
        node.TypeName = "Vertex";
        try
        {
            double[] pt = (double[])vertex.GetPoint();
            // Only the first three coordinates are kept. A cast failure or a null array is caught,
            // and "point" is then left unset.
            if (pt.Length >= 3)
            {
                node.Properties["point"] = new[] { pt[0], pt[1], pt[2] };
            }
        }
        catch
        {
            // Ignore errors when getting vertex point coordinates
        }
    }
}
