using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Drafting;
using Vellafen.Drawings.Model;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// Walks the assembly's top-level components, classifies each one and collects the unique
    /// part and subassembly files worth drawing, together with their origin signals, part types
    /// and the configurations they are used in.
    /// </summary>
    public static class AssemblyComponentWalker
    {
        // The status SetSuppression2 returns when the change succeeded.
        private const int SuppressionChangeOk = 2;

        private const string PartExtension = ".sldprt";

        private const string AssemblyExtension = ".sldasm";

        // How many subassembly file names at most go into the diagnostic, before "…".
        private const int NamedSubAssembliesInDiagnostic = 8;

        // The suppression state recorded when GetSuppression2 could not be read.
        private const int UnreadSuppression = -1;

        /// <summary>
        /// Records the configuration this occurrence references, once per configuration name
        /// and part.
        /// </summary>
        private static void UsedIn(Dictionary<string, List<string>> used, string path,
            IComponent2 comp)
        {
            string name = ComRead.Attempt("IComponent2.ReferencedConfiguration",
                () => comp.ReferencedConfiguration).Value;
            if (name == null || name.Length == 0)
                return;

            if (!used.TryGetValue(path, out List<string>? seen))
                used[path] = seen = new List<string>();
            if (!seen.Contains(name, StringComparer.OrdinalIgnoreCase))
                seen.Add(name);
        }

        /// <summary>
        /// The active configuration of the component's loaded document, or null when there is
        /// no document or configuration to read.
        /// </summary>
        private static string? OpensIn(IComponent2 comp)
        {
            return ComRead.Attempt("IConfigurationManager.ActiveConfiguration",
                () => comp.GetModelDoc2() is IModelDoc2 doc
                    ? doc.ConfigurationManager?.ActiveConfiguration?.Name
                    : null).Value;
        }

        /// <summary>
        /// Classifies one component's facts. Pure so the rule can be tested without SolidWorks.
        /// </summary>
        public static ComponentDisposition Classify(ComponentFacts facts)
        {
            // A missing model file is reported before its suppression state.
            if (!facts.FileExists && !facts.IsVirtual && IsAModelFile(facts.Path))
                return ComponentDisposition.Missing;

            // The order of these checks sets which counter a component lands in. A suppressed
            // virtual component counts as Suppressed, not Virtual, and a virtual one with
            // ExcludeFromBOM set counts as Virtual.
            if (facts.SuppressionState == (int)swComponentSuppressionState_e.swComponentSuppressed)
                return ComponentDisposition.Suppressed;

            if (facts.IsVirtual)
                return ComponentDisposition.Virtual;

            if (facts.ExcludeFromBom)
                return ComponentDisposition.ExcludedFromBom;

            if (facts.IsEnvelope)
                return ComponentDisposition.Envelope;

            // Path.GetExtension gives "" for a path without an extension, so such a component ends
            // up as NotADrawablePart. The comparison is done in lower case, so ".SLDPRT" matches.
            string ext = (Path.GetExtension(facts.Path) ?? "").ToLowerInvariant();
            if (ext == AssemblyExtension)
                return ComponentDisposition.SubAssembly;
            if (ext != PartExtension)
                return ComponentDisposition.NotADrawablePart;

            return ComponentDisposition.Draw;
        }

        private static bool LoadedBySolidWorks(ComponentFacts facts)
        {
            // Both the unread state (-1) and Suppressed count as not loaded. Those components are
            // the only ones handed to the missing-file probe, so a component that SolidWorks did
            // load is never probed on disk.
            return facts.SuppressionState is not UnreadSuppression
                                         and not (int)swComponentSuppressionState_e.swComponentSuppressed;
        }

        private static bool IsAModelFile(string path)
        {
            string ext = (Path.GetExtension(path) ?? "").ToLowerInvariant();
            return ext == PartExtension || ext == AssemblyExtension;
        }

        /// <summary>
        /// Whether the suppression state is one of the two lightweight states, in which the
        /// component has to be resolved before its origin can be read.
        /// </summary>
        public static bool OriginSignalsNeedResolve(int suppressionState)
        {
            return suppressionState == (int)swComponentSuppressionState_e.swComponentLightweight
                || suppressionState == (int)swComponentSuppressionState_e.swComponentFullyLightweight;
        }

        /// <summary>
        /// Opens (or attaches to) the assembly document and walks its top-level components.
        /// Lightweight parts are resolved so that their origin can be read.
        /// </summary>
        public static WalkResult Walk(ISldWorks swApp, string assemblyPath, bool typesParts)
        {
            if (swApp == null) throw new ArgumentNullException(nameof(swApp));

            WalkResult result = new WalkResult();
            IModelDoc2? model = null;
            try
            {
                // Reuse an already-open doc if present (same instance SolidWorks holds).
                model = swApp.GetOpenDocumentByName(assemblyPath) as IModelDoc2;
                // When OpenDoc6 returns null without throwing, asm is null below and the walk is
                // reported as "document is not an assembly".
                if (model == null)
                {
                    int errors = 0, warnings = 0;
                    model = swApp.OpenDoc6(assemblyPath,
                        (int)swDocumentTypes_e.swDocASSEMBLY,
                        (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errors, ref warnings);
                }
            }
            catch (Exception ex)
            {
                return result.Unread("could not open assembly: " + ex.Message);
            }

            var asm = model as IAssemblyDoc;
            if (asm == null)
                return result.Unread("document is not an assembly");

            // The Toolbox root shared by every origin read of this walk.
            string toolboxRoot = AssemblyPartOriginReader.ResolveToolboxRoot(swApp);

            HashSet<string> seenParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var used = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            var opensIn = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

            object[]? components;
            // Top-level components only; subassemblies are collected by path.
            try { components = asm.GetComponents(false) as object[]; }
            catch (Exception ex)
            {
                // GetComponents(false) returns top-level components only; a null result is treated
                // below as an empty assembly, not as unread.
                return result.Unread("GetComponents failed: " + ex.Message);
            }

            var candidates = new List<(IComponent2 Comp, ComponentFacts Facts)>();
            foreach (object obj in components ?? Array.Empty<object>())
            {
                if (obj is not IComponent2 comp) continue;
                // Every IComponent2 is counted here, including ones whose facts later fail to
                // read.
                result.TotalComponents++;

                // If ReadFacts throws, the occurrence never becomes a candidate. It counts in
                // TotalComponents and UnreadComponents but not in any skip counter.
                try { candidates.Add((comp, ReadFacts(comp, result))); }
                catch (Exception ex)
                {
                    NotRead(result, "component read failed: " + ex.GetType().Name);
                }
            }

            // One check, for every component SolidWorks has not loaded, of which files are missing.
            MissingParts missingParts = MissingParts.AmongUnloaded(
                candidates.Where(entry => !LoadedBySolidWorks(entry.Facts)).Select(entry => entry.Facts.Path),
                ReferencedFileProbe.NotFound);

            foreach ((IComponent2 comp, ComponentFacts facts) in candidates)
                try
                {
                    // FileExists is set only here, after the single missing-file probe; ReadFacts
                    // always leaves it false. An empty path counts as not existing, but Classify
                    // reports Missing only for a .sldprt or .sldasm path, so an unread path falls
                    // through to the later checks.
                    switch (Classify(facts with { FileExists = facts.Path.Length > 0 && !missingParts.Holds(facts.Path) }))
                    {
                        case ComponentDisposition.Missing:
                            LeaveOut(result, facts.Path, ComponentDisposition.Missing);
                            continue;
                        case ComponentDisposition.Suppressed:
                            result.Suppressed++;
                            LeaveOut(result, facts.Path, ComponentDisposition.Suppressed);
                            continue;
                        case ComponentDisposition.Virtual:
                            result.Virtual++;
                            LeaveOut(result, facts.Path, ComponentDisposition.Virtual);
                            continue;
                        case ComponentDisposition.ExcludedFromBom:
                            result.ExcludedFromBom++;
                            LeaveOut(result, facts.Path, ComponentDisposition.ExcludedFromBom);
                            continue;
                        case ComponentDisposition.Envelope:
                            result.Envelope++;
                            LeaveOut(result, facts.Path, ComponentDisposition.Envelope);
                            continue;
                        case ComponentDisposition.SubAssembly:
                            result.SubAssemblyOccurrences++;
                            // A subassembly is listed once per path, and its origin is read from
                            // its first occurrence. Later occurrences only add to
                            // SubAssemblyOccurrences.
                            if (seenParts.Add(facts.Path))
                            {
                                result.UniqueSubAssemblyPaths.Add(facts.Path);

                                // The subassembly's own origin, read with the same toolbox
                                // root the parts use.
                                result.SubAssemblyOrigins.Add(AssemblyPartOriginReader.Read(
                                    swApp, comp, facts.Path, toolboxRoot));
                            }
                            continue;
                        case ComponentDisposition.NotADrawablePart:
                            LeaveOut(result, facts.Path, ComponentDisposition.NotADrawablePart);
                            continue;
                        default:
                            // The configuration is recorded before the duplicate check, so every
                            // occurrence adds its referenced configuration, not only the first
                            // occurrence of the file.
                            UsedIn(used, facts.Path, comp);
                            // seenParts is shared with subassemblies and compares
                            // case-insensitively. Only the first occurrence of a path is resolved,
                            // typed and has its origin read; later occurrences only add
                            // configurations.
                            if (!seenParts.Add(facts.Path))
                                continue;

                            // A lightweight part is resolved so its origin properties can be read.
                            if (OriginSignalsNeedResolve(facts.SuppressionState))
                            {
                                result.Lightweight++;
                                if (!TryResolve(comp, facts.Path, result))
                                    result.LightweightUnresolved++;
                            }

                            // This runs after TryResolve, so a part that was just resolved can
                            // report its active configuration. When nothing can be read, the value
                            // stays null and Configurations gets a null for it.
                            opensIn[facts.Path] = OpensIn(comp);
                            result.UniquePartPaths.Add(facts.Path);
                            result.PartOrigins.Add(AssemblyPartOriginReader.Read(
                                swApp, comp, facts.Path, toolboxRoot));

                            // The part type is read once per unique file, and only when a
                            // per-type selection needs it.
                            if (typesParts)
                                ReadProvenType(comp, facts.Path, result);
                            continue;
                    }
                }
                catch (Exception ex)
                {
                    // A failure after the path was listed is only noted, so the path is not also
                    // counted in UnreadComponents. A failure before listing counts the occurrence
                    // as unread.
                    if (Listed(result, facts.Path))
                        result.Diagnostics.Add("component read failed: " + ex.GetType().Name);
                    else
                        NotRead(result, "component read failed: " + ex.GetType().Name);
                }

            if (result.UniqueSubAssemblyPaths.Count > 0)
                result.Diagnostics.Add(SubAssemblyNotice(result.UniqueSubAssemblyPaths));

            // One row per unique part, in discovery order. A part with no readable referenced
            // configuration gets an empty list rather than no row.
            result.Configurations.AddRange(result.UniquePartPaths.Select(path => new ConfigurationUse(
                path,
                opensIn.GetValueOrDefault(path),
                used.TryGetValue(path, out var names) ? names : new List<string>())));

            return result;
        }

        /// <summary>
        /// Records a component that is not drawn, once per path and reason.
        /// </summary>
        private static void LeaveOut(WalkResult result, string path, ComponentDisposition why)
        {
            // The skip is recorded once per path and reason, so the same path can appear twice
            // under two different reasons. An empty path is never recorded.
            if (path.Length == 0
                || result.LeftOut.Any(component => component.Why == why
                                     && string.Equals(component.Path, path, StringComparison.OrdinalIgnoreCase)))
                return;

            result.LeftOut.Add(new LeftOutComponent(path, why));
        }

        /// <summary>
        /// Counts a component that could not be read and records why.
        /// </summary>
        private static void NotRead(WalkResult result, string why)
        {
            result.UnreadComponents++;
            result.Diagnostics.Add(why);
        }

        /// <summary>
        /// Whether the path is already in the part or subassembly lists, so a late failure
        /// about a known path does not also add it to UnreadComponents.
        /// </summary>
        private static bool Listed(WalkResult result, string path)
        {
            return result.UniquePartPaths.Contains(path, StringComparer.OrdinalIgnoreCase)
                || result.UniqueSubAssemblyPaths.Contains(path, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names up to eight subassemblies, with an ellipsis when there are more.
        /// </summary>
        private static string SubAssemblyNotice(IReadOnlyList<string> subAssemblyPaths)
        {
            string names = string.Join(", ",
                subAssemblyPaths.Take(NamedSubAssembliesInDiagnostic).Select(Path.GetFileNameWithoutExtension));
            // For example, with 10 subassemblies the notice names the first 8 and ends in ", …",
            // while the count still reads 10.
            string more = subAssemblyPaths.Count > NamedSubAssembliesInDiagnostic ? ", …" : "";
            return $"{subAssemblyPaths.Count} subassembly file(s) are not in the part list "
                 + $"({names}{more}); the parts inside them are";
        }

        private static void ReadProvenType(IComponent2 comp, string path, WalkResult result)
        {
            try
            {
                PartTypeDecision? decision = PartTypeDetector.DecisionOf(comp);
                switch (decision)
                {
                    case null:
                        // SolidWorks holds no model document for this component, so
                        // its type cannot be read.
                        Untyped(path, "SolidWorks has not loaded its model", result);
                        break;
                    // A decision that is neither null nor proven leaves the part out of
                    // ProvenPartTypes and names it in UntypedPartPaths.
                    case { IsProven: true }:
                        result.ProvenPartTypes[path] = decision.Type;
                        break;
                    default:
                        Untyped(path, "its type was not proven", result);
                        break;
                }
            }
            catch (Exception ex)
            {
                // A failure leaves only this part untyped.
                Untyped(path, ex.GetType().Name + ": " + ex.Message, result);
            }
        }

        private static void Untyped(string path, string why, WalkResult result)
        {
            result.UntypedPartPaths.Add(path);
            result.Diagnostics.Add(
                $"the part type of '{Path.GetFileName(path)}' could not be read ({why}), " +
                "so it is not drawn as a part of the type asked for");
        }

        private static ComponentFacts ReadFacts(IComponent2 comp, WalkResult result)
        {
            // This stays -1 when the read fails, so the component is neither Suppressed nor
            // lightweight and is still probed for a missing file.
            int suppression = UnreadSuppression;
            try { suppression = comp.GetSuppression2(); }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                result.Diagnostics.Add("suppression state unreadable, treated as resolved: "
                    + ex.Message);
            }

            string path = "";
            try { path = comp.GetPathName() ?? ""; }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                NotRead(result, "component path unreadable, occurrence skipped: " + ex.Message);
            }

            return new ComponentFacts(
                suppression,
                Flag(comp, c => c.IsVirtual, "virtual", result),
                Flag(comp, c => c.ExcludeFromBOM, "exclude-from-BOM", result),
                Flag(comp, c => c.IsEnvelope(), "envelope", result),
                path,
                false);
        }

        /// <summary>
        /// Resolves a lightweight component so its properties can be read, and records why
        /// when it stays lightweight.
        /// </summary>
        private static bool TryResolve(IComponent2 comp, string path, WalkResult result)
        {
            try
            {
                int status = comp.SetSuppression2((int)swComponentSuppressionState_e.swComponentResolved);
                // Only this status counts as resolved. Any other status leaves the part
                // lightweight, and the caller adds it to LightweightUnresolved.
                if (status == SuppressionChangeOk)
                    return true;

                result.Diagnostics.Add(
                    $"'{System.IO.Path.GetFileName(path)}' stayed lightweight (SetSuppression2 status {status}) — its " +
                    "purchased/Toolbox custom properties could not be read");
                return false;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                result.Diagnostics.Add(
                    $"'{System.IO.Path.GetFileName(path)}' could not be resolved from lightweight ({ex.Message}) — its " +
                    "purchased/Toolbox custom properties could not be read");
                return false;
            }
        }

        private static bool Flag(IComponent2 comp, Func<IComponent2, bool> read, string label, WalkResult result)
        {
            try { return read(comp); }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                result.Diagnostics.Add(label + " check failed, treated as false: " + ex.Message);
                return false;
            }
        }

        public sealed class WalkResult
        {
            public int TotalComponents { get; set; }
            public int Suppressed { get; set; }
            /// <summary>
            /// This is rebuilt from LeftOut on every access, and Summarize reads it twice.
            /// </summary>
            public IReadOnlyList<string> MissingPaths => LeftOut
                .Where(component => component.Why == ComponentDisposition.Missing)
                .Select(component => component.Path).ToList();

            // The left-out components whose file is not drawn through another occurrence.
            public IReadOnlyList<LeftOutComponent> NeverDrawn => LeftOut.Where(component =>
                !UniquePartPaths.Contains(component.Path, StringComparer.OrdinalIgnoreCase) &&
                !UniqueSubAssemblyPaths.Contains(component.Path, StringComparer.OrdinalIgnoreCase)).ToList();

            // Lightweight parts resolved to read their origin, and those that stayed lightweight.
            public int Lightweight { get; set; }
            public int LightweightUnresolved { get; set; }
            public int Virtual { get; set; }
            public int ExcludedFromBom { get; set; }
            public int Envelope { get; set; }
            public int SubAssemblyOccurrences { get; set; }

            // True when the assembly or its component list could not be read. Distinct from
            // reading them and finding none.
            public bool ComponentsUnread { get; private set; }

            /// <summary>
            /// The configurations to draw for a part file; empty when the walk did not keep it.
            /// </summary>
            public IReadOnlyList<DrawnConfiguration> ConfigurationsToDraw(string path)
            {
                // This takes the first row whose path matches, ignoring case. It returns an empty
                // list when the path has no row.
                return Configurations
                    .FirstOrDefault(use => string.Equals(use.Path, path, StringComparison.OrdinalIgnoreCase))
                    ?.ToDraw ?? Array.Empty<DrawnConfiguration>();
            }
            public int UnreadComponents { get; set; }

            /// <summary>
            /// Marks the components as unread and records why.
            /// </summary>
            public WalkResult Unread(string why)
            {
                // This is set only here, so an assembly with zero components still reports
                // ComponentsUnread as false.
                ComponentsUnread = true;
                Diagnostics.Add(why);
                return this;
            }

            public string Summarize()
            {
                string tail = SubAssemblyOccurrences > 0
                    ? $", {SubAssemblyOccurrences} subassembly occurrence(s) walked through"
                      + (UniqueSubAssemblyPaths.Count > 0
                          ? $" over {UniqueSubAssemblyPaths.Count} unique subassembly file(s)"
                          : "")
                    : "";
                return $"{UniquePartPaths.Count} unique part(s) from {TotalComponents} component occurrence(s){tail}" +
                       (MissingPaths.Count > 0 ? $", {MissingPaths.Count} missing (file not found) skipped" : "") +
                       (Suppressed > 0 ? $", {Suppressed} suppressed skipped" : "") +
                       (Virtual > 0 ? $", {Virtual} virtual skipped" : "") +
                       (ExcludedFromBom > 0 ? $", {ExcludedFromBom} excluded-from-BOM skipped" : "") +
                       (Envelope > 0 ? $", {Envelope} envelope skipped" : "") +
                       (Lightweight > 0
                            ? $", {Lightweight} lightweight resolved to read purchased/Toolbox origin"
                            : "") +
                       (LightweightUnresolved > 0
                            ? $", {LightweightUnresolved} could not be resolved — their purchased/Toolbox origin is unknown"
                            : "");
            }

            public List<string> UniquePartPaths { get; } = new List<string>();
            public List<PartOriginSignals> PartOrigins { get; } = new List<PartOriginSignals>();
            public List<string> UniqueSubAssemblyPaths { get; } = new List<string>();

            /// <summary>
            /// Manufactured/purchased signals for every subassembly file the assembly embeds,
            /// read on the same live assembly.
            /// </summary>
            public List<PartOriginSignals> SubAssemblyOrigins { get; } = new List<PartOriginSignals>();
            public List<LeftOutComponent> LeftOut { get; } = new List<LeftOutComponent>();
            public List<string> Diagnostics { get; } = new List<string>();

            /// <summary>
            /// The proven part type of every part the walk kept, keyed by its path
            /// (case-insensitive). A path that was read and came back without a type is not
            /// here — <see cref="UntypedPartPaths"/> names it.
            /// </summary>
            public Dictionary<string, string> ProvenPartTypes { get; } =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// Paths whose type could not be read. The walk kept them and named each one, so a
            /// per-type drawing says what it could not decide rather than dropping it unseen.
            /// </summary>
            public List<string> UntypedPartPaths { get; } = new List<string>();

            /// <summary>
            /// The configurations each part is referenced in and the one its document has
            /// active, one row per unique file.
            /// </summary>
            public List<ConfigurationUse> Configurations { get; } = new List<ConfigurationUse>();

            /// <summary>
            /// Selects which discovered part files an assembly run plans drawings for.
            /// The selection happens on the facts the walk already collected, so the part
            /// file is never reopened for the decision.
            /// </summary>
            public IReadOnlyList<string> SelectPartPaths(bool manufacturedOnly,
                out IReadOnlyList<HardwareVerdict> skippedHardware)
            {
                if (!manufacturedOnly)
                {
                    skippedHardware = Array.Empty<HardwareVerdict>();
                    // This returns the live list, not a copy.
                    return UniquePartPaths;
                }
                return ManufacturedPartClassifier.FilterManufactured(
                    PartOrigins, out skippedHardware);
            }

            /// <summary>
            /// Selects the model files (parts, and optionally embedded subassembly files) an
            /// assembly run plans drawings for.
            /// </summary>
            public IReadOnlyList<string> SelectModelPaths(bool manufacturedOnly,
                bool includeSubAssemblies, out IReadOnlyList<HardwareVerdict> skippedHardware)
            {
                IReadOnlyList<string> paths = SelectPartPaths(manufacturedOnly, out var hardware);
                if (!includeSubAssemblies || UniqueSubAssemblyPaths.Count == 0)
                {
                    skippedHardware = hardware;
                    return paths;
                }
                if (!manufacturedOnly)
                {
                    skippedHardware = hardware;
                    // Subassemblies come first, then parts, and no origin filter is applied when
                    // manufacturedOnly is false.
                    return UniqueSubAssemblyPaths.Concat(paths).ToList();
                }
                IReadOnlyList<string> fabricated = ManufacturedPartClassifier.FilterManufactured(
                    SubAssemblyOrigins, out var subAssemblyHardware);
                // The skipped hardware lists parts first, then subassemblies, in the same order as
                // the returned paths.
                skippedHardware = hardware.Concat(subAssemblyHardware).ToList();
                return fabricated.Concat(paths).ToList();
            }
        }
    }
}
