/*
 * Holds the wire names of the feature tools as string constants, so code can refer to a tool by
 * symbol instead of repeating the literal. The names cover sketch creation and sketch editing,
 * part features, patterns, reference geometry, assembly components and mates, and document-level
 * actions such as saving, custom properties, equations and configurations. IsUndoTool is the only
 * logic here: it sorts a tool name into the undo-style group of delete_feature, revert_last_step
 * and revert_build, comparing without regard to case.
 */
namespace Vellafen.FeatureEngine.Dispatch;

/// <summary>
/// Each member is a const, so its value is copied into every assembly that compiles against it, and
/// a changed value reaches other assemblies only once they are rebuilt. Renaming a value also
/// changes the string a caller must send for that tool.
/// </summary>
public static class FeatureToolNames
{
    public const string CreateSketch = "create_sketch";
    public const string Create3DSketch = "create_3d_sketch";
    public const string CreateHoleWizard = "create_hole_wizard";
    public const string EditFillet = "edit_fillet";
    public const string EditFilletBatch = "edit_fillet_batch";
    public const string CreateCircularPattern = "create_circular_pattern";
    public const string SetDimension = "set_dimension";
    public const string EditExtrude = "edit_extrude";
    public const string SketchSetDimension = "sketch_set_dimension";
    public const string SketchAddDimension = "sketch_add_dimension";
    public const string SketchFillet = "sketch_fillet";
    public const string SketchChamfer = "sketch_chamfer";
    public const string SketchOffsetEntities = "sketch_offset_entities";
    public const string SketchConvertEntities = "sketch_convert_entities";
    public const string SketchMirrorEntities = "sketch_mirror_entities";
    public const string SketchTrimPower = "sketch_trim_power";
    public const string SketchTrimCorner = "sketch_trim_corner";
    public const string SketchExtend = "sketch_extend";
    public const string SketchSplitEntities = "sketch_split_entities";
    public const string SketchMoveEntities = "sketch_move_entities";
    public const string SketchCopyEntities = "sketch_copy_entities";
    public const string SketchRotateEntities = "sketch_rotate_entities";
    public const string SketchScaleEntities = "sketch_scale_entities";
    public const string SketchStretchEntities = "sketch_stretch_entities";
    public const string AddSketchRelation = "add_sketch_relation";
    public const string DeleteSketchRelation = "delete_sketch_relation";
    public const string FullyDefineSketch = "fully_define_sketch";
    public const string SetHoleDiameter = "set_hole_diameter";
    public const string EditHoleWizard = "edit_hole_wizard";
    public const string EditHoleBatch = "edit_hole_batch";
    public const string ScalePart = "scale_part";
    public const string CreateBossExtrude = "create_boss_extrude";
    public const string CreateCutExtrude = "create_cut_extrude";
    public const string CreateRevolveBoss = "create_revolve_boss";
    public const string CreateFillet = "create_fillet";
    public const string CreateChamfer = "create_chamfer";
    public const string EditChamfer = "edit_chamfer";
    public const string CreateShell = "create_shell";
    public const string CombineBodies = "combine_bodies";
    public const string CreateDraft = "create_draft";
    public const string EditSheetMetalBends = "edit_sheet_metal_bends";
    public const string CreateSheetMetalBaseFlange = "create_sheet_metal_base_flange";
    public const string Rename = "rename";
    public const string RenameBatch = "rename_batch";
    /// <summary>
    /// SuppressFeature and UnsuppressFeature are not among the names IsUndoTool checks, so
    /// suppressing a feature is not classed as an undo.
    /// </summary>
    public const string SuppressFeature = "suppress_feature";
    public const string UnsuppressFeature = "unsuppress_feature";
    /// <summary>
    /// DeleteFeature, RevertLastStep and RevertBuild are the three values IsUndoTool recognises. A
    /// new undo-style tool must be added to that method as well, or it is classed as an ordinary
    /// tool.
    /// </summary>
    public const string DeleteFeature = "delete_feature";
    public const string RevertLastStep = "revert_last_step";
    public const string RevertBuild = "revert_build";
    public const string SetMaterial = "set_material";
    public const string CreateRib = "create_rib";
    public const string ReorderFeature = "reorder_feature";
    public const string ReplaceFeatureReference = "replace_feature_reference";
    public const string SetAppearance = "set_appearance";
    public const string CreateLinearPattern = "create_linear_pattern";
    public const string SuppressPatternInstance = "suppress_pattern_instance";
    public const string EditPattern = "edit_pattern";
    public const string CreateMirrorFeature = "create_mirror_feature";
    public const string CreateBoltCircle = "create_bolt_circle";
    public const string CreateReferencePlane = "create_reference_plane";
    public const string CreateReferenceAxis = "create_reference_axis";
    public const string CreateHelix = "create_helix";
    public const string CreateSweep = "create_sweep";
    public const string CreateLoft = "create_loft";
    public const string CreateSweptCut = "create_swept_cut";
    public const string CreateLoftedCut = "create_lofted_cut";
    public const string CreateRevolveCut = "create_revolve_cut";
    public const string InsertComponent = "insert_component";
    public const string ReplaceComponent = "replace_component";
    public const string AddMate = "add_mate";
    public const string EditMate = "edit_mate";
    /// <summary>
    /// DeleteMate, like DeleteComponent and DeleteSketchRelation, contains "delete". IsUndoTool
    /// compares whole names, though, so none of these is treated as an undo tool.
    /// </summary>
    public const string DeleteMate = "delete_mate";
    public const string InsertFastener = "insert_fastener";
    public const string SuppressComponent = "suppress_component";
    public const string UnsuppressComponent = "unsuppress_component";
    public const string FixComponent = "fix_component";
    public const string FloatComponent = "float_component";
    public const string MoveComponent = "move_component";
    public const string DeleteComponent = "delete_component";
    public const string MirrorComponent = "mirror_component";
    public const string CreateComponentPattern = "create_component_pattern";
    public const string CreateExplodedView = "create_exploded_view";
    public const string SaveOrExport = "save_or_export";
    public const string SaveBodiesToParts = "save_bodies_to_parts";
    public const string SetCustomProperty = "set_custom_property";
    public const string SetEquation = "set_equation";
    public const string ManageConfiguration = "manage_configuration";
    public const string ConfigureVariants = "configure_variants";
    /// <summary>
    /// Compares the whole name with OrdinalIgnoreCase, so "Revert_Build" and "REVERT_LAST_STEP"
    /// return true. "delete_feature_x" and a name with surrounding spaces return false, because
    /// there is no trimming or prefix matching. A null name returns false, because the static
    /// string.Equals treats null as unequal to each non-null constant.
    /// </summary>
    public static bool IsUndoTool(string toolName) =>
        string.Equals(toolName, DeleteFeature, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(toolName, RevertLastStep, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(toolName, RevertBuild, StringComparison.OrdinalIgnoreCase);
}
