/*
 * Turns a FeatureTreeDocument's node tree into text: a VBA macro meant to rebuild the part, a C#
 * source skeleton, and a plain-text feature report. GenerateMacro writes a fixed header and one
 * set of variable declarations. GenerateFeatures then walks the tree depth-first and hands each
 * Feature node to a writer chosen by a substring of its type name. Each writer reads the node's
 * Properties dictionary, falls back to built-in defaults for missing keys, appends lines that
 * reuse the shared macro variables, and ends by clearing the selection. Stored strings pass
 * through VbaLiteral inside string literals and through SingleLine inside comments.
 */
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using SolidWorks.Interop.swconst;
using System.Globalization;
using System.Text;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Processing;

/// <summary>
/// Service for generating SolidWorks macros and code from FeatureTreeDocument
/// </summary>
public sealed class MacroGenerationService
{
    /// <summary>
    /// Generate a VBA macro that can recreate the part
    /// </summary>
    public string GenerateMacro(FeatureTreeDocument document)
    {
        // A null document is rejected up front; Metadata and FeatureTree are then dereferenced
        // without further checks, so both must be non-null.
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        // Every double in the macro is written by string interpolation, which formats with the
        // current culture. Switching to the invariant culture makes 2.5 come out as "2.5" rather
        // than "2,5", which VBA would read as two separate arguments. The previous culture is
        // restored in finally even when generation throws. The switch also fixes ToLower in
        // GetConstraintTypeCode for the duration.
        var previousCulture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
        var sb = new StringBuilder();
        sb.AppendLine("' SolidWorks API Macro - Auto-generated from FeatureTreeDocument");
        // SingleLine stops a document name that holds a line break from ending the VBA comment and
        // leaving the rest of the name on a line of its own as code.
        sb.AppendLine($"' Document: {SingleLine(document.Metadata.DocumentName)}");
        // The timestamp is local time; the invariant culture set above fixes its date and time
        // separators.
        sb.AppendLine($"' Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("Sub Main()");
        // Every variable the feature writers assign is declared once here. Repeated sketches and
        // features therefore reuse the same swPlane, swDim, featureData, feature and other
        // variables instead of redeclaring them inside Main.
        sb.AppendLine("    Dim swApp As SldWorks.SldWorks");
        sb.AppendLine("    Dim swModel As ModelDoc2");
        sb.AppendLine("    Dim swPart As PartDoc");
        sb.AppendLine("    Dim boolstatus As Boolean");
        sb.AppendLine("    Dim swPlane As Object");
        sb.AppendLine("    Dim swSketch As Sketch");
        sb.AppendLine("    Dim swDim As Object");
        sb.AppendLine("    Dim featureData As Object");
        sb.AppendLine("    Dim feature As Object");
        sb.AppendLine("    Dim swLine As Object");
        sb.AppendLine("    Dim swCircle As Object");
        sb.AppendLine("    Dim swArc As Object");
        sb.AppendLine("    Dim swText As Object");
        sb.AppendLine("    Dim depth As Double");
        sb.AppendLine("    Dim radius As Double");
        sb.AppendLine("    Dim distance As Double");
        sb.AppendLine("    Dim angle As Double");
        sb.AppendLine("    Dim diameter As Double");
        sb.AppendLine("    Dim holeFeatureData As Object");
        sb.AppendLine("    Dim revolveAngle As Double");
        sb.AppendLine("    Dim revolveFeature As Object");
        sb.AppendLine("    Dim planeFeatureData As Object");
        sb.AppendLine();
        sb.AppendLine("    Set swApp = Application.SldWorks");
        sb.AppendLine("    Set swModel = swApp.NewDocument(\"C:\\ProgramData\\SolidWorks\\SOLIDWORKS 2024\\templates\\Part.prtdot\", 0, 0, 0)");
        // swPart is the same object as swModel seen as a PartDoc. The writers use it for
        // FeatureManager calls, while selections, sketches and parameters go through swModel.
        sb.AppendLine("    Set swPart = swModel");
        sb.AppendLine();

        // Process features in order
        GenerateFeatures(sb, document.FeatureTree, 1);

        // Feature code starts at indent level 1, four spaces, so it sits inside Main. The zoom is
        // written only after every feature, so the view fits the finished part.
        sb.AppendLine("    swModel.ViewZoomtofit2()");
        sb.AppendLine("End Sub");
        sb.AppendLine();

        // Add helper functions
        GenerateHelperFunctions(sb);

        // The helper function is appended after End Sub because VBA procedures cannot be nested
        // inside one another.
        return sb.ToString();
        }
        finally
        {
            // Restoring here keeps the culture switch from leaking to other code running on this
            // thread.
            CultureInfo.CurrentCulture = previousCulture;
        }
    }

    /// <summary>
    /// Generate C# code using SolidWorks API
    /// </summary>
    public string GenerateCSharpCode(FeatureTreeDocument document)
    {
        if (document == null)
            throw new ArgumentNullException(nameof(document));

        // Unlike GenerateMacro, this method leaves the current culture alone, so any number it
        // writes must be formatted with the invariant culture explicitly, as
        // GenerateCSharpFeatureCode does.
        var sb = new StringBuilder();
        sb.AppendLine("// SolidWorks API C# Code - Auto-generated from FeatureTreeDocument");
        // SingleLine keeps the name inside the // comment. C# ends such a comment at carriage
        // return, line feed, next-line and the Unicode line and paragraph separators, which are
        // exactly the characters SingleLine replaces with spaces.
        sb.AppendLine($"// Document: {SingleLine(document.Metadata.DocumentName)}");
        sb.AppendLine($"// Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("using SolidWorks.Interop.sldworks;");
        sb.AppendLine("using SolidWorks.Interop.swconst;");
        sb.AppendLine();
        sb.AppendLine("public class PartReconstruction");
        sb.AppendLine("{");
        sb.AppendLine("    public void ReconstructPart(ISldWorks swApp)");
        sb.AppendLine("    {");
        sb.AppendLine("        var swModel = swApp.NewDocument(");
        sb.AppendLine("            @\"C:\\ProgramData\\SolidWorks\\SOLIDWORKS 2024\\templates\\Part.prtdot\",");
        sb.AppendLine("            (int)swDocumentTypes_e.swDocPART, 0, 0);");
        sb.AppendLine("        var swPart = swModel as IPartDoc;");
        // depth is declared once, unassigned, so each extrusion's depth line reassigns this same
        // local.
        sb.AppendLine("        double depth;");
        sb.AppendLine();

        // Indent level 2 gives eight spaces, the depth of statements inside ReconstructPart.
        GenerateCSharpFeatures(sb, document.FeatureTree, 2);

        sb.AppendLine("        swModel.ViewZoomtofit2();");
        sb.AppendLine("    }");
        sb.AppendLine("}");

        return sb.ToString();
    }

    /// <summary>
    /// Walks the node list depth-first in list order, so the macro builds features in the order
    /// they appear in the tree. A Feature node's own code is written before its children are
    /// visited. Every child list is written at the same indentLevel as its parent, which keeps all
    /// feature code flat inside Main.
    /// </summary>
    private void GenerateFeatures(StringBuilder sb, List<FeatureTreeNode> nodes, int indentLevel)
    {
        // Example: indentLevel 1 gives four spaces.
        var indent = new string(' ', indentLevel * 4);

        foreach (var node in nodes)
        {
            // Node types other than Feature and Component, such as Entity, produce no code here,
            // but their children are still walked. Sketch entities are written by
            // GenerateSketchCode instead, so they are not emitted twice.
            if (node.NodeType == "Feature")
            {
                GenerateFeatureCode(sb, node, indent);
            }
            else if (node.NodeType == "Component")
            {
                // Components are assembly metadata - skip them together with their children
                // Features are the actual build instructions
                continue;
            }

            // Process children
            if (node.Children != null && node.Children.Count > 0)
            {
                GenerateFeatures(sb, node.Children, indentLevel);
            }
        }
    }

    private void GenerateFeatureCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // A writer is picked by case-insensitive substring match on TypeName, tested in the order
        // below, and the first matching kind wins. A type name containing both Sketch and Extrude
        // is treated as a sketch. A null TypeName becomes empty and matches nothing, and a type
        // name that matches no kind is skipped without output.
        var typeName = node.TypeName ?? "";

        // Sketch features
        if (typeName.Contains("Sketch", StringComparison.OrdinalIgnoreCase))
        {
            GenerateSketchCode(sb, node, indent);
        }
        // Extrusion features
        else if (typeName.Contains("Extrude", StringComparison.OrdinalIgnoreCase))
        {
            // Cut extrusions land here too. Example: "CutExtrude" matches Extrude, and
            // GenerateExtrudeCode then finds "Cut" and writes a cut.
            GenerateExtrudeCode(sb, node, indent);
        }
        // Fillet features
        else if (typeName.Contains("Fillet", StringComparison.OrdinalIgnoreCase))
        {
            GenerateFilletCode(sb, node, indent);
        }
        // Chamfer features
        else if (typeName.Contains("Chamfer", StringComparison.OrdinalIgnoreCase))
        {
            GenerateChamferCode(sb, node, indent);
        }
        // Hole features
        else if (typeName.Contains("Hole", StringComparison.OrdinalIgnoreCase))
        {
            // Hole is tested before RefPlane, so a name containing both goes to the hole writer.
            GenerateHoleCode(sb, node, indent);
        }
        // Reference planes
        else if (typeName.Contains("RefPlane", StringComparison.OrdinalIgnoreCase))
        {
            GenerateReferencePlaneCode(sb, node, indent);
        }
        // Revolve features
        else if (typeName.Contains("Revolve", StringComparison.OrdinalIgnoreCase) ||
                 typeName.Contains("Revolved", StringComparison.OrdinalIgnoreCase))
        {
            // Any name containing Revolved also contains Revolve, so the first test alone decides
            // this branch.
            GenerateRevolveCode(sb, node, indent);
        }
    }

    private void GenerateSketchCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // A sketch is written in stages: choose the plane into swPlane, open a sketch with
        // InsertSketch2, write the Entity children, apply constraints and dimensions from
        // Properties, then clear the selection and toggle the sketch closed.
        sb.AppendLine($"{indent}' Create sketch: {SingleLine(node.Name)}");

        // Select sketch plane
        // Try to preserve sketch on face: if sketchPlane contains face info, select the face
        var planeSelectCode = "swPlane";
        // Plane choice is tried in this order: an explicit planeName, a FaceBased plane type, then
        // a ReferencePlane plane type. If sketchPlane is a dictionary that matches none of these,
        // nothing is written and swPlane keeps whatever value an earlier sketch left in it. Only a
        // missing or non-dictionary sketchPlane falls to the Front Plane default.
        if (node.Properties.TryGetValue("sketchPlane", out var planeObj) && planeObj is Dictionary<string, object> planeInfo)
        {
            // planeName must hold a string; a value of any other type skips on to the planeType
            // tests.
            if (planeInfo.TryGetValue("planeName", out var name) && name is string nameStr)
            {
                // VbaLiteral doubles embedded quotes and turns CR and LF into vbCr and vbLf
                // concatenations. Example: a plane name A"B is written as A""B, which keeps the
                // macro line a valid literal.
                sb.AppendLine($"{indent}Set {planeSelectCode} = swModel.GetRefPlaneByName(\"{VbaLiteral(nameStr)}\")");
            }
            // If sketch is on a face (planeType = "FaceBased"), try to select the face using stored reference or name
            else if (planeInfo.TryGetValue("planeType", out var ptype) && ptype as string == "FaceBased")
            {
                
                // Try PRID first (most robust)
                if (planeInfo.TryGetValue("persistentReferenceId", out var prid))
                {
                    // A persistentReferenceId whose text is empty writes nothing at all for the
                    // plane, and faceName is not consulted in that case.
                    var pridStr = prid.ToString() ?? "";
                    if (!string.IsNullOrEmpty(pridStr))
                    {
                        sb.AppendLine($"{indent}' Select face by PRID: {SingleLine(pridStr)}");
                        // The PRID text is passed as the selection name with type FACE; on
                        // success, swPlane takes the first selected object.
                        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(pridStr)}\", \"FACE\", 0, 0, 0, False, 0, Nothing, 0)");
                        sb.AppendLine($"{indent}If boolstatus Then");
                        sb.AppendLine($"{indent}    Set {planeSelectCode} = swModel.SelectionManager.GetSelectedObject3(1)");
                        sb.AppendLine($"{indent}Else");
                        
                        // Fall back to name if PRID fails
                        if (planeInfo.TryGetValue("faceName", out var faceNameObj))
                        {
                            var faceName = faceNameObj.ToString() ?? "";
                            sb.AppendLine($"{indent}    ' PRID selection failed, trying face name: {SingleLine(faceName)}");
                            sb.AppendLine($"{indent}    boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(faceName)}\", \"FACE\", 0, 0, 0, False, 0, Nothing, 0)");
                            sb.AppendLine($"{indent}    If boolstatus Then");
                            sb.AppendLine($"{indent}        Set {planeSelectCode} = swModel.SelectionManager.GetSelectedObject3(1)");
                            sb.AppendLine($"{indent}    End If");
                        }
                        
                        sb.AppendLine($"{indent}End If");
                    }
                }
                // Fall back to name if PRID not available
                else if (planeInfo.TryGetValue("faceName", out var faceNameObj2))
                {
                    // Without a PRID key, the face name is tried, and Front Plane is used when
                    // that selection fails.
                    var faceName = faceNameObj2.ToString() ?? "";
                    sb.AppendLine($"{indent}' Select face by name: {SingleLine(faceName)}");
                    sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(faceName)}\", \"FACE\", 0, 0, 0, False, 0, Nothing, 0)");
                    sb.AppendLine($"{indent}If boolstatus Then");
                    sb.AppendLine($"{indent}    Set {planeSelectCode} = swModel.SelectionManager.GetSelectedObject3(1)");
                    sb.AppendLine($"{indent}Else");
                    sb.AppendLine($"{indent}    ' Warning: Face not found, defaulting to Front Plane");
                    sb.AppendLine($"{indent}    Set {planeSelectCode} = swModel.GetRefPlaneByName(\"Front Plane\")");
                    sb.AppendLine($"{indent}End If");
                }
                else
                {
                    sb.AppendLine($"{indent}' Warning: Face-based sketch but no face reference found, defaulting to Front Plane");
                    sb.AppendLine($"{indent}Set {planeSelectCode} = swModel.GetRefPlaneByName(\"Front Plane\")");
                }
            }
            // If sketch is on a reference plane (planeType = "ReferencePlane"), select it using stored reference
            else if (planeInfo.TryGetValue("planeType", out var planeTypeObj) && planeTypeObj as string == "ReferencePlane")
            {
                // planeName is computed before the PRID check because it serves twice: as the
                // lookup when no PRID exists, and as the fallback when PRID selection fails.
                string planeName;
                // Example: with no name key, a sketch named "Sketch on Top Plane" uses that whole
                // sketch name as the plane name, and a sketch named "Sketch3" gives "Plane1". The
                // Contains test is case-sensitive.
                if (planeInfo.TryGetValue("name", out var planeNameObj))
                    planeName = planeNameObj.ToString()!;
                else
                    // Sketch names often contain the plane name
                    planeName = node.Name.Contains("Plane") ? node.Name : "Plane1";
                    
                
                // Try to select by persistent ID first
                if (planeInfo.TryGetValue("persistentReferenceId", out var prid))
                {
                    var pridStr = prid.ToString() ?? "";
                    // An empty PRID goes straight to the name lookup without attempting a
                    // selection.
                    if (!string.IsNullOrEmpty(pridStr))
                    {
                        sb.AppendLine($"{indent}' Select reference plane by PRID: {SingleLine(pridStr)}");
                        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(pridStr)}\", \"PLANE\", 0, 0, 0, False, 0, Nothing, 0)");
                        sb.AppendLine($"{indent}If boolstatus Then");
                        sb.AppendLine($"{indent}    Set {planeSelectCode} = swModel.SelectionManager.GetSelectedObject3(1)");
                        sb.AppendLine($"{indent}Else");
                        sb.AppendLine($"{indent}    ' PRID selection failed, trying name-based lookup");
                        sb.AppendLine($"{indent}    Set {planeSelectCode} = swModel.GetRefPlaneByName(\"{VbaLiteral(planeName)}\")");
                        sb.AppendLine($"{indent}End If");
                    }
                    else
                    {
                        sb.AppendLine($"{indent}Set {planeSelectCode} = swModel.GetRefPlaneByName(\"{VbaLiteral(planeName)}\")");
                    }
                }
                else
                {
                    sb.AppendLine($"{indent}Set {planeSelectCode} = swModel.GetRefPlaneByName(\"{VbaLiteral(planeName)}\")");
                }
            }
        }
        else
        {
            // Default to front plane
            sb.AppendLine($"{indent}Set {planeSelectCode} = swModel.GetRefPlaneByName(\"Front Plane\")");
        }

        // Create sketch
        sb.AppendLine($"{indent}boolstatus = swModel.InsertSketch2(True)");
        // swSketch holds the sketch just opened. The entity calls below go through SketchManager,
        // which creates geometry in that active sketch.
        sb.AppendLine($"{indent}Set swSketch = swModel.SketchManager.ActiveSketch");
        sb.AppendLine();

        // Add entities (children nodes with NodeType == "Entity")
        if (node.Children != null)
        {
            // Only direct children marked Entity are written, indented one level deeper than the
            // sketch lines; deeper descendants are not visited here.
            foreach (var child in node.Children)
            {
                if (child.NodeType == "Entity")
                {
                    GenerateSketchEntityCode(sb, child, indent + "    ");
                }
            }
        }

        // Apply constraints
        if (node.Properties.TryGetValue("constraints", out var constraintsObj) && 
            constraintsObj is List<Dictionary<string, object>> constraints)
        {
            // The constraints value must be exactly a List<Dictionary<string, object>>; any other
            // collection type is skipped without output.
            sb.AppendLine($"{indent}' Apply {constraints.Count} constraints");
            foreach (var constraint in constraints)
            {
                // A constraint needs a typeName or a type key. When typeName is missing, its out
                // value is null, so the name becomes empty. When type is missing, the numeric code
                // is -1, which GetConstraintTypeCode treats as absent. Convert.ToInt32 throws if
                // type holds a value it cannot convert.
                if (constraint.TryGetValue("typeName", out var typeName) || 
                    constraint.TryGetValue("type", out _))
                {
                    var constraintTypeName = (typeName?.ToString() ?? "");
                    var constraintTypeValue = constraint.TryGetValue("type", out var cTypeVal) ? 
                        Convert.ToInt32(cTypeVal) : -1;
                    
                    // A constraint without a non-empty entities list writes nothing at all.
                    if (constraint.TryGetValue("entities", out var entitiesObj) && 
                        entitiesObj is List<Dictionary<string, object>> entities && entities.Count > 0)
                    {
                        // Select entities first
                        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
                        // entityCount counts only entities actually selected by PRID, and it also
                        // sets the append flag: False for the first selection and True afterwards,
                        // so all of a constraint's entities end up selected together. Example:
                        // three entities with PRIDs write False, True, True.
                        var entityCount = 0;
                        foreach (var entity in entities)
                        {
                            if (entity.TryGetValue("persistentReferenceId", out var prid))
                            {
                                var pridStr = prid.ToString() ?? "";
                                if (!string.IsNullOrEmpty(pridStr))
                                {
                                    sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(pridStr)}\", \"\", 0, 0, 0, {(entityCount > 0 ? "True" : "False")}, 0, Nothing, 0)");
                                    entityCount++;
                                }
                            }
                            else if (entity.TryGetValue("entityType", out var entityType))
                            {
                                // Fallback: select by entity type if PRID not available
                                var entityTypeValue = Convert.ToInt32(entityType);
                                // An entity without a PRID gets only a note comment naming the
                                // mapped select type; it is not selected and does not count.
                                var selectType = GetSelectTypeFromEntityType(entityTypeValue);
                                if (!string.IsNullOrEmpty(selectType))
                                {
                                    sb.AppendLine($"{indent}' Note: Selecting entity by type {selectType} (PRID not available)");
                                }
                            }
                        }
                        
                        // If no entity could be selected, no constraint is added, but the
                        // selection is still cleared below.
                        if (entityCount > 0)
                        {
                            // Apply constraint based on type name
                            var constraintCode = GetConstraintTypeCode(constraintTypeName, constraintTypeValue);
                            if (!string.IsNullOrEmpty(constraintCode))
                            {
                                sb.AppendLine($"{indent}' Apply {SingleLine(constraintTypeName)} constraint");
                                sb.AppendLine($"{indent}swModel.SketchManager.AddConstraint({constraintCode})");
                            }
                            else
                            {
                                sb.AppendLine($"{indent}' Warning: Unknown constraint type: {SingleLine(constraintTypeName)}");
                            }
                        }
                        
                        // Clearing after each constraint keeps its selection from carrying into
                        // the next constraint or into the dimension steps.
                        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
                    }
                }
            }
        }

        // Add dimensions from sketch properties
        if (node.Properties.TryGetValue("dimensions", out var dimensionsObj) && 
            dimensionsObj is List<Dictionary<string, object>> dimensions)
        {
            sb.AppendLine($"{indent}' Apply {dimensions.Count} dimensions");
            foreach (var dim in dimensions)
            {
                if (dim.TryGetValue("name", out var dimName) && dim.TryGetValue("value", out var dimValue))
                {
                    var dimNameStr = dimName.ToString() ?? "";
                    var value = Convert.ToDouble(dimValue);
                    
                    // Get dimension type and driving status
                    var isDriving = dim.TryGetValue("isDriving", out var drivingObj) && Convert.ToBoolean(drivingObj);
                    var dimType = dim.TryGetValue("dimensionType", out var dimTypeObj) ? 
                        Convert.ToInt32(dimTypeObj) : 2;
                    
                    // Select dimension and set value
                    sb.AppendLine($"{indent}' Apply dimension: {SingleLine(dimNameStr)} = {value}");
                    // swDim is declared once at the top of Main.
                    sb.AppendLine($"{indent}Set swDim = swModel.Parameter(\"{VbaLiteral(dimNameStr)}\")");
                    sb.AppendLine($"{indent}If Not swDim Is Nothing Then");
                    // The configuration enum is cast to int here, so the macro receives a plain
                    // number rather than an enum name. value prints with a point decimal because
                    // GenerateMacro switched to the invariant culture.
                    sb.AppendLine($"{indent}    swDim.SetSystemValue3 {value}, {(int)swSetValueInConfiguration_e.swSetValue_InThisConfiguration}, \"\"");
                    // SetDriving is written only for dimensions stored as driving; isDriving is
                    // false when the key is missing or converts to false.
                    if (isDriving)
                    {
                        sb.AppendLine($"{indent}    swDim.SetDriving(True)");
                    }
                    sb.AppendLine($"{indent}End If");
                }
            }
        }

        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        // This second InsertSketch2 True toggles the sketch opened above closed, so the next
        // feature is built outside sketch editing.
        sb.AppendLine($"{indent}swModel.InsertSketch2 True");
        sb.AppendLine();
    }

    private void GenerateSketchEntityCode(StringBuilder sb, FeatureTreeNode entityNode, string indent)
    {
        // An entity without segmentTypeName produces nothing. The branches below test the segment
        // type in a fixed order and the first match wins. Every point value must be a double[]
        // with at least three elements, because indexes 0 to 2 are read without a length check.
        if (!entityNode.Properties.TryGetValue("segmentTypeName", out var segmentTypeObj))
            return;

        var segmentType = segmentTypeObj.ToString() ?? "";

        // Line (check this first before Circle/Arc as Line might contain "Circ" or "Arc")
        if (segmentType.Contains("Line"))
        {
            // A line needs both startPoint and endPoint as double[]; if either is missing or of
            // another type, the entity is skipped.
            if (entityNode.Properties.TryGetValue("startPoint", out var startObj) &&
                entityNode.Properties.TryGetValue("endPoint", out var endObj))
            {
                var start = startObj as double[];
                var end = endObj as double[];
                
                if (start is not null && end is not null)
                {
                    // isConstruction is true only for a stored bool true; a value of any other
                    // type counts as false.
                    var isConstruction = entityNode.Properties.TryGetValue("isConstruction", out var constrObj) && 
                                       constrObj is bool b && b;
                    
                    sb.AppendLine($"{indent}' Create line from ({start[0]}, {start[1]}, {start[2]}) to ({end[0]}, {end[1]}, {end[2]})");
                    sb.AppendLine($"{indent}Set swLine = swModel.SketchManager.CreateLine({start[0]}, {start[1]}, {start[2]}, {end[0]}, {end[1]}, {end[2]})");
                    
                    if (isConstruction)
                    {
                        sb.AppendLine($"{indent}swLine.ConstructionGeometry = True");
                    }
                }
            }
        }
        // Circle (check for circles that are not arcs)
        // Circle segments: have centerPoint and radius, but NO startAngle/endAngle
        // Arc segments: have both centerPoint/radius AND startAngle/endAngle
        else if ((segmentType.Contains("Circle") || segmentType.EndsWith("Circ")) && 
                 !entityNode.Properties.ContainsKey("startAngle") && 
                 !entityNode.Properties.ContainsKey("endAngle"))
        {
            // Example: center (0, 0, 0) and radius 0.01 write CreateCircle(0, 0, 0, 0.01, 0, 0),
            // where the second point lies on the circle along +X. A Circle segment that carries
            // startAngle or endAngle skips this branch and is written by the Arc branch only if
            // its type also contains Arc.
            if (entityNode.Properties.TryGetValue("centerPoint", out var centerObj) &&
                entityNode.Properties.TryGetValue("radius", out var radiusObj))
            {
                var center = centerObj as double[];
                var radius = Convert.ToDouble(radiusObj);
                
                if (center is not null)
                {
                    sb.AppendLine($"{indent}' Create circle at center ({center[0]}, {center[1]}, {center[2]}) with radius {radius}");
                    
                    var isConstruction = entityNode.Properties.TryGetValue("isConstruction", out var constrObj) && 
                                       constrObj is bool b && b;
                    
                    sb.AppendLine($"{indent}Set swCircle = swModel.SketchManager.CreateCircle({center[0]}, {center[1]}, {center[2]}, {center[0] + radius}, {center[1]}, {center[2]})");
                    
                    if (isConstruction)
                    {
                        sb.AppendLine($"{indent}swCircle.ConstructionGeometry = True");
                    }
                }
            }
            else if (entityNode.Properties.TryGetValue("length", out var circumferenceObj))
            {
                // Estimate radius from circumference
                var circumference = Convert.ToDouble(circumferenceObj);
                // Example: a stored length of 0.0628318 gives 0.0628318 / (2 * pi), about 0.01.
                // This path runs only when centerPoint or radius is missing; a centerPoint that is
                // present but not a double[] writes nothing.
                var estimatedRadius = circumference / (2 * Math.PI);
                sb.AppendLine($"{indent}' Create circle with estimated radius: {estimatedRadius}");
                sb.AppendLine($"{indent}' Note: Center point not available, using default");
                // The estimated circle is always centered on the sketch origin.
                sb.AppendLine($"{indent}Set swCircle = swModel.SketchManager.CreateCircle(0, 0, 0, {estimatedRadius}, 0, 0)");
            }
        }
        // Arc (using CreateArc with proper parameters)
        else if (segmentType.Contains("Arc"))
        {
            if (entityNode.Properties.TryGetValue("centerPoint", out var centerObj) &&
                entityNode.Properties.TryGetValue("radius", out var radiusObj))
            {
                var center = centerObj as double[];
                var radius = Convert.ToDouble(radiusObj);
                // Missing angles default to 0 and pi radians, so an arc with neither angle becomes
                // a half circle running from +X to -X of its center.
                var startAngle = entityNode.Properties.TryGetValue("startAngle", out var startAngleObj) ? 
                    Convert.ToDouble(startAngleObj) : 0;
                var endAngle = entityNode.Properties.TryGetValue("endAngle", out var endAngleObj) ? 
                    Convert.ToDouble(endAngleObj) : Math.PI;

                if (center is not null)
                {
                    // CreateArc requires center, start point, and end point
                    var arcStartX = center[0] + radius * Math.Cos(startAngle);
                    // Each endpoint is the center plus radius times the cosine and sine of its
                    // angle. Example: center (0, 0, 0), radius 2, start 0 and end pi/2 give a
                    // start of (2, 0) and an end of about (1.2E-16, 2), since cos(pi/2) is not
                    // exactly zero in floating point. Both points take the center's z.
                    var arcStartY = center[1] + radius * Math.Sin(startAngle);
                    var arcEndX = center[0] + radius * Math.Cos(endAngle);
                    var arcEndY = center[1] + radius * Math.Sin(endAngle);

                    sb.AppendLine($"{indent}' Create arc at center ({center[0]}, {center[1]}, {center[2]}) with radius {radius}");
                    var isConstruction = entityNode.Properties.TryGetValue("isConstruction", out var constrObj) && 
                                       constrObj is bool b && b;
                    
                    // The final argument 1 is fixed, so every arc is written with the same
                    // direction value whatever angles are stored.
                    sb.AppendLine($"{indent}Set swArc = swModel.SketchManager.CreateArc({center[0]}, {center[1]}, {center[2]}, {arcStartX}, {arcStartY}, {center[2]}, {arcEndX}, {arcEndY}, {center[2]}, 1)");
                    
                    if (isConstruction)
                    {
                        sb.AppendLine($"{indent}swArc.ConstructionGeometry = True");
                    }
                }
            }
            else if (entityNode.Properties.TryGetValue("startPoint", out var startObj) &&
                     entityNode.Properties.TryGetValue("endPoint", out var endObj))
            {
                // Arc defined by start and end points only
                var start = startObj as double[];
                var end = endObj as double[];
                
                if (start is not null && end is not null)
                {
                    // CreateArc needs a center - approximate it with the chord midpoint
                    sb.AppendLine($"{indent}' Create 3-point arc from ({start[0]}, {start[1]}, {start[2]}) to ({end[0]}, {end[1]}, {end[2]})");
                    sb.AppendLine($"{indent}' Note: Midpoint estimated");
                    // The chord midpoint is passed as the center argument. Example: start (0, 0,
                    // 0) and end (2, 0, 0) give (1, 0, 0), with start and end passed unchanged.
                    var midX = (start[0] + end[0]) / 2;
                    var midY = (start[1] + end[1]) / 2;
                    var midZ = (start[2] + end[2]) / 2;
                    
                    sb.AppendLine($"{indent}Set swArc = swModel.SketchManager.CreateArc({midX}, {midY}, {midZ}, {start[0]}, {start[1]}, {start[2]}, {end[0]}, {end[1]}, {end[2]}, 1)");
                }
            }
        }
        // Point
        else if (segmentType.Contains("Point"))
        {
            // Points read only the point key; any other layout is skipped.
            if (entityNode.Properties.TryGetValue("point", out var pointObj))
            {
                var point = pointObj as double[];
                if (point is not null)
                {
                    sb.AppendLine($"{indent}' Create point at ({point[0]}, {point[1]}, {point[2]})");
                    // CreatePoint is written as a statement call, without Set, because its result
                    // is not kept in a variable.
                    sb.AppendLine($"{indent}swModel.SketchManager.CreatePoint {point[0]}, {point[1]}, {point[2]}");
                }
            }
        }
        // Text
        else if (segmentType.Contains("Text"))
        {
            if (entityNode.Properties.TryGetValue("textContent", out var textObj))
            {
                var text = textObj.ToString() ?? "";
                // Text position defaults to the origin. startPoint is preferred, and centerPoint
                // is used only when the startPoint key is absent, so a startPoint of another type
                // leaves the origin even if a centerPoint exists.
                var x = 0.0;
                var y = 0.0;
                var z = 0.0;
                
                if (entityNode.Properties.TryGetValue("startPoint", out var startObj))
                {
                    var start = startObj as double[];
                    if (start is not null)
                    {
                        x = start[0];
                        y = start[1];
                        z = start[2];
                    }
                }
                else if (entityNode.Properties.TryGetValue("centerPoint", out var centerObj))
                {
                    var center = centerObj as double[];
                    if (center is not null)
                    {
                        x = center[0];
                        y = center[1];
                        z = center[2];
                    }
                }
                
                sb.AppendLine($"{indent}' Create text: \"{SingleLine(text)}\" at ({x}, {y}, {z})");
                // The text goes through VbaLiteral inside the string argument and through
                // SingleLine in the comment above, so quotes and line breaks in it cannot break
                // the macro line.
                sb.AppendLine($"{indent}Set swText = swModel.SketchManager.CreateText(\"{VbaLiteral(text)}\", {x}, {y}, {z}, 0, 0, 0)");
            }
        }
    }

    private void GenerateExtrudeCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Boss and cut extrusions share this writer. A case-insensitive Cut substring in TypeName
        // selects the cut branch, and a null TypeName counts as a boss.
        var isCut = node.TypeName?.Contains("Cut", StringComparison.OrdinalIgnoreCase) == true;
        var actionType = isCut ? "cut" : "extrusion";
        
        sb.AppendLine($"{indent}' Create {actionType}: {SingleLine(node.Name)}");
        
        // Select the sketch
        var sketchRef = "Sketch1";
        // sketchReference wins over profileSketch, and Sketch1 is used when neither exists. The
        // sketch is then selected by that name with type SKETCH before the feature definition is
        // built.
        if (node.Properties.TryGetValue("sketchReference", out var sketchRefObj))
        {
            sketchRef = sketchRefObj.ToString() ?? sketchRef;
        }
        else if (node.Properties.TryGetValue("profileSketch", out var profileSketchObj))
        {
            sketchRef = profileSketchObj.ToString() ?? sketchRef;
        }
        
        // Get extrusion parameters
        var depth = 10.0;
        // The second TryGetValue runs only when extrusionDepth is missing and reuses depthObj, so
        // either key supplies the depth; with neither, depth stays 10. The number is written both
        // to the VBA depth variable and as a literal in SetDepth.
        if (node.Properties.TryGetValue("extrusionDepth", out var depthObj) || 
            node.Properties.TryGetValue("cutDepth", out depthObj))
        {
            depth = Convert.ToDouble(depthObj);
        }
        sb.AppendLine($"{indent}depth = {depth}");
        
        // Get end condition
        var endCondition = 0; // Blind
        // endCondition defaults to 0 and is otherwise passed through exactly as stored.
        if (node.Properties.TryGetValue("endCondition", out var endConditionObj))
        {
            endCondition = Convert.ToInt32(endConditionObj);
        }
        if (node.Properties.TryGetValue("endConditionName", out var endConditionNameObj))
        {
            var endConditionName = endConditionNameObj.ToString() ?? "";
        }
        
        // Get direction
        if (node.Properties.TryGetValue("extrusionDirection", out var directionObj))
        {
            var direction = Convert.ToInt32(directionObj);
        }
        
        // Get draft angle
        var draftAngle = 0.0;
        // hasDraft records whether the key exists, so SetDraftAngle is written even for a stored
        // draft of 0, but not when the key is missing.
        var hasDraft = node.Properties.TryGetValue("draftAngle", out var draftObj);
        if (hasDraft)
        {
            draftAngle = Convert.ToDouble(draftObj);
        }
        
        // Check if merge is enabled
        var merge = true;
        // merge is read for both kinds, but only the boss branch writes SetMergeResult.
        if (node.Properties.TryGetValue("mergeResult", out var mergeObj))
        {
            merge = Convert.ToBoolean(mergeObj);
        }
        
        // Select the sketch
        sb.AppendLine($"{indent}' Select sketch: {SingleLine(sketchRef)}");
        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(sketchRef)}\", \"SKETCH\", 0, 0, 0, False, 0, Nothing, 0)");
        
        if (isCut)
        {
            // For CUT EXTRUSION, use Cut method with directional parameters
            sb.AppendLine($"{indent}' Insert cut extrude");
            sb.AppendLine($"{indent}Set featureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmCutExtrude)");
            sb.AppendLine($"{indent}featureData.AccessSelections swModel, Nothing");
            sb.AppendLine($"{indent}featureData.SetEndCondition({endCondition})");
            sb.AppendLine($"{indent}featureData.SetDepth {depth}, False, False, False, False, False, False, False, False, False");
            
            if (hasDraft)
            {
                sb.AppendLine($"{indent}featureData.SetDraftAngle {draftAngle}, False");
            }
            
            // Try to flip side to cut if specified
            if (node.Properties.TryGetValue("flipSideToCut", out var flipObj) && 
                Convert.ToBoolean(flipObj))
            {
                // The flip is written only for cuts, and only when the stored value converts to
                // true.
                sb.AppendLine($"{indent}featureData.SetFlipSideToCut(True)");
            }
            
            // Insert the cut extrude
            sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(featureData)");
        }
        else
        {
            // For BOSS EXTRUSION, use Boss method
            sb.AppendLine($"{indent}' Insert boss extrude");
            // The boss branch follows the cut branch step for step, adds SetMergeResult and leaves
            // out the flip option.
            sb.AppendLine($"{indent}Set featureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmBossExtrude)");
            sb.AppendLine($"{indent}featureData.AccessSelections swModel, Nothing");
            sb.AppendLine($"{indent}featureData.SetEndCondition({endCondition})");
            sb.AppendLine($"{indent}featureData.SetDepth {depth}, False, False, False, False, False, False, False, False, False");
            
            if (hasDraft)
            {
                sb.AppendLine($"{indent}featureData.SetDraftAngle {draftAngle}, False");
            }
            
            // Set merge result
            sb.AppendLine($"{indent}featureData.SetMergeResult({(merge ? "True" : "False")})");
            
            // Insert the boss extrude
            sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(featureData)");
        }
        
        // Clearing the selection keeps the sketch selection from carrying into the next feature.
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateFilletCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Writes a constant-radius fillet: edges are selected first, then a fillet definition is
        // created, given its radius, type and tangent propagation, and inserted.
        sb.AppendLine($"{indent}' Create fillet: {SingleLine(node.Name)}");
        
        // The radius stays 1.0 unless filletRadius is stored.
        var radius = 1.0; // Default radius
        if (node.Properties.TryGetValue("filletRadius", out var radiusObj))
        {
            radius = Convert.ToDouble(radiusObj);
        }
        sb.AppendLine($"{indent}radius = {radius}");
        
        // Try to select edges if available
        if (node.Properties.TryGetValue("selections", out var selectionsObj) && 
            selectionsObj is List<Dictionary<string, object>> selections)
        {
            // Each entry's select list is searched for a Named entry and a ByPRID entry, and the
            // named one is used when it carries a name. An empty selections list writes the count
            // comment with zero and no warning. Entries that have neither usable method write
            // nothing.
            sb.AppendLine($"{indent}' Select {selections.Count} edge(s) for fillet");
            foreach (var sel in selections)
            {
                if (sel.TryGetValue("select", out var selectObj))
                {
                    var selectList = selectObj as List<Dictionary<string, object>>;
                    if (selectList is not null)
                    {
                        // Find selection with method "Named" to get the name
                        var namedSel = selectList.FirstOrDefault(s => 
                            s.TryGetValue("method", out var m) && m?.ToString() == "Named");
                        // FirstOrDefault returns null when no entry has the method, which the null
                        // checks below rely on.
                        var prIdSel = selectList.FirstOrDefault(s => 
                            s.TryGetValue("method", out var m) && m?.ToString() == "ByPRID");
                        
                        // Prefer named selection first (simplest and most reliable)
                        if (namedSel is not null && namedSel.TryGetValue("name", out var nameObj))
                        {
                            var nameValue = nameObj.ToString() ?? "";
                            sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(nameValue)}\", \"EDGE\", 0, 0, 0, False, 0, Nothing, 0)");
                        }
                        else if (prIdSel is not null && prIdSel.TryGetValue("persistentReferenceId", out var prIdObj))
                        {
                            var prIdValue = prIdObj.ToString() ?? "";
                            sb.AppendLine($"{indent}' Select by PRID: {SingleLine(prIdValue)}");
                            sb.AppendLine($"{indent}' Note: PRID selection requires additional API calls");
                            sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(prIdValue)}\", \"EDGE\", 0, 0, 0, False, 0, Nothing, 0)");
                        }
                    }
                }
            }
        }
        else
        {
            sb.AppendLine($"{indent}' Warning: No edge selections found - fillet may fail");
        }

        // Create fillet
        sb.AppendLine($"{indent}Set featureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmFillet)");
        sb.AppendLine($"{indent}featureData.AccessSelections swModel, Nothing");
        sb.AppendLine($"{indent}featureData.SetRadius({radius})");
        sb.AppendLine($"{indent}featureData.SetType(0)"); // 0 = Constant radius
        
        var tangentPropagation = true; // Default
        if (node.Properties.TryGetValue("tangentPropagation", out var tangentObj))
        {
            // Tangent propagation stays on unless the node stores a value that converts to false.
            tangentPropagation = Convert.ToBoolean(tangentObj);
        }
        sb.AppendLine($"{indent}featureData.SetTangentPropagation({(tangentPropagation ? "True" : "False")})");

        // Insert the fillet
        sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(featureData)");
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateChamferCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Follows the same shape as the fillet writer: edges are selected from Named or ByPRID
        // entries, then a chamfer definition gets a type and a distance.
        sb.AppendLine($"{indent}' Create chamfer: {SingleLine(node.Name)}");
        
        // Distance 1.0 and angle 45 are the defaults. The angle variable is set in the macro only
        // when the part stored an angle.
        var distance = 1.0; // Default distance
        if (node.Properties.TryGetValue("chamferDistance", out var distanceObj))
        {
            distance = Convert.ToDouble(distanceObj);
        }
        sb.AppendLine($"{indent}distance = {distance}");
        
        // Get chamfer type
        var chamferType = 0; // Default
        // chamferType defaults to 0 and decides below whether an angle is written.
        if (node.Properties.TryGetValue("chamferType", out var typeObj))
        {
            chamferType = Convert.ToInt32(typeObj);
        }
        
        // Get chamfer angle
        var angle = 45.0; // Default
        if (node.Properties.TryGetValue("chamferAngle", out var angleObj))
        {
            angle = Convert.ToDouble(angleObj);
            sb.AppendLine($"{indent}angle = {angle}");
        }
        
        // Try to select edges if available
        if (node.Properties.TryGetValue("selections", out var selectionsObj) && 
            selectionsObj is List<Dictionary<string, object>> selections)
        {
            sb.AppendLine($"{indent}' Select {selections.Count} edge(s) for chamfer");
            foreach (var sel in selections)
            {
                if (sel.TryGetValue("select", out var selectObj))
                {
                    var selectList = selectObj as List<Dictionary<string, object>>;
                    if (selectList is not null)
                    {
                        // Find selection with method "Named" to get the name
                        var namedSel = selectList.FirstOrDefault(s => 
                            s.TryGetValue("method", out var m) && m?.ToString() == "Named");
                        var prIdSel = selectList.FirstOrDefault(s => 
                            s.TryGetValue("method", out var m) && m?.ToString() == "ByPRID");
                        
                        // Prefer named selection first (simplest and most reliable)
                        if (namedSel is not null && namedSel.TryGetValue("name", out var nameObj))
                        {
                            var nameValue = nameObj.ToString() ?? "";
                            sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(nameValue)}\", \"EDGE\", 0, 0, 0, False, 0, Nothing, 0)");
                        }
                        else if (prIdSel is not null && prIdSel.TryGetValue("persistentReferenceId", out var prIdObj))
                        {
                            var prIdValue = prIdObj.ToString() ?? "";
                            sb.AppendLine($"{indent}' Select by PRID: {SingleLine(prIdValue)}");
                            sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(prIdValue)}\", \"EDGE\", 0, 0, 0, False, 0, Nothing, 0)");
                        }
                    }
                }
            }
        }
        else
        {
            sb.AppendLine($"{indent}' Warning: No edge selections found - chamfer may fail");
        }

        // Create chamfer
        sb.AppendLine($"{indent}Set featureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmChamfer)");
        sb.AppendLine($"{indent}featureData.AccessSelections swModel, Nothing");
        sb.AppendLine($"{indent}featureData.SetType({chamferType})");
        
        // Only type 1 writes SetAngle, followed by SetDistance; every other type writes
        // SetDistance alone. SetAngle takes the angle literal, so an unstored angle is written as
        // 45 even though the macro's angle variable was never set.
        if (chamferType == 1)
        {
            sb.AppendLine($"{indent}featureData.SetAngle({angle})");
            sb.AppendLine($"{indent}featureData.SetDistance({distance})");
        }
        else
        {
            sb.AppendLine($"{indent}featureData.SetDistance({distance})");
        }

        // Insert the chamfer
        sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(featureData)");
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateHoleCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Writes a hole as one Hole Wizard definition. Depth and diameter go into VBA variables
        // and also appear as literals; a placement face is selected; then hole type, diameter,
        // depth and end condition are set before insertion.
        sb.AppendLine($"{indent}' Create hole: {SingleLine(node.Name)}");
        
        var depth = 10.0; // Default depth
        if (node.Properties.TryGetValue("holeDepth", out var depthObj))
        {
            depth = Convert.ToDouble(depthObj);
        }
        sb.AppendLine($"{indent}depth = {depth}");
        
        // The defaults of 10 for depth and 5 for diameter apply only when the corresponding keys
        // are missing.
        var diameter = 5.0; // Default diameter
        if (node.Properties.TryGetValue("holeDiameter", out var diameterObj))
        {
            diameter = Convert.ToDouble(diameterObj);
        }
        sb.AppendLine($"{indent}diameter = {diameter}");

        // Get end condition
        var endCondition = 0; // Blind
        if (node.Properties.TryGetValue("endCondition", out var endConditionObj))
        {
            endCondition = Convert.ToInt32(endConditionObj);
        }

        // Try to select a face for hole placement
        if (node.Properties.TryGetValue("selections", out var selectionsObj) && 
            selectionsObj is List<Dictionary<string, object>> selections)
        {
            sb.AppendLine($"{indent}' Select face for hole placement");
            
            // Use the first selection
            var faceSel = selections.FirstOrDefault();
            
            // Only the first selection entry is used, and later entries are ignored. With an empty
            // selections list, faceSel is null and only the placement comment is written, without
            // the warning.
            if (faceSel is not null && faceSel.TryGetValue("select", out var faceSelectObj))
            {
                var faceSelList = faceSelectObj as List<Dictionary<string, object>>;
                if (faceSelList is not null)
                {
                    // Find named selection first
                    var namedSel = faceSelList.FirstOrDefault(s => 
                        s.TryGetValue("method", out var m) && m?.ToString() == "Named");
                    var prIdSel = faceSelList.FirstOrDefault(s => 
                        s.TryGetValue("method", out var m) && m?.ToString() == "ByPRID");
                    
                    // A Named entry is preferred over ByPRID, as in the fillet and chamfer
                    // writers, but here a warning is written when neither is usable.
                    if (namedSel is not null && namedSel.TryGetValue("name", out var nameObj))
                    {
                        var nameValue = nameObj.ToString() ?? "";
                        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(nameValue)}\", \"FACE\", 0, 0, 0, False, 0, Nothing, 0)");
                    }
                    else if (prIdSel is not null && prIdSel.TryGetValue("persistentReferenceId", out var prIdObj))
                    {
                        var prIdValue = prIdObj.ToString() ?? "";
                        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(prIdValue)}\", \"FACE\", 0, 0, 0, False, 0, Nothing, 0)");
                    }
                    else
                    {
                        sb.AppendLine($"{indent}' Warning: No face selection found - hole placement may fail");
                    }
                }
            }
        }
        else
        {
            sb.AppendLine($"{indent}' Warning: No face selection found - hole placement may fail");
        }

        // Try to use Hole Wizard API if available, otherwise use basic feature creation
        sb.AppendLine($"{indent}Set holeFeatureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmHoleWizard)");
        sb.AppendLine($"{indent}holeFeatureData.AccessSelections swModel, Nothing");
        
        var holeType = 0; // Default to simple hole
        if (node.Properties.TryGetValue("holeType", out var holeTypeObj))
        {
            // holeType defaults to 0 and is otherwise passed through unchanged.
            holeType = Convert.ToInt32(holeTypeObj);
        }
        
        sb.AppendLine($"{indent}holeFeatureData.SetHoleType({holeType})");
        sb.AppendLine($"{indent}holeFeatureData.SetDiameter({diameter})");
        sb.AppendLine($"{indent}holeFeatureData.SetDepth({depth})");
        sb.AppendLine($"{indent}holeFeatureData.SetEndCondition({endCondition})");

        // Insert the hole
        sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(holeFeatureData)");
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateRevolveCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Boss and cut revolves share this writer and are told apart by a case-insensitive Cut
        // substring in TypeName.
        var isCut = node.TypeName?.Contains("Cut", StringComparison.OrdinalIgnoreCase) == true;
        var actionType = isCut ? "cut" : "boss";
        
        sb.AppendLine($"{indent}' Create revolve {actionType}: {SingleLine(node.Name)}");

        // Select the sketch
        var sketchRef = "Sketch1";
        // The sketch name follows the same precedence as in the extrude writer: sketchReference,
        // then profileSketch, then Sketch1.
        if (node.Properties.TryGetValue("sketchReference", out var sketchRefObj))
            sketchRef = sketchRefObj.ToString() ?? sketchRef;
        else if (node.Properties.TryGetValue("profileSketch", out var profObj))
            sketchRef = profObj.ToString() ?? sketchRef;

        // Get revolve angle
        var angle = Math.PI * 2.0;
        // The angle is in radians and defaults to 2 * pi, a full turn, when revolveAngleForward is
        // missing.
        if (node.Properties.TryGetValue("revolveAngleForward", out var aObj))
            angle = Convert.ToDouble(aObj);

        // Check if merge is enabled (for boss revolve)
        var merge = true;
        if (node.Properties.TryGetValue("mergeResult", out var mergeObj))
            merge = Convert.ToBoolean(mergeObj);

        // Select the sketch
        sb.AppendLine($"{indent}' Select sketch: {SingleLine(sketchRef)}");
        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(sketchRef)}\", \"SKETCH\", 0, 0, 0, False, 0, Nothing, 0)");
        sb.AppendLine();

        // Create revolve
        // The "R" format with the invariant culture always writes a point as the decimal separator
        // and keeps enough digits to round-trip the double.
        sb.AppendLine($"{indent}revolveAngle = {angle.ToString("R", System.Globalization.CultureInfo.InvariantCulture)}");
        // Only the cut flag in the fourth argument and the merge flag in the eighteenth vary per
        // node. All other arguments are fixed literals, and the angle reaches the call through the
        // revolveAngle variable.
        sb.AppendLine($"{indent}Set revolveFeature = swPart.FeatureManager.FeatureRevolve2(True, True, False, {(isCut ? "True" : "False")}, False, False, 0, 0, revolveAngle, 0#, False, False, 0#, 0#, 0, 0#, 0#, {(merge ? "True" : "False")}, False, True)");
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateReferencePlaneCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Selects a base plane by name, then builds a plane definition whose type decides which of
        // offset and angle are written.
        sb.AppendLine($"{indent}' Create reference plane: {SingleLine(node.Name)}");
        
        // Get plane type and parameters
        var planeType = 0; // Default to offset plane
        var offset = 10.0;
        var angle = 0.0;
        string? refPlaneName = null;
        
        if (node.Properties.TryGetValue("planeType", out var pTypeObj))
        {
            // The planeType text maps by case-insensitive substring, tested in the order Offset,
            // Angle, Through. A string matching none of them, or a missing key, leaves type 0.
            // Example: "AngleOffset" contains Offset and becomes 0.
            var pType = pTypeObj.ToString() ?? "";
            if (pType.Contains("Offset", StringComparison.OrdinalIgnoreCase))
                planeType = 0;
            else if (pType.Contains("Angle", StringComparison.OrdinalIgnoreCase))
                planeType = 1;
            else if (pType.Contains("Through", StringComparison.OrdinalIgnoreCase))
                planeType = 2;
        }
        
        if (node.Properties.TryGetValue("offset", out var offsetObj))
            offset = Convert.ToDouble(offsetObj);
        
        if (node.Properties.TryGetValue("angle", out var angleObj))
            angle = Convert.ToDouble(angleObj);
        
        // The stored object's ToString gives the name passed to SelectByID2 as a PLANE; Front
        // Plane is used when referencePlane is absent.
        if (node.Properties.TryGetValue("referencePlane", out var refPlaneObj))
            refPlaneName = refPlaneObj.ToString();
        else
            refPlaneName = "Front Plane"; // Default reference plane
        
        // Select reference plane
        sb.AppendLine($"{indent}' Select reference plane: {SingleLine(refPlaneName)}");
        sb.AppendLine($"{indent}boolstatus = swModel.Extension.SelectByID2(\"{VbaLiteral(refPlaneName)}\", \"PLANE\", 0, 0, 0, False, 0, Nothing, 0)");
        
        // Create plane using FeatureManager
        sb.AppendLine($"{indent}Set planeFeatureData = swPart.FeatureManager.CreateDefinition(swFeatureNameID_e.swFmRefPlane)");
        sb.AppendLine($"{indent}planeFeatureData.AccessSelections swModel, Nothing");
        sb.AppendLine($"{indent}planeFeatureData.SetType({planeType})");
        
        // Type 0 writes the offset, type 1 writes the angle and then the offset, and type 2 writes
        // neither, leaving only the selected plane and the type.
        if (planeType == 0) // Offset
        {
            sb.AppendLine($"{indent}planeFeatureData.SetOffset({offset})");
        }
        else if (planeType == 1) // Angle
        {
            sb.AppendLine($"{indent}planeFeatureData.SetAngle({angle})");
            sb.AppendLine($"{indent}planeFeatureData.SetOffset({offset})");
        }
        
        // Insert the plane
        sb.AppendLine($"{indent}Set feature = swPart.FeatureManager.InsertFeature(planeFeatureData)");
        sb.AppendLine($"{indent}swModel.ClearSelection2 True");
        sb.AppendLine();
    }

    private void GenerateCSharpFeatures(StringBuilder sb, List<FeatureTreeNode> nodes, int indentLevel)
    {
        // Works like GenerateFeatures but has no Component case, so the children of every node,
        // Component nodes included, are walked and their Feature nodes are written.
        var indent = new string(' ', indentLevel * 4);

        foreach (var node in nodes)
        {
            if (node.NodeType == "Feature")
            {
                GenerateCSharpFeatureCode(sb, node, indent);
            }

            if (node.Children != null && node.Children.Count > 0)
            {
                GenerateCSharpFeatures(sb, node.Children, indentLevel);
            }
        }
    }

    private void GenerateCSharpFeatureCode(StringBuilder sb, FeatureTreeNode node, string indent)
    {
        // Only type names containing Extrude produce output: a comment and, when extrusionDepth
        // exists, an assignment to the depth local declared in ReconstructPart. Other feature
        // kinds write nothing, and cutDepth is not read here.
        var typeName = node.TypeName ?? "";

        if (typeName.Contains("Extrude", StringComparison.OrdinalIgnoreCase))
        {
            sb.AppendLine($"{indent}// Create extrusion: {SingleLine(node.Name)}");
            if (node.Properties.TryGetValue("extrusionDepth", out var depthObj))
            {
                var depth = Convert.ToDouble(depthObj);
                // The invariant culture is passed because GenerateCSharpCode does not switch the
                // thread culture. A culture with a comma decimal would otherwise write something
                // like 0,025, which is not a valid C# literal.
                sb.AppendLine($"{indent}depth = {depth.ToString(CultureInfo.InvariantCulture)};");
            }
            sb.AppendLine();
        }
    }

    private void GenerateHelperFunctions(StringBuilder sb)
    {
        // Writes a standalone VBA function that looks a plane up by name and returns Nothing when
        // the plane is absent. Otherwise it clears the selection, opens a sketch with
        // InsertSketch2 and returns the active sketch.
        sb.AppendLine("' Helper function to create a sketch on a plane");
        sb.AppendLine("Function CreateSketchOnPlane(swModel As ModelDoc2, planeName As String) As Sketch");
        sb.AppendLine("    Dim swPlane As Object");
        sb.AppendLine("    Set swPlane = swModel.GetRefPlaneByName(planeName)");
        sb.AppendLine("    If swPlane Is Nothing Then");
        sb.AppendLine("        Set CreateSketchOnPlane = Nothing");
        sb.AppendLine("        Exit Function");
        sb.AppendLine("    End If");
        sb.AppendLine("    swModel.ClearSelection2 True");
        sb.AppendLine("    swModel.InsertSketch2 True");
        sb.AppendLine("    Set CreateSketchOnPlane = swModel.SketchManager.ActiveSketch");
        sb.AppendLine("End Function");
        sb.AppendLine();
    }

    /// <summary>
    /// Generate a comprehensive report of reconstruction
    /// </summary>
    public string GenerateReconstructionReport(FeatureTreeDocument document)
    {
        // Writes a plain-text summary rather than code. document must be non-null, since Metadata
        // is read at once. No culture switch is made, so numbers follow the current culture, and
        // the document name is written without SingleLine.
        var sb = new StringBuilder();
        sb.AppendLine("Part Reconstruction Report");
        sb.AppendLine("==========================");
        sb.AppendLine();
        sb.AppendLine($"Document: {document.Metadata.DocumentName}");
        sb.AppendLine($"Type: {document.Metadata.DocumentType}");
        sb.AppendLine();

        // Count features by type
        var featureCounts = new Dictionary<string, int>();
        var hasParameters = 0;
        // hasParameters is passed by ref so that every recursion level adds to one shared counter.
        CountFeatures(document.FeatureTree, featureCounts, ref hasParameters);

        sb.AppendLine("Feature Summary:");
        // Types are listed from most to fewest features.
        foreach (var (type, count) in featureCounts.OrderByDescending(x => x.Value))
        {
            sb.AppendLine($"  - {type}: {count}");
        }
        sb.AppendLine();

        sb.AppendLine($"Features with parameters: {hasParameters}");
        sb.AppendLine();

        // When Dimensions is non-null it must hold at least three elements, because indexes 0 to 2
        // are read.
        if (document.Metadata.Dimensions is not null)
        {
            sb.AppendLine($"Dimensions: {document.Metadata.Dimensions[0]} x {document.Metadata.Dimensions[1]} x {document.Metadata.Dimensions[2]}");
        }

        return sb.ToString();
    }

    private void CountFeatures(List<FeatureTreeNode> nodes, Dictionary<string, int> counts, ref int hasParameters)
    {
        // Unlike GenerateFeatures, this walk descends into every child list, Component nodes
        // included. Example: two Feature nodes typed Extrude, only one of them with properties,
        // plus one Feature with a null type, give counts Extrude 2 and Unknown 1, and
        // hasParameters 1.
        foreach (var node in nodes)
        {
            if (node.NodeType == "Feature")
            {
                var type = node.TypeName ?? "Unknown";
                // GetValueOrDefault makes the first occurrence of a type start from 0, so no
                // separate key check is needed.
                counts[type] = counts.GetValueOrDefault(type, 0) + 1;
                
                if (node.Properties.Count > 0)
                    hasParameters++;
            }

            if (node.Children is not null)
            {
                CountFeatures(node.Children, counts, ref hasParameters);
            }
        }
    }
    
    private string GetConstraintTypeCode(string typeName, int typeValue)
    {
        // Map constraint type name to SolidWorks API constraint type enum
        var normalizedName = typeName.ToLower();
        
        // Names are lowercased and matched by substring in the order below, and the first match
        // wins. The result is an enum reference written verbatim into the macro's AddConstraint
        // call. Example: "HorizontalDistance" matches horizontal.
        if (normalizedName.Contains("coincident"))
            return "swConstraintType_e.swConstraintType_COINCIDENT";
        if (normalizedName.Contains("horizontal"))
            return "swConstraintType_e.swConstraintType_HORIZONTAL";
        if (normalizedName.Contains("vertical"))
            return "swConstraintType_e.swConstraintType_VERTICAL";
        if (normalizedName.Contains("parallel"))
            return "swConstraintType_e.swConstraintType_PARALLEL";
        if (normalizedName.Contains("perpendicular"))
            return "swConstraintType_e.swConstraintType_PERPENDICULAR";
        if (normalizedName.Contains("tangent"))
            return "swConstraintType_e.swConstraintType_TANGENT";
        if (normalizedName.Contains("symmetric"))
            return "swConstraintType_e.swConstraintType_SYMMETRIC";
        if (normalizedName.Contains("equal"))
            return "swConstraintType_e.swConstraintType_EQUAL";
        if (normalizedName.Contains("midpoint"))
            return "swConstraintType_e.swConstraintType_MIDPOINT";
        if (normalizedName.Contains("fixed"))
            return "swConstraintType_e.swConstraintType_FIXED";
        
        // Fall back to the numeric constraint code when the name is not recognized
        if (typeValue >= 0)
        {
            // Example: an unrecognized name with type 7 returns "7", written as a bare number into
            // AddConstraint. A type of -1, meaning absent, returns empty, and the caller writes a
            // warning comment instead.
            return typeValue.ToString();
        }
        
        return "";
    }
    
    /// <summary>
    /// Values 1 to 5 map to sketch segments and 6 to sketch points; any other value returns empty,
    /// and the caller then writes no note. The result appears only in a comment line of the macro.
    /// </summary>
    private string GetSelectTypeFromEntityType(int entityType)
    {
        // Map SolidWorks entity types to selection type strings
        return entityType switch
        {
            1 => "swSelSKETCHSEGS", // Line
            2 => "swSelSKETCHSEGS", // Arc  
            3 => "swSelSKETCHSEGS", // Circle
            4 => "swSelSKETCHSEGS", // Spline
            5 => "swSelSKETCHSEGS", // Ellipse
            6 => "swSelSKETCHPOINTS", // Point
            _ => ""
        };
    }

    /// <summary>
    /// Escape a value for placement between the quotes of a VBA string literal
    /// </summary>
    private static string VbaLiteral(string? value) =>
        (value ?? "").Replace("\"", "\"\"")
            .Replace("\r", "\" & vbCr & \"")
            .Replace("\n", "\" & vbLf & \"");

    /// <summary>
    /// Keep a value on one line so it stays inside a single-line comment
    /// </summary>
    private static string SingleLine(string? value) =>
        (value ?? "").Replace('\r', ' ').Replace('\n', ' ')
            .Replace('\u0085', ' ').Replace('\u2028', ' ').Replace('\u2029', ' ');
}
