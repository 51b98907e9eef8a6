using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.Drawings.Drafting;

// The model's body type — machined / sheet_metal / weldment / molded / casting / assembly — read
// from the feature tree and from IPartDoc::IsWeldment, with a confidence, the evidence and what could not be read.
public static class PartTypeDetector
{
    /// <summary>
    /// The most features the walk reads, top level and inside each body folder counted; past it the result
    /// is guessed and says the walk stopped.
    /// </summary>
    public const int FeatureWalkCap = 40;

    /// <summary>
    /// The most components of an assembly that are read; past it the rule says it stopped.
    /// </summary>
    public const int ComponentCap = 40;

    private const double NamedFeatureConfidence = 0.95;
    private const double StructuralComponentConfidence = 0.9;
    private const double ReadComponentsConfidence = 0.9;
    private const double SingleSignalConfidence = 0.7;
    private const double PartialReadConfidence = 0.6;
    private const double NoSignalConfidence = 0.6;
    private const double TruncatedWalkConfidence = 0.4;
    private const double NothingReadConfidence = 0.3;

    /// <summary>
    /// Reads the given document and decides its type: an assembly from its components, a part from its
    /// own features and folders. What could not be read is listed in <see cref="PartTypeDecision.Unread"/>.
    /// </summary>
    public static PartTypeDecision Detect(ISldWorks swApp, IModelDoc2 model)
        => Decide(Scan(swApp, model));

    /// <summary>
    /// The same read, but a mirrored part is typed as the file it is a mirror of:
    /// <paramref name="typeMirrorSource"/> types a referenced path and answers <c>null</c> when the part
    /// cannot be typed, in which case the mirrored copy is decided from its own tree.
    /// </summary>
    public static PartTypeDecision Detect(ISldWorks swApp, IModelDoc2 model,
        Func<string, MirrorSourceTyping> typeMirrorSource)
        => Decide(Scan(swApp, model), typeMirrorSource);

    /// <summary>
    /// Reads the type facts from the model — opens nothing and writes nothing.
    /// </summary>
    public static ModelTypeScan Scan(ISldWorks swApp, IModelDoc2 model)
    {
        if (swApp == null) throw new ArgumentNullException(nameof(swApp));
        if (model == null) throw new ArgumentNullException(nameof(model));
        if (model is not IAssemblyDoc assembly) return ScanPart(model);

        var scan = new ModelTypeScan { DocType = "assembly" };
        scan.Model = TitleOf(model, scan);
        scan.Features = WalkFeatures(model);
        ScanComponents(swApp, assembly, scan);
        return scan;
    }

    /// <summary>
    /// A part's scan decided as a part, with no mirror source typing.
    /// </summary>
    public static PartTypeDecision DetectPart(IModelDoc2 part)
        => Decide(ScanPart(part ?? throw new ArgumentNullException(nameof(part))));

    /// <summary>
    /// The type a component decides as — the component's model doc typed the way a drawing of that part
    /// would be. Null when the component has no model document.
    /// </summary>
    public static PartTypeDecision DecisionOf(IComponent2 component)
    {
        if (component == null) throw new ArgumentNullException(nameof(component));
        if (component.GetModelDoc2() is not IModelDoc2 model) return null;
        return DetectPart(model);
    }

    /// <summary>
    /// The path a part is the mirror of, read from its first mirror feature. Null for a part that is not one.
    /// </summary>
    public static string MirrorSourceOf(IModelDoc2 part)
        => WalkFeatures(part ?? throw new ArgumentNullException(nameof(part))).MirrorSource;

    /// <summary>
    /// The proven type of a component (<see cref="PartTypeDecision.IsProven"/>); null when the type is
    /// not proven or cannot be read.
    /// </summary>
    public static string ProvenTypeOf(IComponent2 component)
    {
        PartTypeDecision decision = DecisionOf(component);
        return decision != null && decision.IsProven ? decision.Type : null;
    }

    /// <summary>
    /// A part's scan: its title, its own weldment flag, its features, its sheet-metal folders and its
    /// configurations.
    /// </summary>
    static ModelTypeScan ScanPart(IModelDoc2 model)
    {
        var scan = new ModelTypeScan { DocType = "part" };
        scan.Model = TitleOf(model, scan);
        scan.IsWeldment = IsWeldment(model, scan.Unread);
        scan.Features = WalkFeatures(model);
        ReadSheetMetalFolders(model, scan);
        ReadConfigurations(model, scan);
        return scan;
    }

    /// <summary>
    /// Decides the type from a scan, with no mirror source typing.
    /// </summary>
    public static PartTypeDecision Decide(ModelTypeScan scan)
        => Decide(scan, NoMirrorSource);

    /// <summary>
    /// Decides the type from a scan. For a part that is a mirrored copy, <paramref name="typeMirrorSource"/>
    /// types the source file and that decision is the one taken; when it answers null the copy is decided
    /// from its own tree. Every reason the scan could not read is added to the decision.
    /// </summary>
    public static PartTypeDecision Decide(ModelTypeScan scan, Func<string, MirrorSourceTyping> typeMirrorSource)
    {
        if (scan == null) throw new ArgumentNullException(nameof(scan));
        if (typeMirrorSource == null) throw new ArgumentNullException(nameof(typeMirrorSource));

        // Assemblies never take the mirror path: only a part can be a mirrored copy, and a null
        // from the mirror typing falls through to the part's own tree, so the decision here is
        // never null.
        PartTypeDecision decision = DrawingDocumentKinds.IsAssembly(scan.DocType)
            ? DecideAssembly(scan)
            : AsItsMirrorSource(scan, typeMirrorSource) ?? DecidePart(scan);
        // The scan's unread reasons are appended after the decision is made, so a mirrored copy's
        // decision carries both the source's reasons and the copy's own.
        decision.Unread.AddRange(Unread(scan));
        return decision;
    }

    /// <summary>
    /// The part a mirrored copy is the mirror of, typed by the caller's <see cref="MirrorSourceTyping"/>
    /// — the source's decision is what the copy is, with the source file named
    /// (<see cref="PartTypeDecision.MirrorOf"/>).
    /// </summary>
    static PartTypeDecision AsItsMirrorSource(ModelTypeScan scan, Func<string, MirrorSourceTyping> typeMirrorSource)
    {
        // A part with no mirror feature, or one whose feature names no path, is decided from its
        // own tree.
        string source = scan.Features.MirrorSource;
        if (string.IsNullOrEmpty(source)) return null;
        MirrorSourceTyping typed = typeMirrorSource(source);
        if (typed == null) return null;

        var decision = new PartTypeDecision
        {
            Type = typed.Decision.Type,
            Confidence = typed.Decision.Confidence,
            RunnerUp = typed.Decision.RunnerUp,
            MirrorOf = typed.Path,
            Basis = typed.Decision.Basis,
            Evidence = { $"mirror of {Path.GetFileName(typed.Path)}" }
        };
        decision.Evidence.AddRange(typed.Decision.Evidence);
        decision.Unread.AddRange(typed.Decision.Unread);
        return decision;
    }

    /// <summary>
    /// Weldment feature types first, then sheet-metal folders and feature types, then
    /// ``IPartDoc::IsWeldment``; a flat-pattern configuration alone, or draft and shell features together,
    /// are single signals; anything else is machined.
    /// </summary>
    static PartTypeDecision DecidePart(ModelTypeScan scan)
    {
        var decision = new PartTypeDecision { Basis = "guessed" };
        List<string> types = scan.Features.TypeNames;

        // Weldment feature names are checked before the sheet-metal folders, so a part carrying
        // both is a weldment; the IsWeldment flag alone is checked only after sheet metal, so a
        // sheet-metal part that also reports IsWeldment stays sheet metal.
        string weldment = Census(types, ModelFeatureTypes.WeldmentNames);
        if (weldment.Length > 0)
        {
            decision.Type = "weldment";
            decision.Confidence = NamedFeatureConfidence;
            decision.Basis = "model";
            decision.Evidence.Add(WeldmentEvidence(scan.IsWeldment, types));
            return decision;
        }

        var sheetMetalSignals = new List<string>();
        if (scan.SheetMetalFolder == true) sheetMetalSignals.Add("a sheet-metal folder");
        if (scan.FlatPatternFolder == true) sheetMetalSignals.Add("a flat-pattern folder");
        string sheetMetal = Census(types, ModelFeatureTypes.SheetMetalNames);
        // Any one of the two folders or a sheet-metal feature name is enough; the feature census
        // is added to the evidence last, after the folder signals.
        if (sheetMetalSignals.Count > 0 || sheetMetal.Length > 0)
        {
            if (sheetMetal.Length > 0) sheetMetalSignals.Add($"feature types {sheetMetal}");
            decision.Type = "sheet_metal";
            decision.Confidence = NamedFeatureConfidence;
            decision.Basis = "model";
            decision.Evidence.Add($"the part carries {string.Join(" and ", sheetMetalSignals)}");
            return decision;
        }

        // Reached only when no weldment or sheet-metal feature name and no sheet-metal folder was
        // read; a null flag (not a part, or the call failed) never counts.
        if (scan.IsWeldment == true)
        {
            decision.Type = "weldment";
            decision.Confidence = NamedFeatureConfidence;
            decision.Basis = "model";
            decision.Evidence.Add(WeldmentEvidence(scan.IsWeldment, types));
            return decision;
        }

        // A flat-pattern configuration without any sheet-metal feature or folder is a weaker
        // signal, so it keeps the guessed basis and names machined as the runner-up.
        string flatConfiguration = scan.Configurations
            .FirstOrDefault(ModelFeatureTypes.IsFlatPatternConfiguration);
        if (flatConfiguration != null)
        {
            decision.Type = "sheet_metal";
            decision.Confidence = SingleSignalConfidence;
            decision.Evidence.Add($"configuration '{flatConfiguration}' is a flat pattern, but no sheet-metal feature was read");
            decision.RunnerUp = "machined";
            return decision;
        }

        int draftCount = Count(types, "Draft");
        int shellCount = Count(types, "Shell");
        // Draft or shell alone is not enough; both must be present, and even then the type stays
        // guessed with casting as the runner-up.
        if (draftCount > 0 && shellCount > 0)
        {
            decision.Type = "molded";
            decision.Confidence = SingleSignalConfidence;
            decision.Evidence.Add($"{draftCount} draft and {shellCount} shell feature(s)");
            decision.RunnerUp = "casting";
            return decision;
        }

        decision.Type = "machined";
        // With no signal at all the part falls back to machined; a walk that hit its cap lowers
        // the confidence from 0.6 to 0.4, since an unread feature past the cap could have named
        // another type.
        decision.Confidence = scan.Features.ReachedCap ? TruncatedWalkConfidence : NoSignalConfidence;
        decision.Evidence.Add(
            $"{types.Count} feature type(s) read, none names a weldment, sheet-metal or cast-part feature" +
            (scan.Features.ReachedCap ? $"; the walk stopped at its cap of {FeatureWalkCap} features" : ""));
        return decision;
    }

    /// <summary>
    /// An assembly is a welded assembly when a component it read is a weldment, or when its own tree
    /// carries weld beads; otherwise it is a plain assembly, less sure when not every component was read.
    /// </summary>
    static PartTypeDecision DecideAssembly(ModelTypeScan scan)
    {
        var decision = new PartTypeDecision { Type = "assembly", Basis = "guessed" };
        // A component counts as read only when its feature walk exists; suppressed components and
        // those with no model document have null Features and are left out.
        List<ComponentTypeScan> read = scan.Components.Where(c => c.Features != null).ToList();
        List<ComponentTypeScan> weldments = read.Where(IsWeldmentComponent).ToList();
        // Component weldments outrank the assembly's own weld beads; both give the same type and
        // confidence, only the evidence differs.
        if (weldments.Count > 0)
        {
            decision.Type = "assembly/weldment";
            decision.Confidence = StructuralComponentConfidence;
            decision.Basis = "model";
            decision.Evidence.Add(
                $"{weldments.Count} of {scan.Components.Count} component(s) are weldments: " +
                string.Join(", ",
                    weldments.Select(c => c.Name + " (" + WeldmentEvidence(c.IsWeldment,
                        c.Features?.TypeNames ?? new List<string>()) + ")")));
            return decision;
        }

        // Weld beads on the assembly's own tree, with no weldment component read.
        if (scan.Features.WeldBeads > 0)
        {
            decision.Type = "assembly/weldment";
            decision.Confidence = StructuralComponentConfidence;
            decision.Basis = "model";
            decision.Evidence.Add(
                $"the assembly itself carries {scan.Features.WeldBeads} weld bead feature(s), so its components are " +
                "welded together even though none of them is a weldment part");
            return decision;
        }

        int lightweight = scan.Components.Count(c => c.Lightweight);
        // No component readable at all: the type stays a guessed plain assembly at 0.3, and the
        // count of lightweight ones is named because they are a common reason for the gap.
        if (read.Count == 0)
        {
            decision.Confidence = NothingReadConfidence;
            decision.Evidence.Add(
                $"{scan.Components.Count} component(s), none of whose features could be read" +
                (lightweight > 0 ? $" ({lightweight} lightweight)" : ""));
            return decision;
        }

        // Full confidence needs every listed component read and the listing not cut off at
        // ComponentCap; otherwise a welded assembly remains possible and is named as the
        // runner-up.
        bool all = read.Count == scan.Components.Count && !scan.ComponentsReachedCap;
        decision.Confidence = all ? StructuralComponentConfidence : PartialReadConfidence;
        decision.Evidence.Add(
            $"{read.Count} of {scan.Components.Count} component(s) read, none is a weldment, and the assembly's own " +
            $"tree carries no weld bead feature: {OwnFeatures(scan.Features)}");
        if (!all) decision.RunnerUp = "assembly/weldment";
        return decision;
    }

    /// <summary>
    /// Gathers, in order: the scan's own reasons, the top walk's reasons and cap, then each
    /// component's reasons and cap prefixed with its name, and last the component cap.
    /// </summary>
    private static IEnumerable<string> Unread(ModelTypeScan scan)
    {
        foreach (string reason in scan.Unread) yield return reason;
        foreach (string reason in scan.Features.Unread) yield return reason;
        if (scan.Features.ReachedCap)
            yield return $"the feature walk stopped at its cap of {FeatureWalkCap} features";
        foreach (ComponentTypeScan component in scan.Components)
        {
            foreach (string reason in component.Unread) yield return $"component {component.Name}: {reason}";
            foreach (string reason in component.Features?.Unread ?? new List<string>())
                yield return $"component {component.Name}: {reason}";
            if (component.Features?.ReachedCap == true)
                yield return $"component {component.Name}: the feature walk stopped at its cap of {FeatureWalkCap} features";
        }
        if (scan.ComponentsReachedCap) yield return $"components past the first {ComponentCap} of the assembly";
    }

    private static string OwnFeatures(FeatureWalk walk)
        => walk.TypeNames.Count == 0
            ? "it exposes no features of its own"
            : string.Join(", ", walk.TypeNames.Distinct(StringComparer.Ordinal));

    /// <summary>
    /// The same census the part rule runs — a weldment type name, else the component's own
    /// <c>IPartDoc::IsWeldment</c> when no sheet-metal type name was read beside it.
    /// </summary>
    private static bool IsWeldmentComponent(ComponentTypeScan component)
    {
        // A component with no feature walk is never a weldment, even if its IsWeldment flag was
        // read.
        if (component.Features is not { } walk) return false;
        List<string> types = walk.TypeNames;
        if (Census(types, ModelFeatureTypes.WeldmentNames).Length > 0) return true;
        // The IsWeldment flag counts only when no sheet-metal name was read beside it, matching
        // the part rule where sheet metal outranks the flag.
        return component.IsWeldment == true
            && Census(types, ModelFeatureTypes.SheetMetalNames).Length == 0;
    }

    private static string WeldmentEvidence(bool? isWeldment, IReadOnlyCollection<string> typeNames)
    {
        string names = Census(typeNames, ModelFeatureTypes.WeldmentNames);
        // When the flag is not true the evidence names the census alone; this is only called once
        // a weldment name or the flag has been seen, so the list is not empty there.
        if (isWeldment != true) return $"feature types {names}";
        return names.Length == 0
            ? "IPartDoc.IsWeldment reports a weldment"
            : $"IPartDoc.IsWeldment reports a weldment, feature types {names}";
    }

    /// <summary>
    /// ``IPartDoc::IsWeldment`` for a part; null for any other document or when the call fails.
    /// </summary>
    private static bool? IsWeldment(IModelDoc2 model, List<string> unread)
    {
        // An assembly or any other non-part document gives null rather than false, so callers can
        // tell "not read" from "not a weldment".
        if (model is not IPartDoc partDoc) return null;
        try { return partDoc.IsWeldment(); }
        catch (Exception exception)
        {
            unread.Add($"IPartDoc.IsWeldment could not be read — {exception.GetType().Name}: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// Named counts in ``<paramref name="wanted"/>`` order, counting only exact type names and leaving out
    /// those not seen. ``3 x BaseFlange`` when there are several.
    /// </summary>
    private static string Census(IReadOnlyCollection<string> typeNames, IReadOnlyList<string> wanted)
        => string.Join(", ", wanted.Select(name => (name, seen: Count(typeNames, name)))
            .Where(seen => seen.seen > 0)
            .Select(seen => seen.seen == 1 ? seen.name : $"{seen.seen} x {seen.name}"));

    /// <summary>
    /// Exact type names, never substrings.
    /// </summary>
    private static int Count(IEnumerable<string> typeNames, string exactName)
        => typeNames.Count(name => ModelFeatureTypes.Is(name, exactName));

    /// <summary>
    /// Scans the assembly's top-level components, up to <see cref="ComponentCap"/>.
    /// </summary>
    private static void ScanComponents(ISldWorks swApp, IAssemblyDoc assembly, ModelTypeScan scan)
    {
        object[] components;
        // GetComponents(true) asks for top-level components only, so parts inside subassemblies
        // are not scanned here.
        try { components = assembly.GetComponents(true) as object[]; }
        catch (Exception exception)
        {
            scan.Unread.Add("the assembly's components could not be listed — "
                + exception.GetType().Name + ": " + exception.Message);
            return;
        }

        foreach (object raw in components ?? Array.Empty<object>())
        {
            // Entries that are not IComponent2 are skipped and do not count toward the cap.
            if (raw is not IComponent2 component) continue;
            // The cap is tested before adding, so exactly ComponentCap components are scanned and
            // the flag is set only when at least one more real component exists.
            if (scan.Components.Count == ComponentCap)
            {
                scan.ComponentsReachedCap = true;
                return;
            }
            scan.Components.Add(ScanComponent(swApp, component));
        }
    }

    /// <summary>
    /// A suppressed component's features are not read; a component whose model document is not
    /// available — a lightweight one among them — gets a named reason, never a zeroed read.
    /// </summary>
    static ComponentTypeScan ScanComponent(ISldWorks swApp, IComponent2 comp)
    {
        var scan = new ComponentTypeScan();
        try { scan.Name = comp.Name2 ?? ""; }
        catch (Exception exception)
        {
            scan.Unread.Add("its name could not be read — " + exception.GetType().Name + ": " + exception.Message);
        }

        // -1 stays when the suppression state cannot be read; it is not the suppressed value, so
        // the component is still scanned.
        int suppression = -1;
        try { suppression = comp.GetSuppression2(); }
        catch (Exception exception)
        {
            scan.Unread.Add("its suppression state could not be read — "
                + exception.GetType().Name + ": " + exception.Message);
        }
        // A suppressed component returns with null Features, so DecideAssembly treats it as
        // unread.
        if (suppression == (int)swComponentSuppressionState_e.swComponentSuppressed)
        {
            scan.Unread.Add("suppressed, so its features were not read");
            return scan;
        }
        scan.Lightweight = AssemblyComponentWalker.OriginSignalsNeedResolve(suppression);

        if (ModelOf(swApp, comp, scan) is not IModelDoc2 model)
        {
            // Lightweight is known before the document is looked up, so the reason can say why the
            // document is missing.
            scan.Unread.Add(scan.Lightweight
                ? "lightweight, so its model document is not loaded"
                : "its model document is not available");
            return scan;
        }
        scan.IsWeldment = IsWeldment(model, scan.Unread);
        scan.Features = WalkFeatures(model);
        return scan;
    }

    /// <summary>
    /// The component's model document, else the open document matching its file path. Nothing is
    /// resolved or opened.
    /// </summary>
    static IModelDoc2 ModelOf(ISldWorks swApp, IComponent2 comp, ComponentTypeScan scan)
    {
        try
        {
            // A null model document is not an error; the code goes on to look for an open document
            // by path.
            if (comp.GetModelDoc2() is IModelDoc2 model) return model;
        }
        catch (Exception exception)
        {
            scan.Unread.Add("its model document could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }

        try
        {
            string path = comp.GetPathName() ?? "";
            // An empty path skips the lookup; only documents already open are found, nothing is
            // loaded.
            return path.Length == 0 ? null : swApp.GetOpenDocumentByName(path) as IModelDoc2;
        }
        catch (Exception exception)
        {
            scan.Unread.Add("its file could not be matched to an open document — " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    /// <summary>
    /// Walks the feature tree one feature at a time, up to <see cref="FeatureWalkCap"/>: type names, weld
    /// beads on an assembly, the first mirror source, and the features inside body folders. A failure
    /// stops the walk as it stands and is named in its unread reasons.
    /// </summary>
    private static FeatureWalk WalkFeatures(IModelDoc2 model)
    {
        var walk = new FeatureWalk();
        bool isAssembly = model is IAssemblyDoc;
        IFeature feature;
        try { feature = model.FirstFeature() as IFeature; }
        catch (Exception exception)
        {
            walk.Unread.Add("the feature tree could not be opened — " + exception.GetType().Name + ": " + exception.Message);
            return walk;
        }

        int read = 0;
        while (feature != null)
        {
            // The cap is tested before counting, so a tree of exactly FeatureWalkCap features
            // finishes without ReachedCap; only a further feature sets it.
            if (read == FeatureWalkCap)
            {
                walk.ReachedCap = true;
                return walk;
            }
            // The count is shared with body-folder sub-features through ref, so folder contents
            // use up the same budget of 40.
            read++;

            string typeName = TypeNameOf(feature, walk);
            if (typeName != null) walk.TypeNames.Add(typeName);
            // A null type name is left out of TypeNames but the feature still uses up a place
            // under the cap.
            if (isAssembly && IsWeldBead(feature, walk)) walk.WeldBeads++;
            // The first mirror feature names the copy's own source.
            if (ModelFeatureTypes.Is(typeName, "MirrorStock"))
                walk.MirrorSource ??= MirrorSourceOf(feature, walk);
            // Only solid-body folders are opened; false from the sub-walk means the shared cap was
            // hit inside the folder.
            if (ModelFeatureTypes.Is(typeName, "SolidBodyFolder")
                && !WalkSubFeatures(feature, walk, ref read))
            {
                walk.ReachedCap = true;
                return walk;
            }

            // A failure here keeps everything read so far and ends the walk without setting
            // ReachedCap.
            try { feature = feature.GetNextFeature() as IFeature; }
            catch (Exception exception)
            {
                walk.Unread.Add("the feature walk stopped early — " + exception.GetType().Name + ": " + exception.Message);
                return walk;
            }
        }
        return walk;
    }

    /// <summary>
    /// Adds a folder's sub-feature type names to the walk, counted against the same cap; false when the
    /// cap was reached.
    /// </summary>
    private static bool WalkSubFeatures(IFeature folder, FeatureWalk walk, ref int read)
    {
        IFeature subFeature;
        try { subFeature = folder.GetFirstSubFeature() as IFeature; }
        catch (Exception exception)
        {
            walk.Unread.Add("a folder's sub-features could not be opened — "
                + exception.GetType().Name + ": " + exception.Message);
            // A folder that cannot be opened is named in Unread but returns true, so the top-level
            // walk goes on.
            return true;
        }

        while (subFeature != null)
        {
            // Same before-counting test as the top walk: the cap stops only when one more
            // sub-feature exists.
            if (read == FeatureWalkCap) return false;
            read++;
            string typeName = TypeNameOf(subFeature, walk);
            if (typeName != null) walk.TypeNames.Add(typeName);
            try { subFeature = subFeature.GetNextSubFeature() as IFeature; }
            catch (Exception exception)
            {
                walk.Unread.Add("a folder's sub-feature walk stopped early — "
                    + exception.GetType().Name + ": " + exception.Message);
                // A broken sub-feature walk also returns true: the cap was not reached, only this
                // folder is cut short.
                return true;
            }
        }
        return true;
    }

    /// <summary>
    /// A weld bead is a feature whose definition is a weld bead or a cosmetic weld bead.
    /// </summary>
    private static bool IsWeldBead(IFeature feature, FeatureWalk walk)
    {
        try
        {
            return feature.GetDefinition() is IWeldmentBeadFeatureData or ICosmeticWeldBeadFeatureData;
        }
        catch (Exception exception)
        {
            walk.Unread.Add("a feature's definition could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return false;
        }
    }

    /// <summary>
    /// The mirrored part's source, null when the feature names none.
    /// </summary>
    private static string MirrorSourceOf(IFeature feature, FeatureWalk walk)
    {
        try
        {
            // An empty path is treated the same as none, so the copy is decided from its own tree.
            return feature.GetDefinition() is IMirrorPartFeatureData { PathName: { Length: > 0 } path }
                ? path
                : null;
        }
        catch (Exception exception)
        {
            walk.Unread.Add("the mirrored part's source could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    private static string TypeNameOf(IFeature feature, FeatureWalk walk)
    {
        try { return feature.GetTypeName2(); }
        catch (Exception exception)
        {
            walk.Unread.Add("a feature type name could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return null;
        }
    }

    private static void ReadSheetMetalFolders(IModelDoc2 model, ModelTypeScan scan)
    {
        IFeatureManager manager;
        try { manager = model.FeatureManager; }
        catch (Exception exception)
        {
            scan.Unread.Add("the feature manager could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return;
        }
        // A null manager leaves both folder flags null, and DecidePart counts only true, so
        // neither folder signal fires.
        if (manager == null)
        {
            scan.Unread.Add("the feature manager is unavailable, so the sheet-metal folders were not read");
            return;
        }

        // A folder counts as present whenever the call returns any object.
        try { scan.SheetMetalFolder = manager.GetSheetMetalFolder() != null; }
        catch (Exception exception)
        {
            scan.Unread.Add("the sheet-metal folder could not be read — " + exception.GetType().Name + ": " + exception.Message);
        }
        try { scan.FlatPatternFolder = manager.GetFlatPatternFolder() != null; }
        catch (Exception exception)
        {
            scan.Unread.Add("the flat-pattern folder could not be read — " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static void ReadConfigurations(IModelDoc2 model, ModelTypeScan scan)
    {
        try
        {
            // Blank names are dropped; on failure Configurations keeps whatever the scan started
            // with.
            scan.Configurations = (model.GetConfigurationNames() as string[] ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name)).ToList();
        }
        catch (Exception exception)
        {
            scan.Unread.Add("the configuration names could not be read — " + exception.GetType().Name + ": " + exception.Message);
        }
    }

    private static string TitleOf(IModelDoc2 model, ModelTypeScan scan)
    {
        try { return model.GetTitle() ?? ""; }
        catch (Exception exception)
        {
            scan.Unread.Add("the document title could not be read — " + exception.GetType().Name + ": " + exception.Message);
            return "";
        }
    }

    /// <summary>
    /// A type that is not proven from the model yields to its drawing: an assembly whose drawing carries
    /// weld symbols is a welded assembly, a part whose drawing shows flat-pattern views is sheet metal.
    /// </summary>
    public static PartTypeDecision WithItsDrawing(PartTypeDecision fromModel, DrawingTypeFacts drawing)
    {
        if (fromModel == null) throw new ArgumentNullException(nameof(fromModel));
        if (drawing == null) throw new ArgumentNullException(nameof(drawing));
        // A proven model type is never overridden by the drawing.
        if (fromModel.IsProven) return fromModel;

        // An assembly can become only a welded assembly here, and a part only sheet metal; zero
        // weld symbols or zero flat views leaves the decision unchanged.
        if (PartTypes.IsAssembly(fromModel.Type))
            return drawing.WeldSymbols > 0
                ? Drawn(fromModel, "assembly/weldment",
                    $"its drawing carries {drawing.WeldSymbols} weld symbol(s)")
                : fromModel;
        return drawing.FlatPatternViews > 0
            ? Drawn(fromModel, "sheet_metal",
                $"its drawing shows {drawing.FlatPatternViews} flat-pattern view(s)")
            : fromModel;
    }

    private static PartTypeDecision Drawn(PartTypeDecision fromModel, string type, string evidence)
    {
        // The model's decision is copied rather than changed, and its evidence is kept behind the
        // drawing evidence inserted at the front.
        PartTypeDecision decision = fromModel.Copy();
        decision.Type = type;
        decision.Confidence = NamedFeatureConfidence;
        decision.Basis = "drawing";
        // The runner-up is cleared because the drawing evidence settles the choice, and the basis
        // becomes "drawing".
        decision.RunnerUp = null;
        decision.Evidence.Insert(0, evidence);
        return decision;
    }

    /// <summary>No mirrored-copy typing supplied — copies resolve as what their own parts say.</summary>
    private static readonly Func<string, MirrorSourceTyping> NoMirrorSource = _ => null;
}

/// <summary>
/// What the drawing of a part says about its body — facts the model's feature tree alone cannot always
/// speak: visible weld symbols and flat-pattern views. They outrank a guessed type, never a proven one.
/// </summary>
public sealed record DrawingTypeFacts(int WeldSymbols, int FlatPatternViews)
{
    /// <summary>
    /// Zero weld symbols and zero flat-pattern views, so WithItsDrawing returns the model's
    /// decision unchanged.
    /// </summary>
    public static DrawingTypeFacts None { get; } = new(0, 0);

    /// <summary>Facts read off a drawing document's own model — visible weld symbols only
    /// (<see cref="DdmShown.Shows"/>), and flat-pattern views.</summary>
    public static DrawingTypeFacts Of(DrawingDocumentModel drawing)
        => drawing == null
            ? None
            : new DrawingTypeFacts(
                drawing.Annotations.WeldSymbols.Count(DdmShown.Shows),
                drawing.Views.Count(view => view.IsFlatPattern == true));
}
