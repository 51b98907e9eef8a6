using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FeatureSuppress
{
    /// <summary>
    /// Executor for the unified suppress_feature / unsuppress_feature operation.
    ///
    /// Suppress and unsuppress are a single operation differing only in the
    /// suppression type passed to the SOLIDWORKS API. The <see cref="FeatureSuppressSpec.Suppress"/>
    /// flag selects which direction to apply.
    ///
    /// API: IFeature.SetSuppression2(SuppressionState As Integer, Config_opt As Integer, Config_names As Object) As Boolean
    ///   Type 0 (used for suppress=true)
    ///   Type 1 (used for suppress=false, no dependents)
    ///   Type 2 (used for suppress=false, with dependents)
    ///
    /// Pre-conditions:
    ///   - A part or assembly must be open.
    ///   - The named feature must exist in the feature tree.
    /// </summary>
    public sealed class FeatureSuppressExecutor : FeatureOperatorBase<FeatureSuppressSpec>
    {
        /// <summary>
        /// Creation-effect CLASS: <c>ChangesGeometry</c>. Suppression state changes the model. The
        /// actual mutation is verified on the per-configuration suppression STATE itself.
        /// </summary>
        protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

        /// <summary>
        /// Scope-aware refinement. A <c>configOption="specifyConfiguration"</c> suppression
        /// stores its state PER CONFIGURATION, so a geometry comparison against the active
        /// configuration is not meaningful; None (assume-PASS) is the honest class. The
        /// verdict stays the per-configuration read-back at the end of ExecuteCore.
        /// </summary>
        protected override GeometricEffect ExpectedEffectFor(FeatureSuppressSpec spec) =>
            string.Equals(spec.ConfigOption, "specifyConfiguration",
                          StringComparison.OrdinalIgnoreCase)
                ? GeometricEffect.None   // per-config suppression never compares across configs; assume-PASS
                : ExpectedEffect;        // every other scope keeps the class declared above

        // -----------------------------------------------------------------------
        // PRECONDITIONS
        // -----------------------------------------------------------------------
        protected override PreconditionResult CheckPreconditions(
            IModelDoc2 doc, FeatureSuppressSpec spec)
        {
            // A null document fails here, so ExecuteCore can assume a live document.
            if (doc == null)
                return PreconditionResult.Fail("No SolidWorks document is currently open.");

            // Part and assembly are checked separately because drawings and other document types
            // must be turned away; suppression here only applies to feature trees.
            bool isPart = DocumentContext.IsPart(doc);
            bool isAssembly = DocumentContext.IsAssembly(doc);

            if (!isPart && !isAssembly)
                return PreconditionResult.Fail(
                    FeatureEngineErrors.RequiresPartOrAssembly("suppress_feature / unsuppress_feature"),
                    "Open a Part (.sldprt) or Assembly (.sldasm) and try again.");

            return PreconditionResult.Ok();
        }

        // -----------------------------------------------------------------------
        // VALIDATION
        // -----------------------------------------------------------------------
        protected override IOperationResult ValidateSpec(FeatureSuppressSpec spec)
        {
            if (string.IsNullOrWhiteSpace(spec.FeatureName))
                return OperationResult.ValidationFailed(
                    "'featureName' must be non-empty. Call list_features() to discover available names.");

            // configOption is already normalised/validated in FeatureSuppressInputNormalizer.Parse.
            return null;
        }

        // -----------------------------------------------------------------------
        // CORE EXECUTION
        // -----------------------------------------------------------------------
        protected override IOperationResult ExecuteCore(IModelDoc2 doc, FeatureSuppressSpec spec)
        {
            // --- Resolve the owning document and feature tree -------------------
            // For an assembly targeted at a component: resolve the component, operate on
            // ITS own IModelDoc2 (the actual part), and find the feature within THAT doc.
            // Every step below — tree walk, config targeting, mutation, state read-back —
            // then applies to the part itself.
            IModelDoc2 workDoc = doc;
            // Stays null unless a component was resolved; later code uses componentLabel != null
            // as the single test for the assembly-component path.
            string componentLabel = null;
            // Null when the component's referenced configuration cannot be read, which turns off
            // the automatic narrowing in ResolveConfigTarget.
            string referencedConfiguration = null;
            // A ComponentPath on a part document is ignored and the part itself is the target.
            if (!string.IsNullOrWhiteSpace(spec.ComponentPath)
                && DocumentContext.IsAssembly(doc))
            {
                var (component, partDoc, failure) =
                    AssemblyComponentResolver.Resolve(doc, spec.ComponentPath);
                // Resolver failures are returned unchanged, before any feature lookup or mutation.
                if (failure != null) return failure;

                workDoc        = partDoc;
                componentLabel = component.Name2;
                // A COM fault reading the referenced configuration is not fatal; the operation
                // falls back to the requested scope.
                try { referencedConfiguration = component.ReferencedConfiguration; }
                catch { referencedConfiguration = null; }
            }

            // --- Locate the feature (exact match, then absorbed/nested sub-tree) -
            var (feat, isAbsorbed, parentName, allNames) = WalkFeatureTree(workDoc, spec.FeatureName);

            // allNames is used only to build a suggestion; a walk that faulted partway still
            // yields whatever names it collected.
            if (feat == null)
            {
                string suggestion = BuildSuggestion(spec.FeatureName, allNames);
                return OperationResult.Error(
                    $"Feature '{spec.FeatureName}' was not found in the feature tree. {suggestion}");
            }

            // A sketch / profile that exists only as the absorbed child of another feature
            // (e.g. an Extruded Cut's profile) cannot be suppressed/unsuppressed in isolation;
            // the parent feature has to be targeted instead.
            if (isAbsorbed && IsSketchProfileFeature(feat))
            {
                // Only absorbed sketches and profiles are rejected; an absorbed feature of another
                // type goes on to SetSuppression2.
                string attemptedVerb = spec.Suppress ? "suppressed" : "unsuppressed";
                string parentLabel = parentName ?? "its parent feature";
                return OperationResult.Error(
                    $"'{feat.Name ?? spec.FeatureName}' is a sketch/profile absorbed under " +
                    $"**{parentLabel}** and cannot be independently {attemptedVerb}. To remove its " +
                    $"geometry, suppress or delete the parent feature '{parentLabel}'; to change the " +
                    $"profile, edit the sketch.");
            }

            // --- Determine suppression type constant ---------------------------
            string operationName = spec.Suppress ? "suppress_feature" : "unsuppress_feature";
            // 0 = suppress, 1 = unsuppress, 2 = unsuppress including dependents.
            int suppressType = spec.Suppress ? 0 : (spec.UnsuppressDependents ? 2 : 1);

            // --- Resolve the suppression configuration scope -------------------
            IReadOnlyList<string> configNames = ConfigurationNameReader.Read(workDoc);

            // When a configName is supplied, assert it exists BEFORE mutating.
            string requestedConfig = spec.ConfigName;
            // With no readable configuration names the check is skipped, so the requested name
            // goes to the API unverified.
            if (!string.IsNullOrWhiteSpace(requestedConfig) && configNames.Count > 0)
            {
                string actual = configNames.FirstOrDefault(
                    c => string.Equals(c, requestedConfig, StringComparison.OrdinalIgnoreCase));
                // Comparison ignores case; a miss is rejected here so nothing is mutated under a
                // name that does not exist.
                if (actual == null)
                    return OperationResult.PreconditionFailed(
                        $"{operationName}: configuration '{requestedConfig}' does not exist in this " +
                        $"document. Available configurations: {string.Join(", ", configNames)}.",
                        "Call list_configurations() for the exact names, then retry.");
                // For example, "default" becomes "Default" when that is the stored spelling, so
                // the API and the read-back both get the exact name.
                requestedConfig = actual;   // route the (case-preserved) name to the API
            }

            ConfigTarget target = ResolveConfigTarget(
                hasComponentContext: componentLabel != null,
                configOption:        spec.ConfigOption,
                configName:          requestedConfig,                 // verified, not trusted
                referencedConfiguration: referencedConfiguration);

            // --- Apply suppression via API (wrapped against COM exceptions) ---
            bool success;
            // SetSuppression2 is the only mutation; everything before it is lookup and validation.
            try
            {
                // C# signature: SetSuppression2(Type As Integer, ConfigOption As Integer, ConfigNames As Object)
                // Named args: Type=suppressType, ConfigOption=target.ConfigOption, ConfigNames=target.ConfigNames
                success = feat.SetSuppression2(suppressType, target.ConfigOption, target.ConfigNames);
            }
            catch (Exception ex)
            {
                // A throw returns at once without a read-back, so the reported state is unknown
                // rather than confirmed unchanged.
                return OperationResult.Error(
                    $"SetSuppression2 threw an unexpected COM exception: {ex.Message}. " +
                    $"A SolidWorks PropertyManager page may be open — close it and retry.");
            }

            // Prefer the name as stored in the tree, which can differ in case from the request.
            string resolvedName = feat.Name ?? spec.FeatureName;

            // --- Externally verify the mutation actually applied ----------------------------
            // The return value is measured against the per-configuration suppression STATE: a
            // False whose targeted states already hold the requested value is a successful no-op.
            var states = ReadSuppressionStates(feat, target, configNames);

            // The states are read before this branch so that a False return can be checked against
            // the actual state.
            if (!success)
            {
                // An empty read-back never counts as already-as-requested, so an unobservable
                // False stays an error.
                if (AlreadyAsRequested(states, spec.Suppress))
                {
                    return new OperationResult
                    {
                        Success             = true,
                        FeatureName         = resolvedName,
                        // A no-op: the read-back confirms the state was already the requested one,
                        // so the feature count did not change.
                        FeatureCountDelta   = 0,
                        UserFacingMessage   =
                            $"Feature **{resolvedName}** is already " +
                            $"{(spec.Suppress ? "suppressed" : "unsuppressed")}{target.Note}; nothing changed."
                    }.WithDetail("alreadyAsRequested", true);
                }

                // Reaching here means at least one targeted configuration reads the opposite way,
                // or nothing could be read.
                string verb = spec.Suppress ? "suppress" : "unsuppress";
                return OperationResult.Error(
                    $"SetSuppression2 returned false for '{spec.FeatureName}' and it still reads as " +
                    $"{(spec.Suppress ? "not suppressed" : "suppressed")}. SolidWorks could not {verb} " +
                    $"the feature: a PropertyManager page may be open, or it is a system feature that " +
                    $"cannot be suppressed.");
            }

            // API said True — does the observed suppression state match the request in every
            // targeted configuration?
            foreach (var (configLabel, suppressed) in states)
            {
                // Configurations that could not be read are left out of states, so they cannot
                // trigger this failure; an empty list passes.
                if (suppressed != spec.Suppress)
                {
                    // A True return is overruled by any disagreeing read-back; the first mismatch
                    // is the one reported.
                    return OperationResult.SilentFailure(
                        $"{operationName} reported success but '{resolvedName}' reads back as " +
                        $"{(suppressed ? "suppressed" : "not suppressed")} in {configLabel}. " +
                        $"The requested configuration scope was not applied — do NOT report this " +
                        $"feature as changed.");
                }
            }

            // --- Success -------------------------------------------------------
            string verbed = spec.Suppress ? "suppressed" : "unsuppressed";
            // Leading space is included so the empty case leaves the message unchanged.
            string componentNote = componentLabel != null
                ? $" in {componentLabel}"
                : "";
            string configNote    = target.Note;
            // The dependents flag matters only when unsuppressing; on suppress it is ignored even
            // if set.
            string dependentsNote = (!spec.Suppress && spec.UnsuppressDependents)
                ? " (including dependent features)"
                : "";

            // On the assembly path the change is written into the shared part behind the
            // component, so it affects every instance that reuses that part in the same
            // configuration. Say so.
            var warnings = Array.Empty<string>();
            // Only the component path writes into a part that may be shared, so only it carries
            // the warning.
            if (componentLabel != null)
            {
                // Name the configuration only when the executor narrowed the scope itself; an
                // explicit scope is described in general terms.
                string scopeDescription = target.AutoTargetedComponentConfig
                    ? $"configuration '{referencedConfiguration}'"
                    : "the targeted configuration(s)";
                warnings = new[]
                {
                    $"'{feat.Name ?? spec.FeatureName}' lives in the shared part behind {componentLabel}. " +
                    $"This change applies to that part in {scopeDescription} and therefore affects EVERY " +
                    $"assembly and instance that reuses the part in that configuration, not just this instance."
                };
            }

            // The summary restates the applied scope and carries the per-configuration state it
            // actually left behind, so the caller never has to read back to learn what changed.
            return new OperationResult
            {
                Success        = true,
                FeatureName    = resolvedName,
                FeatureCountDelta = 0,
                Warnings       = warnings,
                Details        = states.Count > 0
                    ? new Dictionary<string, object>
                      { ["suppressionReadBack"] = states.ToDictionary(s => s.Item1, s => (object)s.Item2) }
                    : null,
                UserFacingMessage =
                    $"Feature **{resolvedName}**{componentNote} has been {verbed}{dependentsNote}{configNote}."
            };
        }

        // -----------------------------------------------------------------------
        // External verification helpers
        // -----------------------------------------------------------------------

        /// <summary>
        /// Has the operation been requested for a feature whose suppression already matches it in
        /// every targeted configuration? When <c>true</c> the API's <c>False</c> return is a no-op,
        /// not a failure.
        /// </summary>
        internal static bool AlreadyAsRequested(
            IReadOnlyList<(string ConfigLabel, bool Suppressed)> observed, bool suppress)
            => observed.Count > 0 && observed.All(state => state.Suppressed == suppress);

        /// <summary>
        /// Reads the feature's observed suppression state in every configuration the operation
        /// targeted, returning human-readable (label, suppressed) pairs. An empty result means the
        /// suppression could not be read back at all — the caller then treats <c>SetSuppression2 =
        /// True</c> as authoritative rather than fabricating a verification failure.
        /// </summary>
        private static IReadOnlyList<(string ConfigLabel, bool Suppressed)> ReadSuppressionStates(
            IFeature feat, ConfigTarget cfg, IReadOnlyList<string> configNames)
        {
            // 1 = swThisConfiguration; this path reads the active configuration only, not by name.
            if (cfg.ConfigOption == 1)   // swThisConfiguration (active config) — default
            {
                bool? activeState = ReadActiveConfigurationSuppression(feat);
                if (!activeState.HasValue)
                    return Array.Empty<(string, bool)>();   // cannot observe → assume-PASS
                // A single-entry result; the label is the phrase that appears in failure messages.
                return new[] { ("the active configuration", activeState.Value) };
            }

            // specifyConfiguration / allConfigurations — read back per targeted name.
            IEnumerable<string> names = cfg.ConfigOption == 2
                ? configNames                   // swAllConfiguration
                : cfg.ConfigNames;              // swSpecifyConfiguration
            // 2 = swAllConfiguration reads every name from ConfigurationNameReader; otherwise only
            // the names passed to the API are read.
            var result = new List<(string, bool)>();
            foreach (string name in names)
            {
                // Blank names are skipped rather than sent to IsSuppressed2.
                if (string.IsNullOrWhiteSpace(name)) continue;
                bool? state = ReadSuppressionIn(feat, name);
                // Unreadable configurations are dropped, so the result can be shorter than the
                // targeted list.
                if (state.HasValue)
                    result.Add(($"configuration '{name}'", state.Value));
            }
            // An empty list means nothing was observed; callers treat that as unverified rather
            // than failed.
            return result;
        }

        /// <summary>
        /// The feature's observed suppression in the ACTIVE configuration
        /// (<c>swThisConfiguration</c>), preferring the configuration-aware
        /// <c>IsSuppressed2(Type:=1, ...)</c> and falling back to the parameterless
        /// <c>IsSuppressed</c> when that read fails.
        /// </summary>
        private static bool? ReadActiveConfigurationSuppression(IFeature feat)
        {
            // 1 = this configuration; the null name array is what the active-configuration form
            // takes.
            bool? viaIs2 = ReadOrNull(() => UnpackSuppression(feat.IsSuppressed2(1, null)));
            if (viaIs2.HasValue) return viaIs2;
            // The cast lifts the plain bool into bool? so that a throw still yields null through
            // ReadOrNull.
            return ReadOrNull(() => (bool?)feat.IsSuppressed());
        }

        // Type 3 = swSpecifyConfiguration: read the feature's own suppression state in the named
        // configuration. A non-null observation that disagrees with the request is a genuine
        // verification failure.
        private static bool? ReadSuppressionIn(IFeature feat, string configName)
            => ReadOrNull(() => UnpackSuppression(feat.IsSuppressed2(3, new[] { configName })));

        /// <summary>Evaluates a COM read; a COM/interop fault yields <c>null</c> (not observable)
        /// rather than a fabricated <c>false</c>.</summary>
        private static bool? ReadOrNull(Func<bool?> read)
        {
            // Any exception counts as not observable, so one bad read does not fail the operation.
            try { return read(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Normalises the poorly-typed IFeature.IsSuppressed2 return (a bool array, an object
        /// array, or a scalar bool) into a single observed state; anything else is not observable.
        /// </summary>
        private static bool? UnpackSuppression(object rawSuppressed)
        {
            // Only the first element is used, because every caller asks about one configuration.
            switch (rawSuppressed)
            {
                // Empty arrays fall through to default and give null.
                case bool[] boolArr when boolArr.Length > 0:
                    return boolArr[0];
                case object[] objArr when objArr.Length > 0:
                    // Convert.ToBoolean can throw on an element that is not convertible;
                    // ReadOrNull turns that into null.
                    return Convert.ToBoolean(objArr[0]);
                case bool scalar:
                    return scalar;
                default:
                    return null;
            }
        }

        // -----------------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------------
        /// <summary>
        /// Depth-first search through the feature tree, recursing into sub-features to find
        /// features that SOLIDWORKS absorbs into a parent (e.g. the profile sketch of an
        /// Extruded Cut). Returns the first match; a match found below a parent is reported
        /// with isAbsorbed=true along with the parent's name.
        /// </summary>
        private static (IFeature feat, bool isAbsorbed, string parentName, List<string> allNames)
            WalkFeatureTree(IModelDoc2 doc, string targetName)
        {
            // names keeps order of first appearance, for suggestions; seen removes duplicates
            // ignoring case.
            var names       = new List<string>();
            var seen        = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            IFeature exact  = null;
            bool   isAbsorbed = false;
            string parentName = null;

            // A COM fault ends the walk early but keeps any match and names already found.
            try
            {
                // Top-level features have no parent, so a match here is never reported as
                // absorbed.
                IFeature feat = doc.FirstFeature() as IFeature;
                while (feat != null)
                {
                    CollectAndMatch(feat, targetName, parent: null, names, seen,
                                    ref exact, ref isAbsorbed, ref parentName);
                    feat = feat.GetNextFeature() as IFeature;
                }
            }
            catch { }

            return (exact, isAbsorbed, parentName, names);
        }

        /// <summary>
        /// Recursive visit of one feature and its sub-features; the first match in depth-first
        /// order wins and later ones are ignored.
        /// </summary>
        private static void CollectAndMatch(
            IFeature feat, string targetName,
            string parent,
            List<string> names, HashSet<string> seen,
            ref IFeature exact, ref bool isAbsorbed, ref string parentName)
        {
            // An unreadable name becomes empty, so the feature is neither listed nor matched, but
            // its sub-features are still visited.
            string featName;
            try   { featName = feat.Name ?? ""; }
            catch { featName = ""; }

            if (!string.IsNullOrEmpty(featName) && seen.Add(featName))
                names.Add(featName);

            // The exact == null guard keeps the first match, even though the walk continues to
            // collect names.
            if (exact == null && !string.IsNullOrEmpty(featName) &&
                string.Equals(featName, targetName, StringComparison.OrdinalIgnoreCase))
            {
                exact        = feat;
                // Any feature reached through a sub-feature link counts as absorbed, at any depth.
                isAbsorbed   = (parent != null);
                parentName   = parent;
            }

            // Recurse into sub-features (absorbed profile sketches, etc.)
            IFeature sub;
            try   { sub = feat.GetFirstSubFeature() as IFeature; }
            catch { sub = null; }

            // Recursion depth follows the sub-feature nesting; each level passes its own name as
            // the parent.
            while (sub != null)
            {
                IFeature nextSub;
                IFeature currentSub = sub;
                CollectAndMatch(currentSub, targetName, featName, names, seen,
                                ref exact, ref isAbsorbed, ref parentName);
                // A fault getting the next sibling stops this level quietly.
                try   { nextSub = currentSub.GetNextSubFeature() as IFeature; }
                catch { nextSub = null; }
                sub = nextSub;
            }
        }

        /// <summary>
        /// These type names mark sketches and profiles that cannot be suppressed alone while
        /// absorbed.
        /// </summary>
        private static bool IsSketchProfileFeature(IFeature feat)
        {
            string typeName;
            // An unreadable type name counts as not a sketch, so the suppression attempt goes
            // ahead.
            try   { typeName = feat.GetTypeName2() ?? ""; }
            catch { typeName = ""; }

            return typeName switch
            {
                "ProfileFeature"   => true,
                "3DProfileFeature" => true,
                "Sketch"           => true,
                "3DSketch"         => true,
                _                  => false
            };
        }

        /// <summary>
        /// Prefix matching uses up to the first four characters, for example "Boss-Extrude9"
        /// matches on "Boss", and at most five candidates are listed.
        /// </summary>
        private static string BuildSuggestion(string requested, List<string> allNames)
        {
            // Also reached when the tree walk failed before collecting anything.
            if (allNames.Count == 0)
                return "No features found in the document. Call list_features() to verify.";

            // Find close prefix matches
            var candidates = allNames.FindAll(n =>
                n.StartsWith(requested.Substring(0, Math.Min(4, requested.Length)),
                             StringComparison.OrdinalIgnoreCase));

            // Candidates keep tree order, so the first five in the tree are the ones shown.
            if (candidates.Count > 0)
                return $"Did you mean: {string.Join(", ", candidates.GetRange(0, Math.Min(5, candidates.Count)))}? " +
                       $"Call list_features() to see all feature names.";

            return "Call list_features() to see all feature names in this document.";
        }

        /// <summary>
        /// The applied suppression scope as the SOLIDWORKS API needs it: the
        /// <c>swInConfigurationOpts</c> numeric code, the exact configuration name array (empty when
        /// the code does not take a name), and a human-readable phrase for user-facing messages.
        /// </summary>
        /// <remarks>
        /// <c>AutoTargetedComponentConfig</c> distinguishes a caller-chosen scope from the
        /// narrowing the executor applies itself for component-targeted assembly suppression.
        /// </remarks>
        internal readonly record struct ConfigTarget(
            int ConfigOption,
            string[] ConfigNames,
            string Note,
            bool AutoTargetedComponentConfig);

        /// <summary>
        /// Resolves the public <c>configOption</c> value to the
        /// <c>swInConfigurationOpts_e</c> value used with IFeature.SetSuppression2.
        ///
        /// <para>For a component-targeted assembly suppression with the default
        /// <c>thisConfiguration</c> scope, the target is narrowed to the component's own
        /// referenced configuration (<c>swSpecifyConfiguration</c> with that single name), leaving
        /// every other configuration of the shared part untouched. An explicit scope always wins.
        /// </para>
        /// </summary>
        internal static ConfigTarget ResolveConfigTarget(
            bool   hasComponentContext,
            string configOption,
            string configName,
            string referencedConfiguration)
        {
            // --- Component-targeted assembly suppression: default to the component's configuration.
            if (hasComponentContext
                && string.Equals(configOption, "thisConfiguration",
                                 StringComparison.OrdinalIgnoreCase)
                && !string.IsNullOrWhiteSpace(referencedConfiguration))
            {
                // Narrow to the component's own configuration so the shared part's other
                // configurations are left as they were.
                return new ConfigTarget(
                    (int)swInConfigurationOpts_e.swSpecifyConfiguration,
                    new[] { referencedConfiguration },
                    $" in configuration '{referencedConfiguration}'",
                    AutoTargetedComponentConfig: true);
            }

            // Whether a name was supplied is passed along, so the helper can choose a scope when
            // none was given explicitly.
            swInConfigurationOpts_e opt = ConfigurationScope.ToInConfigurationOption(
                configOption, !string.IsNullOrWhiteSpace(configName));
            // Specify takes exactly one name; the other scopes pass an empty array rather than
            // null.
            string[] names = opt == swInConfigurationOpts_e.swSpecifyConfiguration
                ? new[] { configName }      // exactly one ConfigNames entry — never the string
                : Array.Empty<string>();    // the code's numeric form, no array needed

            // Caller-chosen scope, so AutoTargetedComponentConfig is false.
            return new ConfigTarget((int)opt, names, BuildConfigNote(opt, configName), false);
        }

        /// <summary>
        /// Any option other than all or specify is described as the active configuration.
        /// </summary>
        private static string BuildConfigNote(swInConfigurationOpts_e option, string configName)
            => option switch
            {
                swInConfigurationOpts_e.swAllConfiguration        => " across all configurations",
                swInConfigurationOpts_e.swSpecifyConfiguration    => $" in configuration '{configName}'",
                _                                                  => " in the active configuration"
            };
    }
}
