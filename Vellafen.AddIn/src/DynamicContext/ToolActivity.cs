/*
 * Sorts each tool by whether running it can change the model, using a ToolKind plus a separate
 * bookkeeping flag, and exposes one static ToolActivity per tool code. ToolActivities builds
 * nearly all of its entries through three private factories, Read, Write and Bookkeeping, so every
 * entry from one factory has the same kind and flag. The webSearch and macro entries use the
 * constructor directly, because no factory yields their kinds. ToolActivity is a record, so two
 * instances with equal code, kind and flag compare equal by value. A check that looks only at Kind
 * cannot tell a bookkeeping entry from a plain read.
 */
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// What a tool is along the axis everything downstream cares about: whether running it can change the model.
/// </summary>
public enum ToolKind
{
    /// <summary>Inspection, measurement and generation.</summary>
    Read,

    /// <summary>Mutates the SolidWorks model (or the selection, which every later reader observes).</summary>
    Write,

    /// <summary>A web search.</summary>
    Search,

    /// <summary>A macro, which may read or write.</summary>
    Macro,
}

/// <summary>
/// One registered tool, and the contract it carries for the engine's supervisory logic.
///
/// <para><see cref="Bookkeeping"/> is orthogonal to <see cref="Kind"/>: a bookkeeping tool neither
/// consults nor changes the model and must not look like work done.</para>
/// </summary>
/// <param name="Code">The tool's identifying code.</param>
/// <param name="Kind">Whether running the tool can change the model.</param>
/// <param name="Bookkeeping">True for a request about the request itself — it reads and writes nothing the document holds.</param>
public sealed record ToolActivity(string Code, ToolKind Kind, bool Bookkeeping = false);

/// <summary>The activity of every tool the add-in registers.</summary>
public static class ToolActivities
{
    /// <summary>
    /// Bookkeeping keeps its default of false, so an entry built here is ordinary read work.
    /// ToolKind.Read is the first enum member, which makes it the value a default ToolKind holds.
    /// </summary>
    private static ToolActivity Read(string code) => new(code, ToolKind.Read);

    /// <summary>
    /// Builds a Write entry with Bookkeeping false. This factory is the only way the table reaches
    /// ToolKind.Write, so any code that sorts by Kind treats these entries as able to change the
    /// model.
    /// </summary>
    private static ToolActivity Write(string code) => new(code, ToolKind.Write);

    /// <summary>
    /// Passes ToolKind.Read and sets the flag. For example, Bookkeeping("toolNotes") yields
    /// ToolActivity("toolNotes", ToolKind.Read, true), which reads like a read on the Kind axis but
    /// is marked by Bookkeeping.
    /// </summary>
    private static ToolActivity Bookkeeping(string code) => new(code, ToolKind.Read, Bookkeeping: true);

    /// <summary>
    /// The inspection group starts here. Each entry has Kind Read and Bookkeeping false, so calling
    /// one of these counts as work done but never as a model change.
    /// </summary>
    public static readonly ToolActivity DocumentInfo = Read("documentInfo");
    public static readonly ToolActivity DisplayMaterial = Read("displayMaterial");
    public static readonly ToolActivity FeatureTree = Read("featureTree");
    public static readonly ToolActivity FeatureSearch = Read("featureSearch");
    public static readonly ToolActivity FeatureParameters = Read("featureParameters");
    public static readonly ToolActivity EditTarget = Read("editTarget");
    public static readonly ToolActivity FeatureDimensions = Read("featureDimensions");
    public static readonly ToolActivity SketchContents = Read("sketchContents");
    public static readonly ToolActivity FaceGeometry = Read("faceGeometry");
    public static readonly ToolActivity MassProperties = Read("massProperties");
    public static readonly ToolActivity BoundingBox = Read("boundingBox");
    /// <summary>
    /// Reading custom properties is a read. Setting one goes through CustomProperty further down,
    /// which is a write, and the same split holds for Equations and Equation.
    /// </summary>
    public static readonly ToolActivity CustomProperties = Read("customProperties");
    public static readonly ToolActivity Equations = Read("equations");
    public static readonly ToolActivity Bodies = Read("bodies");
    public static readonly ToolActivity AssemblyStatus = Read("assemblyStatus");
    public static readonly ToolActivity BillOfMaterials = Read("billOfMaterials");
    /// <summary>
    /// Reading the selection is a read. Changing it through select, clearSelection or
    /// selectByPosition is a write further down, because a selection change is seen by every later
    /// reader.
    /// </summary>
    public static readonly ToolActivity Selection = Read("selection");
    public static readonly ToolActivity Distance = Read("distance");
    public static readonly ToolActivity Components = Read("components");
    public static readonly ToolActivity ComponentDetails = Read("componentDetails");
    public static readonly ToolActivity ComponentFeatures = Read("componentFeatures");
    public static readonly ToolActivity ComponentFeatureSearch = Read("componentFeatureSearch");
    public static readonly ToolActivity Mates = Read("mates");
    public static readonly ToolActivity MateDetails = Read("mateDetails");
    public static readonly ToolActivity MateHealth = Read("mateHealth");
    public static readonly ToolActivity ComponentMates = Read("componentMates");
    /// <summary>
    /// Listing or describing configurations is a read. SwitchConfiguration and Configuration below
    /// are writes, because the active or defined configuration changes what later reads return.
    /// </summary>
    public static readonly ToolActivity Configurations = Read("configurations");
    public static readonly ToolActivity ConfigurationDetails = Read("configurationDetails");
    public static readonly ToolActivity Dependencies = Read("dependencies");
    public static readonly ToolActivity FeatureImpact = Read("featureImpact");
    public static readonly ToolActivity References = Read("references");
    public static readonly ToolActivity BrokenReferences = Read("brokenReferences");
    public static readonly ToolActivity Interference = Read("interference");
    public static readonly ToolActivity Holes = Read("holes");
    public static readonly ToolActivity DrivingDimensions = Read("drivingDimensions");

    // Bookkeeping: never consults SolidWorks and never counts as work done.
    public static readonly ToolActivity ToolNotes = Bookkeeping("toolNotes");
    /// <summary>
    /// These entries share the flag set on ToolNotes above. Each one is still a Read on the Kind
    /// axis, so only checks that read Bookkeeping will stop them from looking like work done.
    /// </summary>
    public static readonly ToolActivity ToolCatalog = Bookkeeping("toolCatalog");
    public static readonly ToolActivity MacroPattern = Bookkeeping("macroPattern");
    public static readonly ToolActivity ToolLookup = Bookkeeping("toolLookup");
    public static readonly ToolActivity PlanUpdate = Bookkeeping("planUpdate");
    /// <summary>
    /// PreliminaryDesign sits beside the bookkeeping group but is built with Read, not Bookkeeping.
    /// Its flag is false, so it counts as ordinary read work.
    /// </summary>
    public static readonly ToolActivity PreliminaryDesign = Read("preliminaryDesign");

    /// <summary>
    /// Uses the constructor because no factory produces ToolKind.Search. Bookkeeping takes its
    /// default of false.
    /// </summary>
    public static readonly ToolActivity WebSearch = new("webSearch", ToolKind.Search);

    public static readonly ToolActivity DocumentText = Read("documentText");
    public static readonly ToolActivity MaterialLibrary = Read("materialLibrary");
    public static readonly ToolActivity RebuildDiagnostics = Read("rebuildDiagnostics");
    public static readonly ToolActivity WhatsWrong = Read("whatsWrong");
    public static readonly ToolActivity Screenshot = Read("screenshot");
    public static readonly ToolActivity FaceTarget = Read("faceTarget");
    public static readonly ToolActivity EdgeTarget = Read("edgeTarget");
    public static readonly ToolActivity VertexTarget = Read("vertexTarget");
    public static readonly ToolActivity Topology = Read("topology");
    public static readonly ToolActivity ShapeMeasurement = Read("shapeMeasurement");
    public static readonly ToolActivity ModelOverview = Read("modelOverview");
    public static readonly ToolActivity ReferencePage = Read("referencePage");
    public static readonly ToolActivity EngineeringTable = Read("engineeringTable");
    /// <summary>
    /// Taking a baseline and comparing against it are both reads. Neither one moves an entry into
    /// the write group, whatever the two calls record between them.
    /// </summary>
    public static readonly ToolActivity ModelBaseline = Read("modelBaseline");
    public static readonly ToolActivity BaselineComparison = Read("baselineComparison");
    /// <summary>
    /// Opening a document is classed as a write here, as opening a component or activating one is
    /// a write.
    /// </summary>
    public static readonly ToolActivity OpenDocument = Write("openDocument");
    /// <summary>
    /// Changing the zoom or the view orientation is a read here. Selection and document opening are
    /// writes, but a view change does not count as a model change.
    /// </summary>
    public static readonly ToolActivity ZoomToFit = Read("zoomToFit");
    public static readonly ToolActivity ViewOrientation = Read("viewOrientation");
    public static readonly ToolActivity Manufacturability = Read("manufacturability");
    public static readonly ToolActivity CostEstimate = Read("costEstimate");
    public static readonly ToolActivity StandardsAudit = Read("standardsAudit");
    public static readonly ToolActivity LinkedDocuments = Read("linkedDocuments");
    /// <summary>
    /// LocalBatch is built with Read, so the Kind axis treats it as inspection work.
    /// </summary>
    public static readonly ToolActivity LocalBatch = Read("localBatch");
    public static readonly ToolActivity ShopFit = Read("shopFit");
    public static readonly ToolActivity DesignConcepts = Read("designConcepts");

    // Writes.
    public static readonly ToolActivity Select = Write("select");
    /// <summary>
    /// Clearing the selection is a write, like select, because it changes what later readers of the
    /// selection observe.
    /// </summary>
    public static readonly ToolActivity ClearSelection = Write("clearSelection");
    public static readonly ToolActivity SelectByPosition = Write("selectByPosition");
    /// <summary>
    /// Switching the active configuration is a write, while the Configurations and
    /// ConfigurationDetails reads above only report on configurations.
    /// </summary>
    public static readonly ToolActivity SwitchConfiguration = Write("switchConfiguration");
    /// <summary>
    /// Creating, activating and closing documents are all writes, in line with OpenDocument above.
    /// </summary>
    public static readonly ToolActivity NewDocument = Write("newDocument");
    public static readonly ToolActivity OpenComponent = Write("openComponent");
    public static readonly ToolActivity ActivateDocument = Write("activateDocument");
    public static readonly ToolActivity CloseDocument = Write("closeDocument");
    public static readonly ToolActivity PropagateProperty = Write("propagateProperty");

    /// <summary>
    /// The sketch group starts here. Every sketch edit below, from dimensioning to relation removal
    /// and full definition, is built with Write.
    /// </summary>
    public static readonly ToolActivity Sketch = Write("sketch");
    // A native 3D sketch: geometry in X/Y/Z, never attached to a plane.
    public static readonly ToolActivity Sketch3D = Write("sketch3d");
    public static readonly ToolActivity SketchDimension = Write("sketchDimension");
    public static readonly ToolActivity SketchFillet = Write("sketchFillet");
    public static readonly ToolActivity SketchChamfer = Write("sketchChamfer");
    public static readonly ToolActivity SketchOffset = Write("sketchOffset");
    public static readonly ToolActivity SketchConvert = Write("sketchConvert");
    public static readonly ToolActivity SketchMirror = Write("sketchMirror");
    public static readonly ToolActivity SketchTrim = Write("sketchTrim");
    public static readonly ToolActivity SketchExtend = Write("sketchExtend");
    public static readonly ToolActivity SketchSplit = Write("sketchSplit");
    public static readonly ToolActivity SketchTransform = Write("sketchTransform");
    public static readonly ToolActivity SketchRelation = Write("sketchRelation");
    public static readonly ToolActivity SketchRelationRemoval = Write("sketchRelationRemoval");
    /// <summary>
    /// Fully defining a sketch adds dimensions and relations, so it is a write like the other
    /// sketch edits.
    /// </summary>
    public static readonly ToolActivity SketchFullyDefine = Write("sketchFullyDefine");

    /// <summary>
    /// Creating a hole and editing one, singly or in a batch, are both writes. So is ScalePart,
    /// which resizes the whole part.
    /// </summary>
    public static readonly ToolActivity HoleWizard = Write("holeWizard");
    public static readonly ToolActivity HoleWizardEdit = Write("holeWizardEdit");
    public static readonly ToolActivity HoleDiameter = Write("holeDiameter");
    public static readonly ToolActivity HoleBatchEdit = Write("holeBatchEdit");
    public static readonly ToolActivity Dimension = Write("dimension");
    public static readonly ToolActivity ScalePart = Write("scalePart");

    /// <summary>
    /// Creating features is a write, whether they add material, cut it away, or only edit an
    /// existing extrusion.
    /// </summary>
    public static readonly ToolActivity BossExtrude = Write("bossExtrude");
    public static readonly ToolActivity CutExtrude = Write("cutExtrude");
    public static readonly ToolActivity ExtrudeEdit = Write("extrudeEdit");
    public static readonly ToolActivity Revolve = Write("revolve");
    public static readonly ToolActivity RevolveCut = Write("revolveCut");
    public static readonly ToolActivity Sweep = Write("sweep");
    public static readonly ToolActivity SweptCut = Write("sweptCut");
    public static readonly ToolActivity Loft = Write("loft");
    public static readonly ToolActivity LoftedCut = Write("loftedCut");
    public static readonly ToolActivity Helix = Write("helix");

    /// <summary>
    /// Fillet and chamfer creation and edits, batch edits included, are writes.
    /// </summary>
    public static readonly ToolActivity Fillet = Write("fillet");
    public static readonly ToolActivity FilletEdit = Write("filletEdit");
    public static readonly ToolActivity FilletBatchEdit = Write("filletBatchEdit");
    public static readonly ToolActivity Chamfer = Write("chamfer");
    public static readonly ToolActivity ChamferEdit = Write("chamferEdit");

    public static readonly ToolActivity Shell = Write("shell");
    public static readonly ToolActivity Draft = Write("draft");
    public static readonly ToolActivity Rib = Write("rib");

    /// <summary>
    /// Combining bodies changes the body set that Bodies reads, so it is a write.
    /// </summary>
    public static readonly ToolActivity CombineBodies = Write("combineBodies");

    public static readonly ToolActivity BaseFlange = Write("baseFlange");
    public static readonly ToolActivity SheetMetalBends = Write("sheetMetalBends");

    /// <summary>
    /// Patterns, edits to patterns, suppressing pattern instances and mirroring are all writes.
    /// </summary>
    public static readonly ToolActivity CircularPattern = Write("circularPattern");
    public static readonly ToolActivity LinearPattern = Write("linearPattern");
    public static readonly ToolActivity PatternEdit = Write("patternEdit");
    public static readonly ToolActivity PatternInstanceSuppression = Write("patternInstanceSuppression");
    public static readonly ToolActivity MirrorFeature = Write("mirrorFeature");
    public static readonly ToolActivity BoltCircle = Write("boltCircle");

    /// <summary>
    /// Reference geometry adds features to the tree, so creating a plane or an axis is a write.
    /// </summary>
    public static readonly ToolActivity ReferencePlane = Write("referencePlane");
    public static readonly ToolActivity ReferenceAxis = Write("referenceAxis");

    /// <summary>
    /// Tree management entries such as renaming, suppression and deletion are writes.
    /// </summary>
    public static readonly ToolActivity Rename = Write("rename");
    public static readonly ToolActivity BatchRename = Write("batchRename");
    public static readonly ToolActivity Suppress = Write("suppress");
    public static readonly ToolActivity Unsuppress = Write("unsuppress");
    public static readonly ToolActivity DeleteFeature = Write("deleteFeature");
    /// <summary>
    /// Undoing the last feature and rolling the build back are writes, even though they take work
    /// away rather than add it.
    /// </summary>
    public static readonly ToolActivity UndoLastFeature = Write("undoLastFeature");
    public static readonly ToolActivity RollBackBuild = Write("rollBackBuild");
    public static readonly ToolActivity Reorder = Write("reorder");

    /// <summary>
    /// Replacing a reference is a write. BrokenReferences and References above only read.
    /// </summary>
    public static readonly ToolActivity ReplaceReference = Write("replaceReference");

    /// <summary>
    /// Setting a material or an appearance is a write. DisplayMaterial and MaterialLibrary above
    /// are reads.
    /// </summary>
    public static readonly ToolActivity Material = Write("material");
    public static readonly ToolActivity Appearance = Write("appearance");

    /// <summary>
    /// The assembly edits start here: inserting, replacing, fastening and mating components, plus
    /// changing their suppression and fixed state. Each one is a write.
    /// </summary>
    public static readonly ToolActivity InsertComponent = Write("insertComponent");
    public static readonly ToolActivity ReplaceComponent = Write("replaceComponent");
    public static readonly ToolActivity Fastener = Write("fastener");
    public static readonly ToolActivity Mate = Write("mate");
    public static readonly ToolActivity MateEdit = Write("mateEdit");
    public static readonly ToolActivity MateRemoval = Write("mateRemoval");
    public static readonly ToolActivity ComponentSuppress = Write("componentSuppress");
    public static readonly ToolActivity ComponentUnsuppress = Write("componentUnsuppress");
    public static readonly ToolActivity ComponentFix = Write("componentFix");
    public static readonly ToolActivity ComponentFloat = Write("componentFloat");

    /// <summary>
    /// Moving, mirroring, patterning, exploding and removing components are writes.
    /// </summary>
    public static readonly ToolActivity ComponentMove = Write("componentMove");
    public static readonly ToolActivity ComponentMirror = Write("componentMirror");
    public static readonly ToolActivity ComponentPattern = Write("componentPattern");
    public static readonly ToolActivity ExplodedView = Write("explodedView");
    public static readonly ToolActivity ComponentRemoval = Write("componentRemoval");

    /// <summary>
    /// Saving or exporting is a write, as is saving bodies, even though these may not alter the
    /// geometry.
    /// </summary>
    public static readonly ToolActivity SaveOrExport = Write("saveOrExport");
    public static readonly ToolActivity SaveBodies = Write("saveBodies");

    /// <summary>
    /// Setting one custom property or equation is a write. The plural reads above only report on
    /// them.
    /// </summary>
    public static readonly ToolActivity CustomProperty = Write("customProperty");
    public static readonly ToolActivity Equation = Write("equation");

    /// <summary>
    /// Defining or changing a configuration is a write.
    /// </summary>
    public static readonly ToolActivity Configuration = Write("configuration");

    /// <summary>
    /// Variants is built with Write, so the Kind axis treats it as able to change the model.
    /// </summary>
    public static readonly ToolActivity Variants = Write("variants");

    // Running an arbitrary macro can do anything, so it has a kind of its own.
    public static readonly ToolActivity Macro = new("macro", ToolKind.Macro);

    /// <summary>
    /// The attribution for a call whose name matched no registered tool. A read, so an unknown
    /// call never counts as a model change.
    /// </summary>
    public static readonly ToolActivity UnknownTool = Read("unknownTool");
}
