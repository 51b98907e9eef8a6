/*
 * Builds a fixed list of capability boundaries. Each boundary holds a domain name, guidance text,
 * an optional API route and an optional unbuildable form. Two entries have text that depends on
 * tool switches read at call time. Current reads those switches and calls Build, and
 * UnbuildableForms, FormNamed and FormInTheWords all go through Current, so every lookup rebuilds
 * the list. FormInTheWords matches the start of a request against each form's regex, and
 * UnbuildableForm.IsAuthoredBy decides from a tool's name or plan-capability flags whether it can
 * produce that form. ScopeOf maps a domain string to a document scope through two ordinal sets,
 * and Boundary.Serves relies on that mapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Vellafen.AddIn.Core.DynamicContext;

// The host's known limits — always injected so the model never improvises a
// destructive or unsupported workaround.
//
// `VbaRoute` is the *official* SolidWorks API call that realizes the
// capability.
//
// `Form` marks the one logical character the host cannot represent at all.
public static class CapabilityBoundaries
{
    /// <summary>
    /// The cap counts characters: a 1,000-character request is cut to its first 600 (indexes 0–599)
    /// before matching, so a form named only later in a replayed conversation is not found.
    /// </summary>
    private const int RequestScanChars = 600;

    /// <summary>
    /// This is always the leading part of the sheet-metal detail. SheetMetalDetail appends one of
    /// two edit paragraphs to it, and the trailing space keeps the two sentences apart once they
    /// are concatenated.
    /// </summary>
    private const string SheetMetalCreationGap =
        "CREATING the sheet-metal base IS supported: create_sheet_metal_base_flange turns ONE closed outline sketch into a real sheet-metal part carrying thickness, bend radius and a flat pattern, so a FLAT part — a plate, a blank, a gasket, a laser-cut panel — can be built here end to end and exported as a .dxf. " +
        "What is NOT supported is adding walls to it: no edge flange, miter flange, hem, jog, tab or sketched bend, so a FOLDED part cannot get its up-stands here. Build the base, say plainly that the bends cannot be added here, and let the user add them in SolidWorks (Insert > Sheet Metal > Edge Flange). NEVER substitute a plain solid at material thickness: it has no bend radius, no K-factor, no bend relief and no flat pattern — save_or_export refuses a .dxf from it, and a lookalike is quotable, orderable and the wrong part. ";

    /// <summary>
    /// The switches are read on each call, not cached, so a change in either one shows up the next
    /// time the list is built; every other public lookup here goes through this method.
    /// </summary>
    public static IReadOnlyList<Boundary> Current()
    {
        // Both flags only swap text: edit_sheet_metal_bends picks the sheet-metal edit paragraph
        // and mirror_component the component-pattern closing sentence. The set of domains, routes
        // and forms stays the same either way.
        return Build(
            sheetMetalBendEditEnabled: NativeToolSwitches.IsEnabled("edit_sheet_metal_bends"),
            mirrorComponentEnabled: NativeToolSwitches.IsEnabled("mirror_component"));
    }

    // The unbuildable forms carried by the current boundaries.
    public static IReadOnlyList<UnbuildableForm> UnbuildableForms()
    {
        // Boundaries without a Form yield null and OfType drops them. In the list Build returns,
        // only the gears entry carries a form, so the result holds a single entry. The collection
        // expression copies into a new list on each call.
        return [.. Current().Select(boundary => boundary.Form).OfType<UnbuildableForm>()];
    }

    // By the token carried in a plan and a surface, never by catalog position.
    public static UnbuildableForm? FormNamed(string token)
    {
        // The comparison is ordinal, so case must match exactly: "Involute_Tooth_Form" finds
        // nothing and returns null, as does any token no form carries.
        return UnbuildableForms().FirstOrDefault(form => string.Equals(form.Token, token, StringComparison.Ordinal));
    }

    // The form the USER asked for, read from their own words, or null when the
    // turn asks for nothing unbuildable.
    public static UnbuildableForm? FormInTheWords(string? request)
    {
        // Null, empty and whitespace-only input returns before any boundary list is built.
        if (string.IsNullOrWhiteSpace(request))
        {
            return null;
        }

        // A request can be a whole conversation replay, and the form is named
        // where the user asks for it — so the opening ask bounds the scan.
        string scanned = request.Length > RequestScanChars ? request[..RequestScanChars] : request;
        // The first form, in boundary order, whose regex hits the scanned text wins. The involute
        // pattern's word boundaries mean "pressure angle" and "pressure angles" match, but
        // "involutes" does not, since no boundary follows "involute" inside that word.
        return UnbuildableForms().FirstOrDefault(form => form.Names.IsMatch(scanned));
    }

    /// <summary>
    /// Token identifies the form in plans and is what FormNamed compares. Names is the matcher run
    /// on user text, and ShapedBy is the flag set IsAuthoredBy tests. AskedFor and Refusal are
    /// carried text that nothing in this class reads.
    /// </summary>
    public sealed record UnbuildableForm(
        string Token,
        string AskedFor,
        Regex Names,
        PlanCapability ShapedBy,
        string Refusal)
    {
        // The macro tool authors any form; any other registered tool authors it
        // when its plan capabilities overlap the ones that shape the form.
        public bool IsAuthoredBy(string toolName)
        {
            // The macro name is compared case-insensitively, so "EMIT_SolidWorks_Macro" counts.
            // Otherwise the property pattern fails when Find returns null, giving false for
            // unknown tools. Because && binds tighter than ||, the registry lookup and flag test
            // form one term. A tool whose capabilities include only CutExtrude overlaps the
            // involute ShapedBy and counts as an author; a tool with zero capabilities never does.
            return string.Equals(toolName, "emit_solidworks_macro", StringComparison.OrdinalIgnoreCase)
                || AgentToolRegistry.Find(toolName) is { } descriptor
                    && (descriptor.PlanCapabilities & ShapedBy) != 0;
        }
    }

    /// <summary>
    /// Built once at type initialization with a compiled, case-insensitive regex and reused by
    /// every Build call. Static initializers finish before any static method here runs, so the
    /// gears boundary never receives null. Its ShapedBy spans sketching, adding, cutting,
    /// patterning, loft, sweep and rib, so nearly every geometry tool overlaps it.
    /// </summary>
    private static readonly UnbuildableForm InvoluteToothForm = new(
        Token: "involute_tooth_form",
        AskedFor: "asks for generated gear, sprocket or spline teeth whose flank is an involute or is set by a pressure angle — never for a question about teeth, a gear blank, a tooth space the user dimensions, or teeth made elsewhere",
        Names: new Regex(
            @"\b(involute|pressure\s+angles?)\b",
            RegexOptions.IgnoreCase | RegexOptions.Compiled),
        ShapedBy: PlanCapability.Sketch | PlanCapability.BossExtrude | PlanCapability.CutExtrude
                  | PlanCapability.Revolve | PlanCapability.Pattern | PlanCapability.Loft
                  | PlanCapability.Sweep | PlanCapability.Rib,
        Refusal: "The involute tooth form has no generator on this host: no native tool and no VBA route produces it, and a profile improvised out of extrudes and patterns is not a gear. No tool that sketches, adds, cuts or patterns geometry runs on a turn that asks for one. Say so plainly, build none of the tooth form, and offer the gear blank (cylinder / bore / hub) or an imported gear as the route the user has.");

    // Domains that only make sense inside a part.
    private static readonly HashSet<string> PartOnlyDomains = new(StringComparer.Ordinal)
    {
        "Sheet metal", "Weldments", "Surfacing", "Booleans & multi-body", "Threads",
        "Springs & helical curves", "Gears & splines", "Mold tools",
        "Direct edit on imported bodies", "Freeform deform", "Variable-radius fillets",
        "Keyway / keyseat (near-miss — COMPOSE it)", "Non-uniform scale (near-miss)",
        "Curve features",
    };

    // Domains whose capability only exists ACROSS components.
    private static readonly HashSet<string> AssemblyOnlyDomains = new(StringComparer.Ordinal)
    {
        "Advanced & mechanical mates", "Component patterns (assembly)",
        "Exploded views", "BOM tables", "Routing",
        "Assembly features & mate references",
        "Motion simulation & powered actuation",
    };

    // Every domain in neither set serves parts and assemblies alike.
    public static ToolDocumentScope ScopeOf(string domain)
    {
        // The part-only set is checked first, so a name placed in both sets would be treated as
        // part-only. The comparison is ordinal on exact strings, so "sheet metal" in lowercase
        // falls through to the shared scope.
        if (PartOnlyDomains.Contains(domain))
        {
            return ToolDocumentScope.PartOnlyScope;
        }

        // Names must equal the Boundary domains character for character, including the dash in the
        // keyway entry. Domains in neither set, such as "Simulation / FEA" or "Design tables",
        // serve parts and assemblies alike.
        return AssemblyOnlyDomains.Contains(domain)
            ? ToolDocumentScope.AssemblyOnlyScope
            : ToolDocumentScope.PartAndAssemblyScope;
    }

    // A boundary with a `Form` is a fact about the host; a boundary without one
    // only steers the model.
    public static IReadOnlyList<Boundary> Build(bool sheetMetalBendEditEnabled, bool mirrorComponentEnabled)
    {
        // The order of entries fixes which form FormInTheWords returns first and the order callers
        // see. Most entries pass VbaRoute or Form by name, leaving the other null, while the
        // sheet-metal entry passes its route positionally as the third argument. Entries with
        // neither stay pure guidance.
        return new[]
        {
            new Boundary("Sheet metal", SheetMetalDetail(sheetMetalBendEditEnabled),
                "IFeatureManager.InsertSheetMetalEdgeFlange2, InsertSheetMetalMiterFlange, InsertSheetMetalHem2, IModelDoc2.InsertSheetMetalJog / InsertSheetMetalUnfold; the flat pattern is IFeatureManager.GetFlatPatternFolder"),
            new Boundary("Weldments",
                "No structural members, trim/extend, gussets, end caps, weld beads, or cut lists. Model members as individual extruded solids.",
                VbaRoute: "IFeatureManager.InsertStructuralWeldment(profilePath, endCond, angle), InsertGussetFeature3, InsertEndCapFeature3; the cut list is a weldment folder"),
            new Boundary("Surfacing",
                "No boundary / filled / lofted / knit / trimmed / offset surfaces or thicken, and the SOLID features of the same names are equally unavailable: Insert > Boss/Base > Boundary and Thicken. Build with solid features (extrude / revolve / loft / sweep + fillet) instead. For an imported surface-only reference part (no solid body) that the user wants as a solid: do NOT knit/thicken it (native or VBA) — measure it (get_body_topology / get_face_geometry give exact primitive params + circular-edge radii on surface bodies too) and rebuild it from scratch as native solid features in a new part.",
                VbaRoute: "IFeatureManager.InsertSweepSurface3 / InsertNetBlend / InsertRuledSurfaceFromEdge2 / InsertUntrimSurface, IModelDoc2.InsertLoftRefSurface2 / InsertRadiateSurface, IFeatureManager.FeatureBossThicken to solidify"),
            new Boundary("Booleans & multi-body",
                "combine_bodies does add / subtract / common between solid bodies in one part; the bodies must overlap in volume, not just touch at a face. The result is a non-parametric body feature — editing the source features afterwards does not update it, so combine last. No intersect feature and no split-body.",
                VbaRoute: "IFeatureManager.PreSplitBody2 then PostSplitBody2 to split, InsertMoveCopyBody2 to move/copy a body, InsertDeleteBody to delete one, IFeatureManager.InsertIndent for indent, IAssemblyDoc.InsertCavity4 for cavity"),
            new Boundary("Advanced & mechanical mates",
                "add_mate carries every type its mateType enum lists, advanced and mechanical included. The PATH mate is the only one with no native route.",
                VbaRoute: "IAssemblyDoc.CreateMateData(swMatePATH) then CreateMate"),
            new Boundary("Threads",
                "EXTERNAL threads ARE buildable as geometry: create_helix (pitchMm = thread pitch, heightMm = threaded length) then create_sweep of the thread profile along it, onto a shank already at the major diameter. There is no COSMETIC thread annotation — no callout, class or fit — so state the spec (M12x1.75) in the answer. INTERNAL tapped holes stay on create_hole_wizard.",
                VbaRoute: "IFeatureManager.InsertCosmeticThread3 for the cosmetic thread and its callout"),
            new Boundary("Springs & helical curves",
                "create_helix + create_sweep covers compression / extension / conical springs, lead screws, augers, worms and helical ribs; definedBy='spiral' gives a flat spiral. The wire profile must be sketched on a plane through the helix START point or the sweep silently builds nothing. NOT supported: variable-PITCH helices, spring rate/force, and ground or closed end coils.",
                VbaRoute: "IFeatureManager.InsertVariablePitchHelix then AddVariablePitchHelixFirstPitchAndDiameter, AddVariablePitchHelixSegment per segment, EndVariablePitchHelix"),
            new Boundary("Gears & splines",
                "No gear / sprocket / involute-spline tooth generation: on a turn that asks for an involute tooth form the host declines every tool that sketches, adds, cuts or patterns geometry. A tooth space you dimension builds, and a helical tooth PATH (create_helix + create_sweep); its profile does not.",
                Form: InvoluteToothForm),
            new Boundary("Advanced patterns",
                "No curve-driven, sketch-driven, table-driven, or fill patterns. FEATURE patterns/mirrors inside a PART use create_linear_pattern / create_circular_pattern / create_mirror_feature. There is also no VARIABLE-PITCH pattern: create_linear_pattern holds ONE spacing per direction. For 'N instances at 10 mm then 20 mm', build one create_linear_pattern per uniform run, or place the instances explicitly with create_sketch + create_cut_extrude, and say in the answer that the result is not a single parametric pattern feature.",
                VbaRoute: "IFeatureManager.FeatureLocalCurveDrivenPattern, FeatureLocalSketchDrivenPattern, InsertTableDrivenPattern2, FeatureFillPattern; FeatureLinearPattern5 takes VaryInstance for a variable-pitch run"),
            new Boundary("Component patterns (assembly)", ComponentPatternDetail(mirrorComponentEnabled)),
            new Boundary("Exploded views",
                "create_exploded_view authors the explode: one step per component beyond the first, all along one assembly axis, cumulative so consecutive parts end one spacing apart, mates untouched. Never fake an explode with move_component — that permanently moves the parts and cannot be collapsed. What is NOT available: explode LINES (the dashed trails between parts), RADIAL steps for parts arranged around an axis, and editing one step of an existing view — a second call rebuilds the whole view. SolidWorks also exposes no API that REMOVES an exploded view, so one VELLAFEN creates can only be deleted by the user in the ConfigurationManager; say that rather than promising a clean undo.",
                VbaRoute: "ISketchManager.InsertExplodeLineSketch for the explode lines; IConfiguration.AddRadialExplodeStep for a radial step"),
            new Boundary("BOM tables",
                "No BOM table is inserted here — a BOM table is a drawing annotation, so ask for the drawing. list_components.bom answers BOM questions against the open assembly."),
            new Boundary("Variable-radius fillets",
                "Unbuildable on this host (every API route live-probed). Offer a constant radius; a smaller radius does not help."),
            new Boundary("Mold tools",
                "No parting SURFACES, shut-off surfaces, core/cavity, tooling split, or Parting Line mold FEATURE. A parting-line DRAFT is a different thing and IS supported: create_draft with draftType='partingLine' plus partingLineEdgeSelector (or partingLineEdgePids) and a neutral face for the direction of pull — it needs no mold feature first.",
                VbaRoute: "IFeatureManager.InsertMoldCoreCavitySolids, and the tooling-split/parting-surface features through CreateDefinition"),
            new Boundary("Simulation / FEA",
                "No studies, loads, restraints, meshing, or results. VELLAFEN models geometry only."),
            new Boundary("Motion simulation & powered actuation",
                // Deliberately NOT a ban on mechanisms in general: the GEOMETRY of
                // an assembled movable mechanism — a toy, a linkage, a hinge,
                // clevis lugs and a pin through them — is fully buildable, and the
                // prompt is told to assemble one instead of substituting a block.
                "What is NOT supported is MOTION and POWER, not geometry: no motion study / kinematic simulation / DOF or mobility analysis, no FUNCTIONING motor, gearbox, encoder, brake or powered gripper, and no sizing or verification of a load path to a rated payload (that is Simulation, above). Everything GEOMETRIC about those parts is buildable and is NOT a boundary — model it: a motor is a cylinder plus a face-mount bolt pattern and an output shaft boss; a gearbox is a housing with a bolt pattern; a bearing is a bore with a shoulder and a retaining lip; a battery is a rectangular envelope with a strap slot and a removal path. Reserving and mounting those envelopes IS the mechanical packaging work, and a brief that says 'space inside for batteries, electronics and motors' is asking for exactly that. The STATIC ASSEMBLED GEOMETRY of a passive mechanism is likewise fully buildable: an articulated toy, a linkage, a hinge, a pin-jointed mechanism — build every part as its own component, add the pin/hinge holes and clevis lugs, and mate them with the basic mates. Do NOT collapse such a concept to a single static block and call the rest 'not supported' — that is a downscope, not a boundary. Only the powered/rated/simulated FUNCTION is out, and only THAT is stated in the summary as not modeled (e.g. 'the joints are modeled as pinned geometry; friction hold and motion are not simulated')."),
            new Boundary("Routing",
                "No SolidWorks Routing add-in: no electrical / piping / tubing route ASSEMBLIES, no wire harness definitions, no route sketches driven by connectors. The GEOMETRY that carries a cable is ordinary modelling and IS supported — model it when the brief asks for cable routing: pass-through holes with a radiused lip, channels and slots in a wall, clip bosses, grommet counterbores, strain-relief tabs. 'Basic cable routing' means those features, not a route assembly."),
            new Boundary("Design tables",
                "No Excel-driven design tables. Use manage_configuration + set_equation for variants.",
                VbaRoute: "IModelDoc2.InsertFamilyTableNew / InsertFamilyTableEdit / CloseFamilyTable"),
            new Boundary("DimXpert / MBD & GD&T",
                "No DimXpert, model-based GD&T, or 3-D annotations (2-D drawings are handled in Drawings mode)."),
            new Boundary("Direct edit on imported bodies",
                "No move-face / delete-face / Instant3D edits on dumb imported solids. Add new features (cut / boss / fillet) rather than editing an imported body's faces."),
            new Boundary("DXF/DWG ingestion target",
                "open_document imports a .dxf/.dwg into a NEW UNSAVED PART and activates it; there is no route into the part already open. For 'cut this DXF into my top face': say so, measure the imported sketch, then rebuild it with create_sketch + create_cut_extrude in the user's part. Never extrude into the throwaway part and report it as the user's model."),
            new Boundary("Freeform deform",
                "No wrap, dome, flex, deform, indent, or freeform/shape. Approximate with standard solid features.",
                VbaRoute: "IFeatureManager.InsertWrapFeature2(type, thickness, reverseDir, method, meshFactor), IModelDoc2.InsertDome(height, reverseDir, doEllipticSurface), IFeatureManager.InsertFlexFeature, IFeatureManager.InsertIndent"),
            new Boundary("Keyway / keyseat (near-miss — COMPOSE it)",
                "No dedicated keyway tool, but you CAN build one: create_reference_plane (tangent or offset to the shaft) → create_sketch of the key profile → create_cut_extrude."),
            new Boundary("Non-uniform scale (near-miss)",
                "scale_part is UNIFORM only. Per-axis / non-uniform scaling is not supported — edit the driving dimensions instead.",
                VbaRoute: "IFeatureManager.InsertScale(scaleType, uniform:=False, scaleX, scaleY, scaleZ)"),
            new Boundary("Curve features",
                "No split line, composite curve, projected curve or curve-through-XYZ-points. A sweep or a pattern that must follow a chain of model edges or a projected path needs one of these; create_3d_sketch can re-author the route by coordinate, but the result is not associative.",
                VbaRoute: "IModelDoc2.InsertSplitLineProject / InsertSplitLineSil, IFeatureManager.InsertSplitLineIntersect, IModelDoc2.InsertCompositeCurve, IModelDoc2.InsertCurveFileBegin then InsertCurveFilePoint per point then InsertCurveFileEnd"),
            new Boundary("Coordinate systems & reference points",
                "No coordinate system feature and no reference point feature. Reference PLANES and AXES are native (create_reference_plane / create_reference_axis).",
                VbaRoute: "IFeatureManager.InsertCoordinateSystem, IModelDoc2.InsertRefPoint"),
            new Boundary("Assembly features & mate references",
                "No assembly-level cut, hole series, or mate reference. Matched clearance holes through two flanges are a hole series; a mate reference makes insert_component snap into place and saves a mating round per instance.",
                VbaRoute: "IFeatureManager.InsertMateReference2, and the assembly cut/hole-series features through CreateDefinition on the assembly document"),
        };
    }

    /// <summary>
    /// Both texts share the component-patterning paragraph and differ only in the closing sentence
    /// on mirroring. When enabled, that sentence points to mirror_component; when off, it points to
    /// placing reflected instances with insert_component.
    /// </summary>
    private static string ComponentPatternDetail(bool mirrorComponentEnabled)
    {
        return mirrorComponentEnabled
            ? "PATTERNING whole components IS native: create_component_pattern builds one component-pattern feature — linear rows, circular stations, instances along a curve, or copies driven by a feature pattern inside another component. Do NOT use create_linear_pattern / create_circular_pattern / create_mirror_feature for whole components: in an assembly those pattern a FEATURE inside one component. MIRRORING components IS native: mirror_component mirrors them through a plane, as mirrored instances of the same parts (orientation mirrored) or, with opposite=true, as opposite-hand part files."
            : "PATTERNING whole components IS native: create_component_pattern builds one component-pattern feature — linear rows, circular stations, instances along a curve, or copies driven by a feature pattern inside another component. Do NOT use create_linear_pattern / create_circular_pattern / create_mirror_feature for whole components: in an assembly those pattern a FEATURE inside one component. Mirroring components is switched off on this host: place each reflected instance with insert_component at the reflected position.";
    }

    /// <summary>
    /// Returns the creation paragraph followed by exactly one edit paragraph. With the bend-edit
    /// switch on, the edit text sends bend-radius changes to edit_sheet_metal_bends. With it off,
    /// it says default-radius bends have no driving dimension and must be reported as unchanged.
    /// </summary>
    private static string SheetMetalDetail(bool bendEditEnabled)
    {
        string variableEdit = bendEditEnabled
            ? "EDITING an existing sheet-metal part IS supported: bend radius (whole part or a named bend, including default-radius bends) via edit_sheet_metal_bends; thickness and other driving dimensions via set_dimension (pass componentPath for an assembly component)."
            : "EDITING an existing sheet-metal part: thickness and any bend that exposes a driving dimension change via set_dimension, but a bend that inherits the part DEFAULT bend radius has NO driving dimension and set_dimension CANNOT reach it. So after a set_dimension pass over bends, report which bends you actually changed and state that default-radius bends could not be reached — never claim every bend radius changed.";
        return SheetMetalCreationGap + variableEdit;
    }

    /// <summary>
    /// A value type with value equality over all four fields. VbaRoute and Form default to null, so
    /// a boundary can carry a route, a form, both or neither.
    /// </summary>
    public readonly record struct Boundary(
        string Domain,
        string Detail,
        string? VbaRoute = null,
        UnbuildableForm? Form = null)
    {
        /// <summary>
        /// The answer comes from the scope ScopeOf picks for Domain. A domain in neither set
        /// therefore gets the shared part-and-assembly scope, and its answer is whatever that
        /// scope's Serves returns for docType.
        /// </summary>
        public bool Serves(string docType)
        {
            return ScopeOf(Domain).Serves(docType);
        }
    }
}
