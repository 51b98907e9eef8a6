/*
 * Builds the single tool that the drawing-mode model call is offered: a JSON-schema object
 * assembled from nested anonymous objects whose enum lists are copied from the contract
 * catalogues, such as the router's intent tokens, document lifecycle tokens, sheet size classes,
 * family names, view kinds and BOM kinds. Tools wraps that schema in one spec named
 * route_drawing_turn, hands it to the optional caching strategy, and then sets the tool choice to
 * forced or automatic. Schema nests the drafting decisions built by RequestSchema under the
 * request property. Each Tools call rebuilds both schema objects from scratch, while the intent,
 * sheet-size and family lists are read from fields filled once when the type is first used.
 */
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Families;
using DrawingModels = Vellafen.Drawings.Model;
using DrawingExecution = Vellafen.Drawings.Execution;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The one tool the drawing-mode pass must call. Its schema is generated from
/// the same contract catalogues the compiler validates against, so a view
/// grammar that cannot compile is not a shape the model can produce.
/// </summary>
internal static class DrawingRouteToolSchema
{
    /// <summary>Doubled on one retry when the call is cut short.</summary>
    public const int MaxTokens = 6000;

    /// <summary>A promise that cannot be enforced has not been made; the router's own length.</summary>
    public const int ChatInstructionMaxChars = 1000;

    /// <summary>
    /// The enum offered to the model is exactly the router's token keys, so adding an intent there
    /// widens the schema with no change here; order follows the dictionary's key order.
    /// </summary>
    internal static readonly string[] Intents = DrawingIntentRouter.IntentTokens.Keys.ToArray();

    /// <param name="forced">True when the call must be the route tool — local models.</param>
    public static ModelTools Tools(bool forced, PromptCachingStrategy? caching = null)
    {
        // The tool name is repeated in the forced choice below; renaming one without the other
        // makes a forced call name a tool that is not offered.
        var route = new ModelToolSpec { Name = "route_drawing_turn", Description = "Route the latest Drawings-mode message and, when it asks for a drawing, author the drafting decisions that drawing needs. Call exactly once.", Schema = ModelJson.ObjectFrom(Schema()) };

        // Cached like every other tool set.
        var config = caching?.BuildToolConfig([route]) ?? new ModelTools { Specs = [route] };

        // Auto lets a hosted model answer without calling the tool; forcing it means every reply
        // is a route call, which the local-model path depends on.
        config.Choice = forced ? ModelToolChoice.Of("route_drawing_turn") : ModelToolChoice.Auto;
        // The choice is assigned after BuildToolConfig returns, so it replaces any choice the
        // caching strategy's config already carried. Every call creates a new spec and schema
        // object, so two calls never share a config instance.
        return config;
    }

    /// <summary>
    /// Only intent and confidence are required, so every other field may be absent in a valid call
    /// and readers must treat each as optional; the descriptions scope fields to intents, but the
    /// schema itself does not enforce that pairing.
    /// </summary>
    private static object Schema() => new
    {
        type = "object",
        properties = new
        {
            intent = new { type = "string", @enum = Intents, description = "The single best intent for the latest user message." },
            confidence = new { type = "number", description = "0..1 confidence in the classification." },
            answer = new { type = "string", description = "Short user-facing reply. Greeting and question only." },
            question = new { type = "string", description = "The ONE question to ask. Clarify only." },
            needsPartList = new { type = "boolean", description = "Clarify only: true when the user wants some named parts of the open assembly but has not said which, so the host should list the live part names." },
            folderBatch = new
            {
                type = "object",
                description = "folderBatch only: the models to draw, exactly as the user wrote them.",
                properties = new
                {
                    folder = new { type = "string", description = "Folder holding the models." },
                    includeSubfolders = new { type = "boolean", description = "Include sub-folders." },
                    models = new { type = "array", items = new { type = "string" }, description = ".SLDPRT/.SLDASM paths the user named." },
                },
            },
            request = RequestSchema(),
            document = new { type = "string", @enum = DrawingDocumentLifecycle.Tokens.ToArray(), description = "Document only: what to do with the open drawing." },
            chatInstruction = new { type = "string", maxLength = ChatInstructionMaxChars, description = "Only when the latest message sets or changes how drawings in this chat should be made from now on: the COMPLETE instruction for this chat after this message, keeping what still applies from 'Instructions for this chat'. Omit it otherwise." },
        },
        required = new[] { "intent", "confidence" },
    };

    /// <summary>
    /// Both enums are snapshotted once at type load, so a size class or family registered later is
    /// not offered to the model until the process restarts.
    /// </summary>
    private static readonly string[] SheetSizes = global::Vellafen.Drawings.Execution.SheetGeometry.SizeClasses.ToArray();
    /// <summary>
    /// Standards feeds only sheet.family, and SheetSizes feeds only sheet.size. The other enum
    /// lists in RequestSchema and in Schema, such as projections, view kinds, display modes,
    /// section axes, characteristics, material conditions, part scopes, provable part types, BOM
    /// kinds and document tokens, are copied with ToArray on every Schema call. Those lists
    /// therefore show their catalogues as they stand when Tools runs.
    /// </summary>
    private static readonly string[] Standards = FamilyNames.All.ToArray();

    /// <summary>
    /// Every field here is optional on purpose: an omitted field means the company standard or the
    /// measured geometry decides, so a default written into the schema would override that choice.
    /// </summary>
    private static object RequestSchema() => new
    {
        type = "object",
        description = "The drafting decisions for this drawing. Omit any field the company standard and the measured geometry should decide.",
        properties = new
        {
            sheet = new
            {
                type = "object",
                properties = new
                {
                    size = new { type = "string", @enum = SheetSizes, description = "Sheet format. Only when the user asks for one; measured geometry decides otherwise." },
                    scale = new { type = "number", description = "Decimal sheet scale; 0.5 means 1:2. Only when the user asks for one; measured geometry decides otherwise." },
                    projection = new { type = "string", @enum = DrawingProjections.All.ToArray() },
                    family = new { type = "string", @enum = Standards },
                    units = new { type = "string", @enum = new[] { "mm", "in" } },
                },
            },
            views = new
            {
                type = "array",
                description = "The COMPLETE view set, in reading order. Omit to keep the standard set.",
                items = new
                {
                    type = "object",
                    properties = new
                    {
                        kind = new { type = "string", @enum = DrawingViewKinds.All.ToArray() },
                        scale = new { type = "number", description = "Decimal scale for this view alone. Only when the user asks for one; measured geometry decides otherwise." },
                        displayMode = new { type = "string", @enum = DrawingDisplayModes.All.ToArray() },
                        showExploded = new { type = "boolean", description = "Assemblies only: show the exploded state in this view." },
                        section = new
                        {
                            type = "object",
                            description = "kind=section only.",
                            properties = new
                            {
                                axis = new { type = "string", @enum = SectionAxes.All.ToArray() },
                                throughFeature = new { type = "string", description = "Feature name from the measured facts; the cut passes through its centre." },
                                position = new { type = "number", description = "Cut position along the axis, in MODEL millimetres, as the geometry index states it. Use instead of throughFeature." },
                                letter = new { type = "string", description = "Section letter, e.g. 'A'." },
                            },
                        },
                        detail = new
                        {
                            type = "object",
                            description = "kind=detail only.",
                            properties = new
                            {
                                targetFeature = new { type = "string", description = "Feature name from the measured facts to enlarge." },
                                center = new { type = "array", items = new { type = "number" }, description = "[x, y] detail circle centre in MODEL millimetres, as the geometry index states it." },
                                radius = new { type = "number", description = "Detail circle radius in millimetres." },
                                letter = new { type = "string", description = "Detail letter, e.g. 'B'." },
                            },
                        },
                        purpose = new { type = "string", description = "One line: what this view reveals." },
                    },
                    required = new[] { "kind" },
                },
            },
            omitViewKinds = new
            {
                type = "array",
                items = new { type = "string", @enum = DrawingViewKinds.All.ToArray() },
                description = "Views to drop from the standard set. Use instead of `views` when you only want removals.",
            },
            dimensionEmphasis = new
            {
                type = "object",
                properties = new
                {
                    prioritise = new { type = "array", items = new { type = "string" }, description = "Feature names whose dimensions matter most." },
                    exclude = new { type = "array", items = new { type = "string" }, description = "Feature names to leave undimensioned." },
                    maxPerView = new { type = "integer", description = "Cap on dimensions per view." },
                },
            },
            gdt = new
            {
                type = "object",
                properties = new
                {
                    datums = new
                    {
                        type = "array",
                        description = "Datum feature symbols to place.",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                label = new { type = "string", description = "Datum letter, e.g. 'A'." },
                                targetFeature = new { type = "string", description = "Feature name the symbol sits on." },
                            },
                            required = new[] { "label" },
                        },
                    },
                    tolerances = new
                    {
                        type = "array",
                        description = "Feature control frames to draw.",
                        items = new
                        {
                            type = "object",
                            properties = new
                            {
                                characteristic = new { type = "string", @enum = GeometricCharacteristics.All.ToArray() },
                                toleranceMm = new { type = "number", description = "Zone size in millimetres." },
                                diametral = new { type = "boolean", description = "Prefix the zone with a diameter symbol." },
                                materialCondition = new { type = "string", @enum = MaterialConditions.All.ToArray() },
                                datums = new { type = "array", items = new { type = "string" }, description = "Referenced datum letters, primary first." },
                                targetFeature = new { type = "string", description = "Feature name the frame controls." },
                            },
                            required = new[] { "characteristic", "toleranceMm", "targetFeature" },
                        },
                    },
                },
            },
            notes = new
            {
                type = "object",
                properties = new
                {
                    general = new { type = "array", items = new { type = "object", properties = new { text = new { type = "string" } }, required = new[] { "text" } }, description = "Sheet notes to add on top of the company standard's own notes." },
                    surfaceFinishes = new { type = "array", items = new { type = "object", properties = new { targetFeature = new { type = "string" }, roughnessRaMicrometres = new { type = "number" } }, required = new[] { "targetFeature", "roughnessRaMicrometres" } } },
                    partList = new { type = "boolean" },
                    callouts = new { type = "boolean" },
                    holeTable = new { type = "boolean" },
                    revisionTable = new { type = "boolean" },
                    massProperties = new { type = "boolean", description = "True to put the measured weight on the drawing as a note." },
                },
            },
            titleBlock = new
            {
                type = "object",
                description = "Only fields the user stated. Anything omitted comes from the model's own properties.",
                properties = new
                {
                    partNumber = new { type = "string" },
                    description = new { type = "string" },
                    revision = new { type = "string" },
                    drawnBy = new { type = "string" },
                    material = new { type = "string" },
                    finish = new { type = "string" },
                    vendor = new { type = "string" },
                },
            },
            bomCues = new
            {
                type = "object",
                description = "Assemblies only.",
                properties = new
                {
                    partScope = new { type = "string", @enum = AssemblyPartScopes.All.ToArray(), description = "referenced: only the models whose own reference drawings are attached or stored, when the user asked to recreate those drawings ('recreate all the attached drawings'); copy those words into recreateSaid too, or every part is drawn; the parts an assembly references are assembly_and_all_parts." },
                    namedParts = new { type = "array", items = new { type = "string" }, description = "partScope=named_parts, or assembly_and_all_parts when the assembly's own drawing is asked too: exact COMPONENTS names the user named or described, one per unique component." },
                    provablePartTypes = new { type = "array", items = new { type = "string", @enum = PartTypes.Provable.ToArray() }, description = "The part types the user asked for every part of: every part whose own features prove one is drawn. Never a type that only describes the parts named." },
                    everyPartSaid = new { type = "string", description = "The user's own words, copied exactly in their language, that asked for the parts: 'and all its parts', 'every part', 'the pistons', 'recreate all the attached drawings'. Omit it when they only asked for the drawing or drawings of the assembly. Without these words a batch of every part is not run; the scope is asked." },
                    excludeHardware = new { type = "boolean", description = "True only when the user said to leave out bought parts — fasteners, Toolbox, washers. Decide from the message, never from part names." },
                    bom = new { type = "string", @enum = BomKinds.All.ToArray(), description = "The parts-list kind the user named, or none when they asked for no parts list. Leave it out when the kind is your own choice: the reference or the standard decides it." },
                    bomSaid = new { type = "string", description = "The user's own words, copied exactly in their language, that named the parts-list kind: 'with an indented BOM', 'top-level parts list only'. Without these words a kind in `bom` is not applied." },
                    bomMerge = new { type = "boolean" },
                    showExploded = new { type = "boolean", description = "True when the user asked for the assembly exploded. The pictorial view carries the exploded state; an assembly that has no exploded view is exploded before the sheet is drawn and saved only if the user says so." },
                },
            },
            summary = new { type = "string", description = "One or two lines the user will see explaining the drafting choices you made." },
            recreateSaid = new { type = "string", description = "The user's own words, copied exactly in their language, that asked to copy a reference drawing: 'recreate this drawing', 'exactly like the attached one', 'comme celui joint'. Omit it otherwise. It only words the answer; it never decides whether a drawing is a copy." },
            freshSaid = new { type = "string", description = "Only when the model has its own reference drawing, stored or attached: the user's own words, copied exactly in their language, that asked for a drawing other than a copy of it. A new drawing instead: 'don't copy the old one', 'from my standard, not a copy'. Content of their own choosing: 'on A3', 'at 1:2', 'only the front and top views', 'without the section'. Not such words: 'make a drawing', 'a new drawing', 'draw this', 'recreate it 1:1', and content the model cannot carry, such as a flat pattern of an assembly. Without these words the drawing is that copy and nothing else the request sets is applied to it." },
            viewsSaid = new { type = "string", description = "The user's own words, copied exactly in their language, that chose the views: 'add a section through the bore', 'only the front and top views', 'without the right view', 'avec une vue de détail'. Words of the drawing instructions count. Omit it when the views are your own choice. Without these words a drawing to VELLAFEN's ASME or ISO defaults draws only its own front, top, bottom, left, right and isometric views and ignores `views` and `omitViewKinds`. With them, those defaults still draw their isometric beside the views you list; when the words leave it out, as 'only the front and top views' does, also list `isometric` in `omitViewKinds`." },
        },
    };
}
