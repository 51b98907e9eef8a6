using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ComponentSuppress;

/// <summary>
/// Single-component suppress / unsuppress: the tool <c>suppress_component</c> (and its
/// <c>unsuppress_component</c> alias, which dispatches the same spec shape with
/// <see cref="ComponentSuppressSpec.Suppress"/> = <c>false</c>).
///
/// <para>
/// Suppressing deactivates a component's geometry — and the mates and in-context features that reference
/// it.
/// </para>
///
/// <para>
/// <b>Configuration-scoped suppression.</b> A write to the active configuration goes through
/// <c>IComponent2.SetSuppression2</c>. A write scoped to every configuration, or to one named
/// configuration, goes through <see cref="IAssemblyDoc.SetComponentState"/> and is read back afterwards.
/// </para>
/// </summary>
public sealed class ComponentSuppressExecutor : FeatureOperatorBase<ComponentSuppressSpec>
{
    protected override GeometricEffect ExpectedEffect => GeometricEffect.ChangesGeometry;

    protected override PreconditionResult CheckPreconditions(IModelDoc2? doc, ComponentSuppressSpec spec)
    {
        if (doc is null)
            return PreconditionResult.Fail("No SolidWorks document is currently open.", "");

        if (!DocumentContext.IsAssembly(doc))
            return PreconditionResult.Fail(
                FeatureEngineErrors.RequiresAssembly(spec.ToolName),
                "Open or activate an Assembly file (.sldasm), then retry.");

        return PreconditionResult.Ok();
    }

    protected override IOperationResult? ValidateSpec(ComponentSuppressSpec spec)
    {
        if (string.IsNullOrWhiteSpace(spec.ComponentPath))
            return OperationResult.ValidationFailed(
                "'componentPath' must be non-empty. Call list_components() to discover instance names.");

        // 'specifyConfiguration' is the one option whose target is a *name*, so it needs one. Without a
        // name there's nothing to scope to, and quietly falling back to the active configuration would
        // change something the caller didn't ask for.
        if (string.Equals(spec.ConfigurationOption, "specifyConfiguration",
            StringComparison.OrdinalIgnoreCase) &&
            string.IsNullOrWhiteSpace(spec.Configuration))
            return OperationResult.ValidationFailed(
                "'configuration' must name a configuration when configurationOption is 'specifyConfiguration'. " +
                "Call list_configurations() to see the available names.");

        return null;
    }

    protected override IOperationResult ExecuteCore(IModelDoc2 doc, ComponentSuppressSpec spec)
    {
        (IComponent2? comp, IOperationResult? notFound) = AssemblyComponentResolver.ResolveComponent(doc, spec.ComponentPath);
        if (notFound != null) return notFound;

        if (comp is null)
            return OperationResult.PreconditionFailed(
                $"Component '{spec.ComponentPath}' could not be resolved.",
                "Call list_components() for the exact instance names, then retry.");

        // Name2 is preferred for messages and read-back; the caller's path is used only when the
        // component reports no name.
        string name = comp.Name2 ?? spec.ComponentPath;
        string toolName = spec.ToolName;

        // Resolved before anything is written, so an unknown configuration fails cleanly where nothing
        // has been touched.
        IReadOnlyList<string> configNames = ReadConfigurationNames(doc);
        string? activeConfigName = ReadActiveConfigurationName(doc);

        string? requestedConfig = spec.Configuration;
        // Blank or missing names skip the existence check; ValidateSpec has already rejected a
        // blank name under specifyConfiguration.
        if (!string.IsNullOrWhiteSpace(requestedConfig))
        {
            // Matched case-insensitively, but the document's own spelling is what gets written.
            string? matched = configNames.FirstOrDefault(c => string.Equals(c, requestedConfig, StringComparison.OrdinalIgnoreCase));
            if (matched is null)
                return OperationResult.PreconditionFailed(
                    $"{toolName}: configuration '{requestedConfig}' does not exist in this assembly. " +
                    (configNames.Count > 0
                        ? $"Available configurations: {string.Join(", ", configNames)}."
                        : "No configuration names could be read from the document."),
                    "Call list_configurations() for the exact names, then retry.");
            requestedConfig = matched;
        }

        // Runs after the name check, so requestedConfig here holds the document's spelling, or
        // null when no name was given.
        ConfigTarget cfg = ResolveConfigTarget(spec.ConfigurationOption, requestedConfig, activeConfigName);

        // SetComponentState and SetSuppression2 both take the swComponentSuppressionState_e value
        // as a plain int, so the cast happens once here; unsuppress targets the resolved state.
        int targetState = spec.Suppress
            ? (int)swComponentSuppressionState_e.swComponentSuppressed
            : (int)swComponentSuppressionState_e.swComponentResolved;

        // A write scoped to every configuration or to a named one goes through IAssemblyDoc.SetComponentState,
        // the call in this API surface that takes a config option; the active configuration goes through
        // SetSuppression2.
        bool scoped = cfg.ConfigOption != (int)swInConfigurationOpts_e.swThisConfiguration;
        // The read-back is passed as a delegate so the configurations are read only when
        // SetComponentState refuses, not on every successful write.
        IOperationResult? wrote = scoped
            ? WriteScopedConfiguration(doc, comp, name, targetState, cfg, toolName, () => ReadTargetStates(doc, name, cfg, requestedConfig, configNames))
            : WriteActiveConfiguration(comp, name, targetState, toolName);
        if (wrote != null) return wrote;

        if (scoped)
        {
            // A true from SetComponentState is not trusted on its own; each requested
            // configuration is read again, and any one that disagrees turns the call into a
            // failure.
            IOperationResult? verified = VerifyScopedWrite(name, ReadTargetStates(doc, name, cfg, requestedConfig, configNames), spec.Suppress, toolName);
            if (verified != null) return verified;
        }

        string verb = spec.Suppress ? "suppressed" : "unsuppressed";
        var warnings = BuildWarnings(name, cfg, configNames, spec.Suppress);

        return new OperationResult
        {
            Success = true,
            FeatureName = name,
            FeatureCountDelta = 0,
            Warnings = warnings,
            UserFacingMessage = $"Component **{name}** has been {verb}{cfg.Note}."
        };
    }

    /// <summary>
    /// Changes the component's own suppression state in the <em>active</em> configuration only, through
    /// <c>SetSuppression2</c>, and reports that call's failure statuses.
    /// </summary>
    private static IOperationResult? WriteActiveConfiguration(IComponent2 comp, string name, int targetState, string toolName)
    {
        int status;
        try
        {
            status = comp.SetSuppression2(targetState);
        }
        catch (Exception ex)
        {
            return OperationResult.Error(
                $"SetSuppression2 threw an unexpected COM exception for '{name}': {ex.Message}.");
        }

        // Only swSuppressionChangeOk counts as success; every other status, including ones the
        // switch doesn't list, ends as a failure.
        if (status == (int)swSuppressionError_e.swSuppressionChangeOk)
            return null;

        string reason = status switch
        {
            (int)swSuppressionError_e.swBadComponent =>
                "the component object is no longer valid (it may have been affected by a configuration change since it was resolved)",
            (int)swSuppressionError_e.swBadSuppressionState =>
                "SolidWorks rejected the requested suppression state for this component",
            (int)swSuppressionError_e.swSuppressionChangeFailed =>
                "SolidWorks reported swSuppressionChangeFailed: the arguments were valid and the change still did not apply",
            _ => $"SetSuppression2 returned an unrecognized status ({status})"
        };

        // No state was written, so this is reported as a refusal rather than a partial success.
        return OperationResult.SilentFailure(
            $"{toolName} could not change the suppression state of '{name}' in the active configuration: {reason}.");
    }

    /// <summary>
    /// Changes the component's suppression through <see cref="IAssemblyDoc.SetComponentState"/>, which —
    /// unlike <c>SetSuppression2</c> — is the call in this API surface that accepts a configuration
    /// scope.
    ///
    /// <para>
    /// <c>SetComponentState</c> returns nothing but a <see cref="bool"/>: <c>true</c> means the state was
    /// set, <c>false</c> that it wasn't. So the failure report has to supply its own diagnosis — it
    /// carries the component's state after the refusal rather than a SolidWorks enum — and any doubt
    /// about whether a <c>true</c> actually changed anything is the caller's to resolve by reading back
    /// (see <see cref="VerifyScopedWrite"/>).
    /// </para>
    /// </summary>
    private static IOperationResult? WriteScopedConfiguration(
        IModelDoc2 doc, IComponent2 comp, string name, int targetState, ConfigTarget cfg, string toolName,
        Func<IReadOnlyList<ConfigurationSuppression>> readStates)
    {
        if (doc is not IAssemblyDoc assemblyDoc)
            // Not reachable through the dispatcher (the precondition has already rejected part documents).
            return OperationResult.PreconditionFailed(
                $"{toolName} could not access the assembly interface needed to scope the change{cfg.Note}.",
                "Activate the assembly document (.sldasm) and retry.");

        bool applied;
        try
        {
            applied = assemblyDoc.SetComponentState(
                targetState,
                ComEntityArray.Of(new object[] { comp }),
                cfg.ConfigOption,
                cfg.WhichConfig,
                false);
        }
        catch (Exception ex)
        {
            // The call threw rather than merely returning false — a COM fault, not a refusal.
            return OperationResult.Error(
                $"SetComponentState threw for '{name}'{cfg.Note}: {ex.Message}.");
        }

        if (applied)
            return null;

        // readStates runs only on this path, after the refusal, so the message reports the state
        // as it stands once SetComponentState has returned false.
        return OperationResult.SilentFailure(
            $"{toolName} could not change the suppression state of '{name}'{cfg.Note}: SetComponentState " +
            $"returned false and reports no reason. After the refusal it reads {Describe(readStates())}.");
    }

    /// <summary>
    /// The suppression each requested configuration reads back as — one entry for a scoped call, one per
    /// configuration for <c>allConfigurations</c> — which is what both the refusal diagnosis and the
    /// post-write verification report against.
    /// </summary>
    private static IReadOnlyList<ConfigurationSuppression> ReadTargetStates(
        IModelDoc2 doc, string name, ConfigTarget cfg, string? requestedConfig, IReadOnlyList<string> configNames)
    {
        // For allConfigurations every known name is checked; otherwise only the requested name is
        // checked, and a null name becomes "" and is then filtered out, so the list can be empty.
        IReadOnlyList<string> names = cfg.ConfigOption == (int)swInConfigurationOpts_e.swAllConfiguration
            ? configNames
            : [requestedConfig ?? ""];

        return names
            .Where(configName => !string.IsNullOrWhiteSpace(configName))
            .Select(configName => new ConfigurationSuppression(
                configName, ComponentSuppressionReader.IsComponentSuppressedIn(doc, configName, name)))
            .ToList();
    }

    /// <summary>
    /// After a write <c>SetComponentState</c> accepted, checks the suppression read back from each
    /// requested configuration. Returns <c>null</c> when every configuration reads back in the requested
    /// state; a configuration that reads back otherwise, or can't be read, is reported.
    /// </summary>
    internal static IOperationResult? VerifyScopedWrite(
        string name, IReadOnlyList<ConfigurationSuppression> after, bool suppress, string toolName)
    {
        // A null Suppressed never equals the requested bool, so an unreadable configuration counts
        // as dissent, not as agreement.
        var dissent = after.Where(state => state.Suppressed != suppress).ToList();
        // An empty list passes: when no configuration names could be read, there is nothing to
        // check and the write is taken as applied.
        if (dissent.Count == 0)
            return null;

        return OperationResult.SilentFailure(
            $"{toolName}: SetComponentState accepted the change, but '{name}' reads back as {Describe(dissent)}, " +
            $"not {(suppress ? "suppressed" : "not suppressed")}. Do NOT report this component as changed there.");
    }

    /// <summary>
    /// Each configuration's suppression as a readable diagnosis fragment, distinguishing "unreadable"
    /// from a genuine answer, so a caller sees exactly which configurations the reading came back from.
    /// </summary>
    internal static string Describe(IReadOnlyList<ConfigurationSuppression> states) =>
        string.Join(", ", states.Select(state => state.Suppressed switch
        {
            true => $"suppressed in '{state.Configuration}'",
            false => $"not suppressed in '{state.Configuration}'",
            null => $"unreadable in '{state.Configuration}'"
        }));

    /// <summary>
    /// The warnings a change carries. A suppression always warns; in addition a write that touched only
    /// the active configuration of a multi-configuration assembly says so outright, so the agent can't
    /// quietly leave some configurations out of step with the others.
    /// </summary>
    private static IReadOnlyList<string> BuildWarnings(string name, ConfigTarget cfg, IReadOnlyList<string> configNames, bool suppress)
    {
        var warnings = new List<string>();

        if (suppress)
            warnings.Add(
                $"'{name}' is now suppressed{cfg.Note} — its geometry, mates, and any in-context features " +
                "referencing it are inactive there until unsuppressed.");

        // Warns only when more than one configuration name was read; with one configuration, or
        // none readable, the active one is the whole assembly. With 3 names, the message says the
        // other 2 are unaffected.
        if (cfg.ConfigOption == (int)swInConfigurationOpts_e.swThisConfiguration && configNames.Count > 1)
            warnings.Add(
                $"Only {(cfg.ConfiguredActiveName is null ? "the active configuration" : $"configuration '{cfg.ConfiguredActiveName}'")} " +
                $"was changed. '{name}' is unaffected in this assembly's other {configNames.Count - 1} " +
                "configuration(s) — pass configurationOption 'allConfigurations', or 'specifyConfiguration' with a configuration name, to change those too.");

        return warnings;
    }

    /// <summary>
    /// Resolves the requested <c>configurationOption</c> vocabulary to SolidWorks's wire values plus the
    /// human-readable scope to report back.
    /// </summary>
    internal static ConfigTarget ResolveConfigTarget(string? configurationOption, string? configuration, string? activeConfigurationName)
    {
        // hasNamedConfiguration lets ConfigurationScope choose the option when the caller gave a
        // name but no explicit option.
        swInConfigurationOpts_e option = ConfigurationScope.ToInConfigurationOption(
            configurationOption, hasConfigurationName: !string.IsNullOrWhiteSpace(configuration));

        // Any option other than all or specify falls to the active configuration, which is
        // reported by its name when that could be read.
        return option switch
        {
            swInConfigurationOpts_e.swAllConfiguration
                => new ConfigTarget((int)option, "", " in every configuration", activeConfigurationName),
            swInConfigurationOpts_e.swSpecifyConfiguration
                => new ConfigTarget((int)option, configuration!, $" in configuration '{configuration}'", activeConfigurationName),
            _ => new ConfigTarget(
                (int)option,
                "",
                string.IsNullOrWhiteSpace(activeConfigurationName)
                    ? " in the active configuration"
                    : $" in configuration '{activeConfigurationName}'",
                activeConfigurationName)
        };
    }

    /// <summary>
    /// The assembly's configuration names — the vocabulary <c>configurationOption: "specifyConfiguration"</c>
    /// and the warning both work in. A document that can't be asked for them reads as empty rather than
    /// failing the call, so a flaky read doesn't turn an ordinary `suppress_component` into an error.
    /// </summary>
    private static IReadOnlyList<string> ReadConfigurationNames(IModelDoc2 doc)
    {
        try
        {
            // Blank names are dropped so they never appear in the list of available configurations
            // or in the read-back.
            return doc.GetConfigurationNames() is string[] names
                ? names.Where(n => !string.IsNullOrWhiteSpace(n)).ToList()
                : Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>The active configuration's name — used only to make the warning and the completion message name something real rather than "the active configuration".</summary>
    private static string? ReadActiveConfigurationName(IModelDoc2 doc)
    {
        try
        {
            string? name = doc.ConfigurationManager?.ActiveConfiguration?.Name;
            // Blank is folded to null so callers check one case for "no name".
            return string.IsNullOrWhiteSpace(name) ? null : name;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>One configuration's suppression, as <see cref="ComponentSuppressionReader"/> reports it.</summary>
    internal readonly record struct ConfigurationSuppression(string Configuration, bool? Suppressed);

    /// <summary>
    /// <paramref name="ConfigOption"/> is <c>swInConfigurationOpts_e</c>'s own wire value, and
    /// <paramref name="WhichConfig"/> the configuration name a <c>specifyConfiguration</c> call scopes to
    /// (empty otherwise).
    /// </summary>
    internal readonly record struct ConfigTarget(int ConfigOption, string WhichConfig, string Note, string? ConfiguredActiveName);
}
