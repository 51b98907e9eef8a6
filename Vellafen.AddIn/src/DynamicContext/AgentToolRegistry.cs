/*
 * Declares every tool the agent can call as one ToolDescriptor in the All array, and builds every
 * other lookup either from that array or from small hand-written name sets. Static fields are
 * built in the order they appear: All first, then the native-feature lists, the case-insensitive
 * name index, the flag-derived sets made by ToSet, and last the hand-written sets. Each public
 * predicate takes a tool name and answers by membership in one of these sets, and some combine two
 * sets. So a tool's behaviour comes from its descriptor flags plus any string list that also names
 * it. All name matching ignores case, and no member here changes a set after it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.AddMate;
using Vellafen.FeatureEngine.Operations.AppearanceSet;
using Vellafen.FeatureEngine.Operations.BoltCircle;
using Vellafen.FeatureEngine.Operations.BossExtrude;
using Vellafen.FeatureEngine.Operations.ChamferCreate;
using Vellafen.FeatureEngine.Operations.ChamferEdit;
using Vellafen.FeatureEngine.Operations.CircularPattern;
using Vellafen.FeatureEngine.Operations.CombineBodies;
using Vellafen.FeatureEngine.Operations.ComponentDelete;
using Vellafen.FeatureEngine.Operations.ComponentFix;
using Vellafen.FeatureEngine.Operations.ComponentMove;
using Vellafen.FeatureEngine.Operations.ComponentPattern;
using Vellafen.FeatureEngine.Operations.ComponentSuppress;
using Vellafen.FeatureEngine.Operations.Configuration;
using Vellafen.FeatureEngine.Operations.ConfigureVariants;
using Vellafen.FeatureEngine.Operations.CustomProperty;
using Vellafen.FeatureEngine.Operations.CutExtrude;
using Vellafen.FeatureEngine.Operations.DeleteMate;
using Vellafen.FeatureEngine.Operations.DimensionEdit;
using Vellafen.FeatureEngine.Operations.DraftCreate;
using Vellafen.FeatureEngine.Operations.EditMate;
using Vellafen.FeatureEngine.Operations.Equation;
using Vellafen.FeatureEngine.Operations.ExplodedView;
using Vellafen.FeatureEngine.Operations.ExtrudeEdit;
using Vellafen.FeatureEngine.Operations.FastenerInsert;
using Vellafen.FeatureEngine.Operations.FeatureDelete;
using Vellafen.FeatureEngine.Operations.FeatureRename;
using Vellafen.FeatureEngine.Operations.FeatureRenameBatch;
using Vellafen.FeatureEngine.Operations.FeatureReorder;
using Vellafen.FeatureEngine.Operations.FeatureSuppress;
using Vellafen.FeatureEngine.Operations.FilletCreate;
using Vellafen.FeatureEngine.Operations.FilletEdit;
using Vellafen.FeatureEngine.Operations.HelixCreate;
using Vellafen.FeatureEngine.Operations.HoleBatchEdit;
using Vellafen.FeatureEngine.Operations.HoleDiamSet;
using Vellafen.FeatureEngine.Operations.HoleWizard;
using Vellafen.FeatureEngine.Operations.HoleWizardEdit;
using Vellafen.FeatureEngine.Operations.InsertComponent;
using Vellafen.FeatureEngine.Operations.LinearPattern;
using Vellafen.FeatureEngine.Operations.LoftBoss;
using Vellafen.FeatureEngine.Operations.LoftCut;
using Vellafen.FeatureEngine.Operations.MaterialSet;
using Vellafen.FeatureEngine.Operations.MirrorComponent;
using Vellafen.FeatureEngine.Operations.MirrorFeature;
using Vellafen.FeatureEngine.Operations.PatternEdit;
using Vellafen.FeatureEngine.Operations.PatternSuppress;
using Vellafen.FeatureEngine.Operations.RefAxis;
using Vellafen.FeatureEngine.Operations.RefPlane;
using Vellafen.FeatureEngine.Operations.ReplaceComponent;
using Vellafen.FeatureEngine.Operations.ReplaceReference;
using Vellafen.FeatureEngine.Operations.RevertBuild;
using Vellafen.FeatureEngine.Operations.RevolveCut;
using Vellafen.FeatureEngine.Operations.RibCreate;
using Vellafen.FeatureEngine.Operations.SaveBodies;
using Vellafen.FeatureEngine.Operations.SaveExport;
using Vellafen.FeatureEngine.Operations.ScalePart;
using Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;
using Vellafen.FeatureEngine.Operations.SheetMetalBendEdit;
using Vellafen.FeatureEngine.Operations.ShellCreate;
using Vellafen.FeatureEngine.Operations.Sketch3DCreate;
using Vellafen.FeatureEngine.Operations.SketchChamfer;
using Vellafen.FeatureEngine.Operations.SketchConvert;
using Vellafen.FeatureEngine.Operations.SketchCopy;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Vellafen.FeatureEngine.Operations.SketchDimAdd;
using Vellafen.FeatureEngine.Operations.SketchDimSet;
using Vellafen.FeatureEngine.Operations.SketchExtend;
using Vellafen.FeatureEngine.Operations.SketchFillet;
using Vellafen.FeatureEngine.Operations.SketchMirror;
using Vellafen.FeatureEngine.Operations.SketchMove;
using Vellafen.FeatureEngine.Operations.SketchOffset;
using Vellafen.FeatureEngine.Operations.SketchRelation;
using Vellafen.FeatureEngine.Operations.SketchRotate;
using Vellafen.FeatureEngine.Operations.SketchScale;
using Vellafen.FeatureEngine.Operations.SketchSplit;
using Vellafen.FeatureEngine.Operations.SketchStretch;
using Vellafen.FeatureEngine.Operations.SketchTrimCorner;
using Vellafen.FeatureEngine.Operations.SketchTrimPower;
using Vellafen.FeatureEngine.Operations.SweepBoss;
using Vellafen.FeatureEngine.Operations.SweepCut;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>The agent's model-visible tools.</summary>
public static class AgentToolRegistry
{
	/// <summary>
	/// Positional record for one tool. Every argument after Name and Activity has a default, so an
	/// entry sets only what differs: the flags default to false, Contract, FeatureTool and
	/// DocumentScope to null, and PlanCapabilities to None. Setting a boolean flag here puts the
	/// tool in the matching set through ToSet. The hand-written sets below are separate and do not
	/// change with the flags. PlanCapabilities values are combined with |; for example,
	/// create_revolve_boss carries BossExtrude, Revolve and MutatingFeature together. Because this
	/// is a record, two descriptors with equal values compare equal.
	/// </summary>
	public sealed record ToolDescriptor(
		string Name, ToolActivity Activity,
		bool IsDocStateCacheable = false,
		bool IsStaticCacheable = false,
		bool IsGoalScoped = false,
		bool IsOffUiThread = false,
		bool IsEntityRegistering = false,
		bool MutatesModel = false,
		bool HasHostSideEffect = false,
		NativeToolContract Contract = null,
		INativeFeatureTool FeatureTool = null,
		ToolDocumentScope DocumentScope = null,
		PlanCapability PlanCapabilities = PlanCapability.None);

	/// <summary>
	/// Every other field reads this array, and its order is the order of NativeFeatureTools and
	/// NativeFeatureToolNames. It must stay above each static field that reads it, because C# runs
	/// static initializers in textual order and an earlier field would see All as null. Names must
	/// be unique ignoring case, or the ToDictionary for _byName throws and the whole type fails to
	/// initialize. Each entry with a FeatureTool also passes that same singleton's Contract.
	/// Entries such as get_selection or locate_face set no cache flag and no change flag.
	/// save_or_export and save_bodies_to_parts set both MutatesModel and HasHostSideEffect.
	/// </summary>
	public static readonly IReadOnlyList<ToolDescriptor> All = new[]
	{
		new ToolDescriptor("get_doc_meta", ToolActivities.DocumentInfo, IsDocStateCacheable: true),
		new ToolDescriptor("get_document_display_material", ToolActivities.DisplayMaterial, IsDocStateCacheable: true),
		new ToolDescriptor("list_features", ToolActivities.FeatureTree, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("list_features_ui_order", ToolActivities.FeatureTree, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("search_features", ToolActivities.FeatureSearch, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("get_feature_details", ToolActivities.FeatureParameters, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("resolve_edit_target", ToolActivities.EditTarget, IsDocStateCacheable: true),
		new ToolDescriptor("get_feature_dimensions", ToolActivities.FeatureDimensions, IsDocStateCacheable: true),
		new ToolDescriptor("get_features_bulk", ToolActivities.FeatureParameters, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("get_feature_dimensions_bulk", ToolActivities.FeatureDimensions, IsDocStateCacheable: true, IsEntityRegistering: true),
		new ToolDescriptor("capture_model_snapshot", ToolActivities.ModelBaseline),
		new ToolDescriptor("diff_model_snapshot", ToolActivities.BaselineComparison),
		new ToolDescriptor("get_sketch_introspection", ToolActivities.SketchContents, IsDocStateCacheable: true),
		new ToolDescriptor("get_face_geometry", ToolActivities.FaceGeometry),
		new ToolDescriptor("get_mass_properties", ToolActivities.MassProperties, IsDocStateCacheable: true),
		new ToolDescriptor("get_bounding_box", ToolActivities.BoundingBox, IsDocStateCacheable: true),
		new ToolDescriptor("get_custom_properties", ToolActivities.CustomProperties, IsDocStateCacheable: true),
		new ToolDescriptor("get_equations", ToolActivities.Equations, IsDocStateCacheable: true),
		new ToolDescriptor("list_bodies", ToolActivities.Bodies, IsDocStateCacheable: true),
		new ToolDescriptor(
			"get_assembly_status",
			ToolActivities.AssemblyStatus,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"get_bom",
			ToolActivities.BillOfMaterials,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor("get_selection", ToolActivities.Selection),
		new ToolDescriptor("measure_distance", ToolActivities.Distance),
		new ToolDescriptor(
			"list_components",
			ToolActivities.Components,
			IsDocStateCacheable: true,
			IsEntityRegistering: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"get_component_details",
			ToolActivities.ComponentDetails,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"list_component_features",
			ToolActivities.ComponentFeatures,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"search_component_features",
			ToolActivities.ComponentFeatureSearch,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"get_component_feature_details",
			ToolActivities.ComponentFeatures,
			IsDocStateCacheable: true,
			IsEntityRegistering: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"list_mates",
			ToolActivities.Mates,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"get_mate_details",
			ToolActivities.MateDetails,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"validate_mates",
			ToolActivities.MateHealth,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor(
			"find_mates_for_component",
			ToolActivities.ComponentMates,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor("list_configurations", ToolActivities.Configurations, IsDocStateCacheable: true),
		new ToolDescriptor("get_config_details", ToolActivities.ConfigurationDetails, IsDocStateCacheable: true),
		new ToolDescriptor("get_dependencies", ToolActivities.Dependencies, IsDocStateCacheable: true),
		new ToolDescriptor("trace_feature_impact", ToolActivities.FeatureImpact, IsDocStateCacheable: true),
		new ToolDescriptor("check_references", ToolActivities.References, IsDocStateCacheable: true),
		new ToolDescriptor("check_external_refs", ToolActivities.BrokenReferences, IsDocStateCacheable: true),
		new ToolDescriptor(
			"check_interference",
			ToolActivities.Interference,
			IsDocStateCacheable: true,
			DocumentScope: ToolDocumentScope.AssemblyOnlyScope),
		new ToolDescriptor("find_holes", ToolActivities.Holes, IsDocStateCacheable: true),
		new ToolDescriptor("find_dimensions", ToolActivities.DrivingDimensions, IsDocStateCacheable: true),
		new ToolDescriptor("get_registry_tool_info", ToolActivities.ToolNotes, IsStaticCacheable: true, IsOffUiThread: true),
		new ToolDescriptor("list_registry_tools", ToolActivities.ToolCatalog, IsStaticCacheable: true, IsOffUiThread: true),
		new ToolDescriptor("get_vba_pattern", ToolActivities.MacroPattern, IsStaticCacheable: true, IsOffUiThread: true),
		new ToolDescriptor("propose_preliminary_design", ToolActivities.PreliminaryDesign, IsStaticCacheable: true, IsGoalScoped: true, IsOffUiThread: true),
		new ToolDescriptor("web_search", ToolActivities.WebSearch, IsOffUiThread: true),
		new ToolDescriptor("fetch_url", ToolActivities.ReferencePage, IsOffUiThread: true),
		new ToolDescriptor("lookup_engineering_table", ToolActivities.EngineeringTable, IsStaticCacheable: true, IsOffUiThread: true),
		new ToolDescriptor("lookup_model_context", ToolActivities.DocumentText, IsOffUiThread: true),
		new ToolDescriptor("list_materials", ToolActivities.MaterialLibrary, IsStaticCacheable: true, IsOffUiThread: true),
		new ToolDescriptor("emit_solidworks_macro", ToolActivities.Macro, MutatesModel: true),
		new ToolDescriptor("update_plan", ToolActivities.PlanUpdate),
		new ToolDescriptor("propose_design_concepts", ToolActivities.DesignConcepts),
		new ToolDescriptor("find_tools", ToolActivities.ToolLookup, IsOffUiThread: true),
		new ToolDescriptor("set_selection", ToolActivities.Select, HasHostSideEffect: true),
		new ToolDescriptor("clear_selection", ToolActivities.ClearSelection, HasHostSideEffect: true),
		new ToolDescriptor("select_entity_by_geometry", ToolActivities.SelectByPosition, HasHostSideEffect: true),
		new ToolDescriptor("switch_configuration", ToolActivities.SwitchConfiguration, HasHostSideEffect: true),
		new ToolDescriptor("rebuild_and_collect_diagnostics", ToolActivities.RebuildDiagnostics),
		new ToolDescriptor("get_whats_wrong", ToolActivities.WhatsWrong),
		new ToolDescriptor("capture_model_screenshot", ToolActivities.Screenshot, HasHostSideEffect: true),
		new ToolDescriptor("locate_face", ToolActivities.FaceTarget),
		new ToolDescriptor("locate_edge", ToolActivities.EdgeTarget),
		new ToolDescriptor("locate_vertex", ToolActivities.VertexTarget),
		new ToolDescriptor("get_body_topology", ToolActivities.Topology, IsDocStateCacheable: true),
		new ToolDescriptor("get_shape_signature", ToolActivities.ShapeMeasurement, IsDocStateCacheable: true, DocumentScope: ToolDocumentScope.PartOnlyScope),
		new ToolDescriptor("dfm_review", ToolActivities.Manufacturability, IsDocStateCacheable: true),
		new ToolDescriptor("estimate_cost", ToolActivities.CostEstimate, IsDocStateCacheable: true),
		new ToolDescriptor("model_qa_audit", ToolActivities.StandardsAudit, IsDocStateCacheable: true),
		new ToolDescriptor("list_document_graph", ToolActivities.LinkedDocuments, IsDocStateCacheable: true),
		new ToolDescriptor("propagate_document_property", ToolActivities.PropagateProperty, MutatesModel: true),
		new ToolDescriptor("run_local_batch", ToolActivities.LocalBatch, HasHostSideEffect: true),
		new ToolDescriptor("dfm_shop_fit", ToolActivities.ShopFit, IsDocStateCacheable: true),
		new ToolDescriptor("get_model_digest", ToolActivities.ModelOverview, IsDocStateCacheable: true),
		new ToolDescriptor("create_new_document", ToolActivities.NewDocument, HasHostSideEffect: true),
		new ToolDescriptor("open_component_part", ToolActivities.OpenComponent, HasHostSideEffect: true),
		new ToolDescriptor("activate_document", ToolActivities.ActivateDocument, HasHostSideEffect: true),
		new ToolDescriptor("open_document", ToolActivities.OpenDocument, HasHostSideEffect: true),
		new ToolDescriptor("close_document", ToolActivities.CloseDocument, HasHostSideEffect: true),
		new ToolDescriptor("zoom_to_fit", ToolActivities.ZoomToFit, HasHostSideEffect: true),
		new ToolDescriptor("set_view_orientation", ToolActivities.ViewOrientation, HasHostSideEffect: true),
		new ToolDescriptor("create_sketch", ToolActivities.Sketch, Contract: SketchCreateFeatureTool.Instance.Contract, FeatureTool: SketchCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartOnlyScope, PlanCapabilities: PlanCapability.Sketch, MutatesModel: true),
		new ToolDescriptor("create_3d_sketch", ToolActivities.Sketch3D, Contract: Sketch3DCreateFeatureTool.Instance.Contract, FeatureTool: Sketch3DCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartOnlyScope, PlanCapabilities: PlanCapability.Sketch, MutatesModel: true),
		new ToolDescriptor("create_hole_wizard", ToolActivities.HoleWizard, Contract: HoleWizardFeatureTool.Instance.Contract, FeatureTool: HoleWizardFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Hole | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_hole_batch", ToolActivities.HoleBatchEdit, Contract: HoleBatchEditFeatureTool.Instance.Contract, FeatureTool: HoleBatchEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Hole | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_fillet", ToolActivities.FilletEdit, Contract: FilletEditFeatureTool.Instance.Contract, FeatureTool: FilletEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Fillet | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_fillet_batch", ToolActivities.FilletBatchEdit, Contract: FilletBatchEditFeatureTool.Instance.Contract, FeatureTool: FilletBatchEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Fillet | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_circular_pattern", ToolActivities.CircularPattern, Contract: CircularPatternFeatureTool.Instance.Contract, FeatureTool: CircularPatternFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_bolt_circle", ToolActivities.BoltCircle, Contract: BoltCircleFeatureTool.Instance.Contract, FeatureTool: BoltCircleFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Hole | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("set_dimension", ToolActivities.Dimension, Contract: DimensionEditFeatureTool.Instance.Contract, FeatureTool: DimensionEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_extrude", ToolActivities.ExtrudeEdit, Contract: ExtrudeEditFeatureTool.Instance.Contract, FeatureTool: ExtrudeEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.BossExtrude | PlanCapability.CutExtrude | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_set_dimension", ToolActivities.SketchDimension, Contract: SketchDimSetFeatureTool.Instance.Contract, FeatureTool: SketchDimSetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_add_dimension", ToolActivities.SketchDimension, Contract: SketchDimAddFeatureTool.Instance.Contract, FeatureTool: SketchDimAddFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_fillet", ToolActivities.SketchFillet, Contract: SketchFilletFeatureTool.Instance.Contract, FeatureTool: SketchFilletFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_chamfer", ToolActivities.SketchChamfer, Contract: SketchChamferFeatureTool.Instance.Contract, FeatureTool: SketchChamferFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_offset_entities", ToolActivities.SketchOffset, Contract: SketchOffsetFeatureTool.Instance.Contract, FeatureTool: SketchOffsetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_convert_entities", ToolActivities.SketchConvert, Contract: SketchConvertFeatureTool.Instance.Contract, FeatureTool: SketchConvertFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_mirror_entities", ToolActivities.SketchMirror, Contract: SketchMirrorFeatureTool.Instance.Contract, FeatureTool: SketchMirrorFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_trim_power", ToolActivities.SketchTrim, Contract: SketchTrimPowerFeatureTool.Instance.Contract, FeatureTool: SketchTrimPowerFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_trim_corner", ToolActivities.SketchTrim, Contract: SketchTrimCornerFeatureTool.Instance.Contract, FeatureTool: SketchTrimCornerFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
			new ToolDescriptor("sketch_extend", ToolActivities.SketchExtend, Contract: SketchExtendFeatureTool.Instance.Contract, FeatureTool: SketchExtendFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_split_entities", ToolActivities.SketchSplit, Contract: SketchSplitFeatureTool.Instance.Contract, FeatureTool: SketchSplitFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_move_entities", ToolActivities.SketchTransform, Contract: SketchMoveFeatureTool.Instance.Contract, FeatureTool: SketchMoveFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_copy_entities", ToolActivities.SketchTransform, Contract: SketchCopyFeatureTool.Instance.Contract, FeatureTool: SketchCopyFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_rotate_entities", ToolActivities.SketchTransform, Contract: SketchRotateFeatureTool.Instance.Contract, FeatureTool: SketchRotateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_scale_entities", ToolActivities.SketchTransform, Contract: SketchScaleFeatureTool.Instance.Contract, FeatureTool: SketchScaleFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("sketch_stretch_entities", ToolActivities.SketchTransform, Contract: SketchStretchFeatureTool.Instance.Contract, FeatureTool: SketchStretchFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("add_sketch_relation", ToolActivities.SketchRelation, Contract: SketchRelationFeatureTool.Instance.Contract, FeatureTool: SketchRelationFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("delete_sketch_relation", ToolActivities.SketchRelationRemoval, Contract: DeleteSketchRelationFeatureTool.Instance.Contract, FeatureTool: DeleteSketchRelationFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("fully_define_sketch", ToolActivities.SketchFullyDefine, Contract: FullyDefineSketchFeatureTool.Instance.Contract, FeatureTool: FullyDefineSketchFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("set_hole_diameter", ToolActivities.HoleDiameter, Contract: HoleDiamSetFeatureTool.Instance.Contract, FeatureTool: HoleDiamSetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Hole | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_hole_wizard", ToolActivities.HoleWizardEdit, Contract: HoleWizardEditFeatureTool.Instance.Contract, FeatureTool: HoleWizardEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Hole | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("scale_part", ToolActivities.ScalePart, Contract: ScalePartFeatureTool.Instance.Contract, FeatureTool: ScalePartFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_boss_extrude", ToolActivities.BossExtrude, Contract: BossExtrudeFeatureTool.Instance.Contract, FeatureTool: BossExtrudeFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.BossExtrude | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_cut_extrude", ToolActivities.CutExtrude, Contract: CutExtrudeFeatureTool.Instance.Contract, FeatureTool: CutExtrudeFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.CutExtrude | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_revolve_boss", ToolActivities.Revolve, Contract: Vellafen.FeatureEngine.Operations.RevolveBase.RevolveBaseFeatureTool.Instance.Contract, FeatureTool: Vellafen.FeatureEngine.Operations.RevolveBase.RevolveBaseFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.BossExtrude | PlanCapability.Revolve | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_helix", ToolActivities.Helix, Contract: HelixCreateFeatureTool.Instance.Contract, FeatureTool: HelixCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_sweep", ToolActivities.Sweep, Contract: SweepBossFeatureTool.Instance.Contract, FeatureTool: SweepBossFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.BossExtrude | PlanCapability.MutatingFeature | PlanCapability.Sweep, MutatesModel: true),
		new ToolDescriptor("create_loft", ToolActivities.Loft, Contract: LoftBossFeatureTool.Instance.Contract, FeatureTool: LoftBossFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.BossExtrude | PlanCapability.MutatingFeature | PlanCapability.Loft, MutatesModel: true),
		new ToolDescriptor("create_swept_cut", ToolActivities.SweptCut, Contract: SweepCutFeatureTool.Instance.Contract, FeatureTool: SweepCutFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.CutExtrude | PlanCapability.MutatingFeature | PlanCapability.Sweep, MutatesModel: true),
		new ToolDescriptor("create_lofted_cut", ToolActivities.LoftedCut, Contract: LoftCutFeatureTool.Instance.Contract, FeatureTool: LoftCutFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.CutExtrude | PlanCapability.MutatingFeature | PlanCapability.Loft, MutatesModel: true),
		new ToolDescriptor("create_revolve_cut", ToolActivities.RevolveCut, Contract: RevolveCutFeatureTool.Instance.Contract, FeatureTool: RevolveCutFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.CutExtrude | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_fillet", ToolActivities.Fillet, Contract: FilletCreateFeatureTool.Instance.Contract, FeatureTool: FilletCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Fillet | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_shell", ToolActivities.Shell, Contract: ShellCreateFeatureTool.Instance.Contract, FeatureTool: ShellCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Shell | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("combine_bodies", ToolActivities.CombineBodies, Contract: CombineBodiesFeatureTool.Instance.Contract, FeatureTool: CombineBodiesFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Combine, MutatesModel: true),
		new ToolDescriptor("create_draft", ToolActivities.Draft, Contract: DraftCreateFeatureTool.Instance.Contract, FeatureTool: DraftCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Draft, MutatesModel: true),
		new ToolDescriptor("create_chamfer", ToolActivities.Chamfer, Contract: ChamferCreateFeatureTool.Instance.Contract, FeatureTool: ChamferCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Chamfer | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_chamfer", ToolActivities.ChamferEdit, Contract: ChamferEditFeatureTool.Instance.Contract, FeatureTool: ChamferEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Chamfer | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_sheet_metal_bends", ToolActivities.SheetMetalBends, Contract: SheetMetalBendEditFeatureTool.Instance.Contract, FeatureTool: SheetMetalBendEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("rename", ToolActivities.Rename, Contract: FeatureRenameFeatureTool.Instance.Contract, FeatureTool: FeatureRenameFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("rename_batch", ToolActivities.BatchRename, Contract: FeatureRenameBatchFeatureTool.Instance.Contract, FeatureTool: FeatureRenameBatchFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("suppress_feature", ToolActivities.Suppress, Contract: FeatureSuppressFeatureTool.Instance.Contract, FeatureTool: FeatureSuppressFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("unsuppress_feature", ToolActivities.Unsuppress, Contract: FeatureUnsuppressFeatureTool.Instance.Contract, FeatureTool: FeatureUnsuppressFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("delete_feature", ToolActivities.DeleteFeature, Contract: FeatureDeleteFeatureTool.Instance.Contract, FeatureTool: FeatureDeleteFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.None, MutatesModel: true),
		new ToolDescriptor("revert_last_step", ToolActivities.UndoLastFeature, Contract: RevertLastStepFeatureTool.Instance.Contract, FeatureTool: RevertLastStepFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.None, MutatesModel: true),
		new ToolDescriptor("revert_build", ToolActivities.RollBackBuild, Contract: RevertBuildFeatureTool.Instance.Contract, FeatureTool: RevertBuildFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.None, MutatesModel: true),
		new ToolDescriptor("set_material", ToolActivities.Material, Contract: MaterialSetFeatureTool.Instance.Contract, FeatureTool: MaterialSetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Material | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_rib", ToolActivities.Rib, Contract: RibCreateFeatureTool.Instance.Contract, FeatureTool: RibCreateFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Rib, MutatesModel: true),
		new ToolDescriptor("create_sheet_metal_base_flange", ToolActivities.BaseFlange, Contract: SheetMetalBaseFlangeFeatureTool.Instance.Contract, FeatureTool: SheetMetalBaseFlangeFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("reorder_feature", ToolActivities.Reorder, Contract: FeatureReorderFeatureTool.Instance.Contract, FeatureTool: FeatureReorderFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("replace_feature_reference", ToolActivities.ReplaceReference, Contract: ReplaceReferenceFeatureTool.Instance.Contract, FeatureTool: ReplaceReferenceFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("set_appearance", ToolActivities.Appearance, Contract: AppearanceSetFeatureTool.Instance.Contract, FeatureTool: AppearanceSetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Appearance, MutatesModel: true),
		new ToolDescriptor("create_linear_pattern", ToolActivities.LinearPattern, Contract: LinearPatternFeatureTool.Instance.Contract, FeatureTool: LinearPatternFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_mirror_feature", ToolActivities.MirrorFeature, Contract: MirrorFeatureFeatureTool.Instance.Contract, FeatureTool: MirrorFeatureFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("suppress_pattern_instance", ToolActivities.PatternInstanceSuppression, Contract: PatternSuppressFeatureTool.Instance.Contract, FeatureTool: PatternSuppressFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("edit_pattern", ToolActivities.PatternEdit, Contract: PatternEditFeatureTool.Instance.Contract, FeatureTool: PatternEditFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("create_reference_plane", ToolActivities.ReferencePlane, Contract: RefPlaneFeatureTool.Instance.Contract, FeatureTool: RefPlaneFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.ReferenceGeometry, MutatesModel: true),
		new ToolDescriptor("create_reference_axis", ToolActivities.ReferenceAxis, Contract: RefAxisFeatureTool.Instance.Contract, FeatureTool: RefAxisFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.ReferenceGeometry, MutatesModel: true),
		new ToolDescriptor("insert_component", ToolActivities.InsertComponent, Contract: InsertComponentFeatureTool.Instance.Contract, FeatureTool: InsertComponentFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Assembly, MutatesModel: true),
		new ToolDescriptor("replace_component", ToolActivities.ReplaceComponent, Contract: ReplaceComponentFeatureTool.Instance.Contract, FeatureTool: ReplaceComponentFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("insert_fastener", ToolActivities.Fastener, Contract: FastenerInsertFeatureTool.Instance.Contract, FeatureTool: FastenerInsertFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("add_mate", ToolActivities.Mate, Contract: AddMateFeatureTool.Instance.Contract, FeatureTool: AddMateFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Constraint, MutatesModel: true),
		new ToolDescriptor("edit_mate", ToolActivities.MateEdit, Contract: EditMateFeatureTool.Instance.Contract, FeatureTool: EditMateFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Constraint, MutatesModel: true),
		new ToolDescriptor("delete_mate", ToolActivities.MateRemoval, Contract: DeleteMateFeatureTool.Instance.Contract, FeatureTool: DeleteMateFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.None, MutatesModel: true),
		new ToolDescriptor("suppress_component", ToolActivities.ComponentSuppress, Contract: ComponentSuppressFeatureTool.Instance.Contract, FeatureTool: ComponentSuppressFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("unsuppress_component", ToolActivities.ComponentUnsuppress, Contract: ComponentUnsuppressFeatureTool.Instance.Contract, FeatureTool: ComponentUnsuppressFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("fix_component", ToolActivities.ComponentFix, Contract: ComponentFixFeatureTool.Instance.Contract, FeatureTool: ComponentFixFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("float_component", ToolActivities.ComponentFloat, Contract: ComponentFloatFeatureTool.Instance.Contract, FeatureTool: ComponentFloatFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("move_component", ToolActivities.ComponentMove, Contract: ComponentMoveFeatureTool.Instance.Contract, FeatureTool: ComponentMoveFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("mirror_component", ToolActivities.ComponentMirror, Contract: MirrorComponentFeatureTool.Instance.Contract, FeatureTool: MirrorComponentFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature | PlanCapability.Assembly, MutatesModel: true),
		new ToolDescriptor("create_component_pattern", ToolActivities.ComponentPattern, Contract: ComponentPatternFeatureTool.Instance.Contract, FeatureTool: ComponentPatternFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.Pattern | PlanCapability.MutatingFeature | PlanCapability.Assembly, MutatesModel: true),
		new ToolDescriptor("create_exploded_view", ToolActivities.ExplodedView, Contract: ExplodedViewFeatureTool.Instance.Contract, FeatureTool: ExplodedViewFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Assembly, MutatesModel: true),
		new ToolDescriptor("delete_component", ToolActivities.ComponentRemoval, Contract: ComponentDeleteFeatureTool.Instance.Contract, FeatureTool: ComponentDeleteFeatureTool.Instance, DocumentScope: ToolDocumentScope.AssemblyOnlyScope, PlanCapabilities: PlanCapability.None, MutatesModel: true),
		new ToolDescriptor("save_or_export", ToolActivities.SaveOrExport, Contract: SaveExportFeatureTool.Instance.Contract, FeatureTool: SaveExportFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Document, MutatesModel: true, HasHostSideEffect: true),
		new ToolDescriptor("save_bodies_to_parts", ToolActivities.SaveBodies, Contract: SaveBodiesFeatureTool.Instance.Contract, FeatureTool: SaveBodiesFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartOnlyScope, PlanCapabilities: PlanCapability.MutatingFeature | PlanCapability.Document, MutatesModel: true, HasHostSideEffect: true),
		new ToolDescriptor("set_custom_property", ToolActivities.CustomProperty, Contract: CustomPropertyFeatureTool.Instance.Contract, FeatureTool: CustomPropertyFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("set_equation", ToolActivities.Equation, Contract: EquationSetFeatureTool.Instance.Contract, FeatureTool: EquationSetFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("manage_configuration", ToolActivities.Configuration, Contract: ManageConfigurationFeatureTool.Instance.Contract, FeatureTool: ManageConfigurationFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true),
		new ToolDescriptor("configure_variants", ToolActivities.Variants, Contract: ConfigureVariantsFeatureTool.Instance.Contract, FeatureTool: ConfigureVariantsFeatureTool.Instance, DocumentScope: ToolDocumentScope.PartAndAssemblyScope, PlanCapabilities: PlanCapability.MutatingFeature, MutatesModel: true)
	};

	/// <summary>
	/// Holds the feature-engine singletons from the descriptors that set FeatureTool, in the order
	/// of All. ToList builds it once during type initialization. The ! only silences nullable
	/// analysis, since the Where has already dropped null entries. NativeFeatureToolNames filters
	/// with the same test in the same order, so index i here and index i there come from the same
	/// descriptor. For example, create_sketch is first in both lists, paired here with
	/// SketchCreateFeatureTool.Instance. Inserting a native entry into All shifts both lists
	/// together, so they stay aligned.
	/// </summary>
	public static readonly IReadOnlyList<INativeFeatureTool> NativeFeatureTools =
		All.Where(t => t.FeatureTool is not null)
			.Select(t => t.FeatureTool!)
			.ToList();

	/// <summary>
	/// Holds the descriptor names of the same entries, so these are the names from All, such as
	/// create_sketch and set_material. They are not whatever Name each feature tool object reports.
	/// This list stays parallel by index to NativeFeatureTools, because both use the same filter
	/// over the same source. Like that list, it is a snapshot taken when the type initializes, so
	/// entries added to All appear only in a later run.
	/// </summary>
	public static readonly IReadOnlyList<string> NativeFeatureToolNames =
		All.Where(t => t.FeatureTool is not null)
			.Select(t => t.Name)
			.ToList();

	/// <summary>
	/// Filters NativeFeatureTools through NativeToolSwitches, keyed by the tool object's own Name
	/// property rather than by the descriptor name used elsewhere in this class. The LINQ query is
	/// deferred, so the switches are consulted each time the result is enumerated, not when this
	/// method is called. A caller that enumerates twice can therefore get different results if a
	/// switch changes in between. The result keeps the order of All, with disabled tools removed.
	/// When every switch is off, the sequence is empty.
	/// </summary>
	public static IEnumerable<INativeFeatureTool> EnabledNativeFeatureTools() =>
		NativeFeatureTools.Where(tool => NativeToolSwitches.IsEnabled(tool.Name));

	/// <summary>
	/// This is the name index behind Find, built once from All with OrdinalIgnoreCase, so
	/// Find("Create_Sketch") returns the create_sketch descriptor. ToDictionary throws on a
	/// duplicate key. With this comparer, two names that differ only in case count as duplicates.
	/// That exception would surface as a TypeInitializationException on the first use of any member
	/// of the class, not only Find.
	/// </summary>
	private static readonly Dictionary<string, ToolDescriptor> _byName = All.ToDictionary(t => t.Name, StringComparer.OrdinalIgnoreCase);

	/// <summary>The descriptor for <paramref name="name"/>, or null for a tool
	/// this registry does not declare.</summary>
	public static ToolDescriptor Find(string name) =>
		_byName.TryGetValue(name, out var d) ? d : null;

	/// <summary>
	/// Returns true only when the name resolves to a descriptor that has a FeatureTool. For an
	/// unknown name, Find returns null, the ?. turns the expression into null, and "is not null"
	/// then gives false. A null name reaches Dictionary.TryGetValue, which throws
	/// ArgumentNullException instead of returning false. Traced: create_fillet gives true. get_bom
	/// gives false because its descriptor has no FeatureTool. emit_solidworks_macro also gives
	/// false even though it mutates the model.
	/// </summary>
	public static bool IsNativeFeatureTool(string name) =>
		Find(name)?.FeatureTool is not null;

	/// <summary>
	/// Tests membership in ViewportSelectionTools, which holds set_selection, clear_selection and
	/// select_entity_by_geometry. In All, those three set HasHostSideEffect but not MutatesModel.
	/// They therefore answer false from IsModelMutating, RequiresMutationAuthorization and
	/// RequiresReentrancyGuard. CanChangeModelState still counts them through this set.
	/// </summary>
	public static bool SelectsWithoutChangingTheModel(string name) =>
		ViewportSelectionTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from the IsDocStateCacheable flag. get_doc_meta,
	/// list_mates and dfm_review answer true. get_shape_signature also answers true, and it is
	/// further limited to parts by PartOnlyScope. Reads without a cache flag, such as
	/// get_face_geometry, measure_distance, get_selection and capture_model_snapshot, answer false.
	/// No entry in All sets both this flag and IsStaticCacheable, so the two sets are currently
	/// disjoint.
	/// </summary>
	public static bool IsDocStateCacheable(string name) =>
		DocStateCacheableTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from IsStaticCacheable. Each entry in All with this flag
	/// also sets IsOffUiThread; examples are list_materials, lookup_engineering_table and
	/// get_registry_tool_info. The reverse does not hold. web_search, fetch_url,
	/// lookup_model_context and find_tools run off the UI thread but carry no cache flag, so they
	/// answer false here and from IsCacheable.
	/// </summary>
	public static bool IsStaticCacheable(string name) =>
		StaticCacheableTools.Contains(name);

	/// <summary>
	/// Only propose_preliminary_design sets IsGoalScoped in All, so it is the one name that answers
	/// true. The flag is independent of caching: that same tool is static-cacheable and runs off
	/// the UI thread, and each of those answers comes from its own set.
	/// </summary>
	public static bool IsGoalScoped(string name) =>
		GoalScopedTools.Contains(name);

	/// <summary>
	/// Tests membership in the union of the two cache flags, built in one pass with ||. It answers
	/// true for either kind: get_doc_meta through IsDocStateCacheable, and list_materials through
	/// IsStaticCacheable. It does not say which kind matched. A caller that must treat the two
	/// differently needs IsDocStateCacheable or IsStaticCacheable instead. A tool with neither
	/// flag, such as get_face_geometry, answers false.
	/// </summary>
	public static bool IsCacheable(string name) =>
		CacheableTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from the IsOffUiThread flag. None of the flagged entries
	/// sets MutatesModel, HasHostSideEffect or IsDocStateCacheable. lookup_model_context,
	/// web_search and find_tools answer true. Document reads such as get_doc_meta or list_features
	/// answer false, as do all host and model tools.
	/// </summary>
	public static bool IsOffUiThread(string name) =>
		OffUiThreadTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from IsEntityRegistering. Each entry with this flag in All
	/// is also doc-state cacheable. list_features, search_features, get_features_bulk and
	/// list_components answer true. get_feature_dimensions answers false, while its bulk form
	/// get_feature_dimensions_bulk answers true. Likewise, get_component_feature_details answers
	/// true but list_component_features answers false.
	/// </summary>
	public static bool IsEntityRegistering(string name) =>
		EntityRegisteringTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from MutatesModel. Each descriptor with a FeatureTool sets
	/// it, and so do emit_solidworks_macro and propagate_document_property, which have no
	/// FeatureTool. Document and view tools such as open_document or zoom_to_fit set only
	/// HasHostSideEffect and answer false here. open_document therefore reaches the authorization
	/// and re-entrancy checks only through their hand-written lists, and zoom_to_fit reaches
	/// neither.
	/// </summary>
	public static bool IsModelMutating(string name) =>
		ModelMutatingTools.Contains(name);

	/// <summary>
	/// Tests membership in the set built from HasHostSideEffect. It overlaps ModelMutatingTools
	/// only for save_or_export and save_bodies_to_parts, which set both flags. This flag does not
	/// imply a re-entrancy guard. zoom_to_fit and set_view_orientation answer true here but false
	/// from RequiresReentrancyGuard, while capture_model_screenshot answers true from both.
	/// </summary>
	public static bool HasHostSideEffect(string name) =>
		HostSideEffectTools.Contains(name);

	/// <summary>
	/// Returns true for any model-mutating tool, plus each name in MutationAuthorityTools. Those
	/// names cover macro emission, creating, opening, activating and closing documents, switching
	/// configuration, and local batch runs. Traced: create_new_document has only HasHostSideEffect,
	/// so IsModelMutating is false, but the private set names it and the result is true.
	/// set_selection is in neither set and gives false. emit_solidworks_macro is in both, and the
	/// || stops after the first test.
	/// </summary>
	public static bool RequiresMutationAuthorization(string name) =>
		IsModelMutating(name) || MutationAuthorityTools.Contains(name);

	/// <summary>
	/// Evaluates the same expression as IsNativeFeatureTool, so the two always agree, including
	/// throwing on a null name through Find. Examples: set_material gives true;
	/// propagate_document_property gives false even though it mutates the model, because its
	/// descriptor has no FeatureTool.
	/// </summary>
	public static bool IsNativeFeatureEngineTool(string name) =>
		Find(name)?.FeatureTool is not null;

	/// <summary>
	/// Returns true for model-mutating tools plus the names in ReentrancyGuardTools. That private
	/// set reaches tools without MutatesModel. rebuild_and_collect_diagnostics sets no flag at all
	/// in All, and capture_model_screenshot sets only HasHostSideEffect, yet both return true.
	/// emit_solidworks_macro is not listed there but still returns true through IsModelMutating.
	/// The three selection tools, zoom_to_fit and set_view_orientation return false.
	/// </summary>
	public static bool RequiresReentrancyGuard(string name) =>
		IsModelMutating(name) || ReentrancyGuardTools.Contains(name);

	/// <summary>
	/// Tests membership in DocumentFreeAnswerTools, a hand-written list of eight names that
	/// overlaps other sets. emit_solidworks_macro is in it and also answers true from
	/// IsModelMutating. lookup_model_context is in it and also runs off the UI thread.
	/// get_vba_pattern and list_materials run off the UI thread but are not listed, so running
	/// off-thread does not imply membership here.
	/// </summary>
	public static bool AnswersWithoutReadingTheDocument(string name) =>
		DocumentFreeAnswerTools.Contains(name);

	/// <summary>
	/// Checks for null itself and returns false, then tests DiskOnlyWrites, whose one name is
	/// save_or_export. That descriptor also sets MutatesModel and HasHostSideEffect, so
	/// save_or_export answers true here and true from IsModelMutating. save_bodies_to_parts sets
	/// the same flags but is not in the list, so it answers false.
	/// </summary>
	public static bool WritesOnlyToDisk(string name) =>
		name != null && DiskOnlyWrites.Contains(name);

	/// <summary>
	/// A null name gives false before the lookup. MateMutations holds add_mate, edit_mate and
	/// delete_mate. Each of them also answers true from IsModelMutating, and All limits each to
	/// assemblies with AssemblyOnlyScope. Other assembly mutations such as move_component,
	/// fix_component or insert_component answer false.
	/// </summary>
	public static bool ConstrainsWithoutMovingMaterial(string name) =>
		name != null && MateMutations.Contains(name);

	/// <summary>
	/// Tests membership in ActiveDocumentFreeTools, which holds create_new_document,
	/// activate_document, open_document and run_local_batch. Each of these four also appears in
	/// MutationAuthorityTools and ReentrancyGuardTools. close_document and open_component_part are
	/// not included. Neither are the document-free answers such as web_search, because this set is
	/// kept apart from DocumentFreeAnswerTools.
	/// </summary>
	public static bool RunsWithoutAnActiveDocument(string name) =>
		ActiveDocumentFreeTools.Contains(name);

	/// <summary>Tools whose answer depends only on the document — not its current
	/// selection or view — so a repeat within one document state may reuse an earlier
	/// answer. Write tools never appear here.</summary>
	public static readonly HashSet<string> DocStateCacheableTools =
		ToSet(All.Where(t => t.IsDocStateCacheable));

	/// <summary>Read-only lookup tools whose answers do not depend on the open model.
	/// Their repeats may survive a document transition; document-specific standards such
	/// as <c>get_shape_signature</c> live in <see cref="DocStateCacheableTools"/>.</summary>
	public static readonly HashSet<string> StaticCacheableTools =
		ToSet(All.Where(t => t.IsStaticCacheable));

	/// <summary>Tools that answer only about something the goal names.</summary>
	public static readonly HashSet<string> GoalScopedTools =
		ToSet(All.Where(t => t.IsGoalScoped));

	/// <summary>Everything the agent may answer from an earlier call: state-scoped and
	/// static read-only lookups together. Write tools never appear here.</summary>
	public static readonly HashSet<string> CacheableTools =
		ToSet(All.Where(t => t.IsDocStateCacheable || t.IsStaticCacheable));

	/// <summary>Tools that may run off SolidWorks's user-interface thread.</summary>
	public static readonly HashSet<string> OffUiThreadTools =
		ToSet(All.Where(t => t.IsOffUiThread));

	/// <summary>Tools whose result stores entities the agent may know by number.</summary>
	public static readonly HashSet<string> EntityRegisteringTools =
		ToSet(All.Where(t => t.IsEntityRegistering));

	/// <summary>Tools that change the model.</summary>
	public static readonly HashSet<string> ModelMutatingTools =
		ToSet(All.Where(t => t.MutatesModel));

	/// <summary>Tools with side effects on the host beyond the model itself.</summary>
	public static readonly HashSet<string> HostSideEffectTools =
		ToSet(All.Where(t => t.HasHostSideEffect));

	/// <summary>Tools that can replace or enter the model even though they are not
	/// ordinary modelling operations.</summary>
	private static readonly HashSet<string> MutationAuthorityTools = new(StringComparer.OrdinalIgnoreCase)
	{
		"emit_solidworks_macro",
		"create_new_document",
		"open_component_part",
		"activate_document",
		"open_document",
		"close_document",
		"switch_configuration",
		"run_local_batch"
	};

	/// <summary>
	/// This set is hand-written, like the sets below it, so its strings must match names in All
	/// apart from case. Nothing here checks that, and a misspelled entry would simply never match.
	/// It sits after All and the flag-derived sets, which is harmless because it holds only
	/// literals. Both SelectsWithoutChangingTheModel and CanChangeModelState read it directly.
	/// </summary>
	public static readonly HashSet<string> ViewportSelectionTools = new(StringComparer.OrdinalIgnoreCase)
	{
		"set_selection", "clear_selection", "select_entity_by_geometry"
	};

	/// <summary>Tools besides the model-mutating ones that require a re-entrancy guard.</summary>
	private static readonly HashSet<string> ReentrancyGuardTools = new(StringComparer.OrdinalIgnoreCase)
	{
		"rebuild_and_collect_diagnostics",
		"open_component_part",
		"activate_document",
		"open_document",
		"close_document",
		"create_new_document",
		"switch_configuration",
		"capture_model_screenshot",
		"run_local_batch"
	};

	/// <summary>Tools that answer without reading the SolidWorks document.</summary>
	public static readonly HashSet<string> DocumentFreeAnswerTools = new(StringComparer.OrdinalIgnoreCase)
	{
		"web_search", "fetch_url", "lookup_engineering_table", "lookup_model_context",
		"propose_preliminary_design",
		"emit_solidworks_macro", "update_plan", "propose_design_concepts"
	};

	/// <summary>Tools that write only to the disk.</summary>
	public static readonly HashSet<string> DiskOnlyWrites = new(StringComparer.OrdinalIgnoreCase)
	{
		"save_or_export"
	};

	/// <summary>Assembly mate tools, which constrain without moving material.</summary>
	public static readonly HashSet<string> MateMutations = new(StringComparer.OrdinalIgnoreCase)
	{
		"add_mate", "edit_mate", "delete_mate"
	};

	/// <summary>Tools that can run with no active document.</summary>
	public static readonly HashSet<string> ActiveDocumentFreeTools = new(StringComparer.OrdinalIgnoreCase)
	{
		"create_new_document", "activate_document", "open_document", "run_local_batch"
	};

	/// <summary>Whether <paramref name="name"/> can change the model, the selection, or the
	/// active document.</summary>
	public static bool CanChangeModelState(string name) =>
		RequiresMutationAuthorization(name) || RequiresReentrancyGuard(name) || ViewportSelectionTools.Contains(name);

	/// <summary>
	/// Projects descriptors to their names and loads them into a HashSet with OrdinalIgnoreCase,
	/// which makes each flag-derived set case-insensitive like the hand-written ones. The HashSet
	/// constructor drops duplicate names without error, unlike the ToDictionary for _byName. An
	/// empty input gives an empty set, so a flag that no descriptor sets answers false for every
	/// name. Because this is a method, the field initializers above it can call it regardless of
	/// textual order.
	/// </summary>
	private static HashSet<string> ToSet(IEnumerable<ToolDescriptor> descriptors) =>
		new(descriptors.Select(t => t.Name), StringComparer.OrdinalIgnoreCase);
}
