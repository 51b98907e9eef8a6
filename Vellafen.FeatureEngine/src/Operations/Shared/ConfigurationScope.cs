using Vellafen.FeatureEngine.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.Shared;

/// <summary>
/// The vocabulary for which configuration a change is made in.
///
/// <para>The answer has three forms. <c>thisConfiguration</c> is the one that is
/// active. <c>allConfigurations</c> applies the change in every configuration.
/// <c>specifyConfiguration</c> requires the configuration's name.</para>
/// </summary>
public static class ConfigurationScope
{
    /// <summary>The configuration that is active when the change is made.</summary>
    public const string ThisConfiguration = "thisConfiguration";

    /// <summary>Every configuration of the document.</summary>
    public const string AllConfigurations = "allConfigurations";

    /// <summary>A configuration named by <c>configurationName</c>.</summary>
    public const string SpecifyConfiguration = "specifyConfiguration";

    /// <summary>
    /// The <see cref="swInConfigurationOpts_e"/> flag for a normalised scope.
    /// </summary>
    public static swInConfigurationOpts_e ToInConfigurationOption(string option, bool hasConfigurationName)
    {
        // Comparison ignores case, but callers are expected to pass the canonical output of
        // Normalise.
        if (string.Equals(option, AllConfigurations, StringComparison.OrdinalIgnoreCase))
        {
            return swInConfigurationOpts_e.swAllConfiguration;
        }

        // Without a name the specify flag is not returned; the call falls through to the active
        // configuration instead.
        if (string.Equals(option, SpecifyConfiguration, StringComparison.OrdinalIgnoreCase) && hasConfigurationName)
        {
            return swInConfigurationOpts_e.swSpecifyConfiguration;
        }

        // thisConfiguration — or specifyConfiguration with no name, which should
        // never reach a write because Normalise fails it first.
        return swInConfigurationOpts_e.swThisConfiguration;
    }

    /// <summary>
    /// Canonicalises a configuration scope argument.
    ///
    /// <para>An absent option means <c>specifyConfiguration</c> when a name was passed
    /// and <c>thisConfiguration</c> otherwise. A given option is matched against the
    /// known spellings; one that matches none is read the same way as an absent
    /// option.</para>
    /// </summary>
    /// <returns>
    /// The canonical option and no failure, or an empty option and a failure when
    /// the call cannot be made — <c>specifyConfiguration</c> with no name. The empty
    /// string and <c>null</c> are the same answer, and both are an omission.
    /// </returns>
    public static (string Option, OperationResult? Failure) Normalise(
        string toolName,
        string? rawOption,
        string? configurationName,
        string optionField,
        string nameField,
        string exampleConfiguration)
    {
        // A name of only whitespace counts as no name.
        var hasName = !string.IsNullOrWhiteSpace(configurationName);

        // Blank or whitespace-only options are an omission, same as null.
        if (string.IsNullOrWhiteSpace(rawOption))
        {
            // An omitted option is not ignored when a name was passed.
            return (hasName ? SpecifyConfiguration : ThisConfiguration, null);
        }

        static string Squash(string value)
        {
            // Spaces and underscores are removed and case folded, so "All_Configurations", "all
            // configurations" and "allConfigurations" all squash to "allconfigurations".
            return value.Trim().Replace(" ", "").Replace("_", "").ToLowerInvariant();
        }

        // An unknown spelling is not an error: it is read as if omitted, so the presence of a name
        // decides the scope.
        var canonical = Squash(rawOption) switch
        {
            "thisconfiguration" or "current" or "this" or "activeconfiguration" or "active"
                => ThisConfiguration,
            "allconfigurations" or "all" or "allconfigs" or "everyconfiguration"
                => AllConfigurations,
            "specifyconfiguration" or "namedconfiguration" or "specifyconfig" or "specify" or "specified" or "specificconfiguration"
                => SpecifyConfiguration,
            _ => hasName ? SpecifyConfiguration : ThisConfiguration,
        };

        // Only reachable from an explicit specify spelling, because the fallback arm never yields
        // specify without a name.
        if (canonical == SpecifyConfiguration && !hasName)
        {
            // The empty option signals failure; callers should check Failure before using Option.
            return (
                "",
                OperationResult.ValidationFailed(
                    $"{toolName} was given {optionField} '{SpecifyConfiguration}' without a '{nameField}'. " +
                    $"Pass the configuration to change " +
                    $"(e.g. {{\"{optionField}\":\"{SpecifyConfiguration}\",\"{nameField}\":\"{exampleConfiguration}\"}}), " +
                    $"or use '{ThisConfiguration}' for the active one / '{AllConfigurations}' for every one. " +
                    "Call list_configurations() to see the available names."));
        }

        return (canonical, null);
    }
}
