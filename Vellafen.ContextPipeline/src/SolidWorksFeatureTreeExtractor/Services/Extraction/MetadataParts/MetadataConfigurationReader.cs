/*
 * Reads a SolidWorks document's configurations into a MetadataModel: the active configuration
 * name, the list of configuration names, and one ConfigurationDetailModel per name holding
 * suppressed features and, for parts, dimension overrides. ExtractConfigurationDetails reads
 * metadata.Configurations and metadata.ActiveConfiguration, so ExtractConfigurationNames has to
 * run on the same model first. Suppression results are matched to configurations by position,
 * because the details list is built in the same order as the name list. The public methods catch
 * exceptions and fall back to null or empty lists instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.MetadataParts;

/// <summary>
///     Active configuration name, configuration list, per-configuration details,
///     and per-configuration suppression lifted off <see cref="MetadataExtractor" />.
/// </summary>
internal static class MetadataConfigurationReader
{
    public static string ReadActiveConfigurationName(IModelDoc2 doc)
    {
        try
        {
            var cfgMgr = ComReleaseScope.Own(doc.ConfigurationManager);
            // Returns null when the manager is null or when the active name cannot be read or is
            // empty.
            return cfgMgr is not null ? ActiveConfigurationName(cfgMgr) : null;
        }
        catch
        {
            return null;
        }
    }

    public static void ExtractConfigurationNames(IModelDoc2 doc, MetadataModel metadata)
    {
        try
        {
            var cfgMgr = ComReleaseScope.Own(doc.ConfigurationManager);
            if (cfgMgr is null)
                return;

            var activeName = ActiveConfigurationName(cfgMgr);
            if (activeName is not null)
                metadata.ActiveConfiguration = activeName;

            string[] configNames = null;
            // The configuration manager is only asked when the call on the document throws. A null
            // or non-array result from the document does not trigger the second attempt.
            try
            {
                configNames = ComInteropHelpers.SafeInvokeObject(doc, "GetConfigurationNames") as string[];
            }
            catch
            {
                try
                {
                    configNames = ComInteropHelpers.SafeInvokeObject(cfgMgr, "GetConfigurationNames") as string[];
                }
                catch
                {
                }
            }

            // A result that is not a string array also ends up here as null, so it becomes an
            // empty list.
            metadata.Configurations = configNames is null ? [] : configNames.ToList();
        }
        catch
        {
            metadata.Configurations = [];
        }
    }

    private static string ActiveConfigurationName(object cfgMgr)
    {
        try
        {
            var cfg = ComInteropHelpers.SafeInvokeObject(cfgMgr, "ActiveConfiguration");
            // An empty name is treated like a missing one, so callers never see an empty string as
            // the active configuration.
            return cfg is not null
                ? ComInteropHelpers.SafeInvokeObject(cfg, "Name") as string is { Length: > 0 } name
                    ? name
                    : null
                : null;
        }
        catch
        {
            return null;
        }
    }

    public static void ExtractConfigurationDetails(IModelDoc2 doc, MetadataModel metadata)
    {
        try
        {
            var configNames = metadata.Configurations;
            // Without names there is nothing to match suppressions against, so the details list is
            // reset to empty.
            if (configNames is null || configNames.Count == 0)
            {
                metadata.ConfigurationDetails = [];
                return;
            }

            var activeConfigName = metadata.ActiveConfiguration;
            // IsActive uses exact string equality. If ActiveConfiguration is null, no detail is
            // active and the dimension-override step is skipped.
            var details = configNames.Select(name => new ConfigurationDetailModel
            {
                Name = name,
                IsActive = name == activeConfigName,
                FeatureSuppressions = [],
                DimensionOverrides = []
            }).ToList();

            // The details are published before the feature walk. A later exception still replaces
            // them with an empty list in the catch below.
            metadata.ConfigurationDetails = details;

            // Passes the names as a new array. Index i of the suppression results refers to
            // configNames[i] and therefore to details[i].
            ExtractSuppressedFeaturesPerConfiguration(doc, [..configNames], details);

            // Extract dimension overrides only for active configuration (configuration-specific dimension values).
            var activeConfigDetail = details.FirstOrDefault(d => d.IsActive);
            if (activeConfigDetail is not null)
                ExtractDimensionOverridesForActiveConfiguration(doc, activeConfigDetail);
        }
        catch
        {
            // Any failure discards partial details rather than leaving a half-filled list.
            metadata.ConfigurationDetails = [];
        }
    }

    /// <summary>
    ///     Walks the Feature Manager tree once and records which features are suppressed per configuration.
    ///     The cross-configuration probe is tried first; when it yields nothing, only the active
    ///     configuration's suppression state is recorded.
    /// </summary>
    private static void ExtractSuppressedFeaturesPerConfiguration(
        IModelDoc2 doc,
        string[] configNames,
        List<ConfigurationDetailModel> details)
    {
        IFeature feature;
        try
        {
            // If the first feature cannot be fetched, no suppressions are recorded at all.
            feature = ComReleaseScope.Own(doc.FirstFeature()) as IFeature;
        }
        catch
        {
            return;
        }

        while (feature is not null)
        {
            try
            {
                // A null from the cross-configuration probe falls back to a mask with only the
                // active entry set. For example, with three configurations, the second one active
                // and the feature suppressed, the mask is [false, true, false].
                var suppressions = ComInteropHelpers.TryFeatureIsSuppressedInConfigurations(feature, configNames) ??
                                   ReadSuppressionInActiveConfigurationOnly(feature, details);
                if (suppressions is not null && suppressions.Any(s => s))
                {
                    var featureName = ReadFeatureName(feature);
                    // The loop is bounded by both lengths, so a shorter suppression array leaves
                    // the later configurations unmarked. The name is read only when at least one
                    // flag is set.
                    for (var ci = 0; ci < details.Count && ci < suppressions.Length; ci++)
                        if (suppressions[ci])
                            details[ci].FeatureSuppressions.Add(new FeatureSuppressionModel { FeatureName = featureName });
                }
            }
            catch
            {
                // Suppression not readable for this feature; skip it rather than fail the walk.
            }

            try
            {
                // If advancing throws, the walk stops and keeps what it has recorded so far.
                feature = ComReleaseScope.Own(feature.GetNextFeature()) as IFeature;
            }
            catch
            {
                break;
            }
        }
    }

    private static bool[] ReadSuppressionInActiveConfigurationOnly(
        IFeature feature,
        List<ConfigurationDetailModel> details)
    {
        var suppressed = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
        // Null means the state is unknown, so the caller skips this feature instead of recording
        // it as unsuppressed.
        if (!suppressed.HasValue)
            return null;
        return details.Select(d => d.IsActive && suppressed.Value).ToArray();
    }

    private static string ReadFeatureName(IFeature feature)
    {
        try
        {
            // A null name or a failed read yields an empty string, so a suppression entry is still
            // added.
            return feature.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    private static void ExtractDimensionOverridesForActiveConfiguration(IModelDoc2 doc,
        ConfigurationDetailModel configDetail)
    {
        try
        {
            // Only part documents are scanned, so assemblies and drawings get no dimension
            // overrides.
            if (doc is not IPartDoc)
                return;

            var equationMgr = ComReleaseScope.Own(doc.GetEquationMgr());
            if (equationMgr is null)
                return;

            var equationCount = equationMgr.GetCount();
            for (var i = 0; i < equationCount; i++)
                try
                {
                    var expression = equationMgr.get_Equation(i);
                    if (string.IsNullOrEmpty(expression))
                        continue;

                    // Split always yields at least one element, so lhs is the text before the
                    // first '=', trimmed but with any quotes kept.
                    var parts = expression.Split('=');
                    if (parts.Length >= 1)
                    {
                        var lhs = parts[0].Trim();

                        // Read this equation's value for the active configuration.
                        try
                        {
                            var value =
                                ComInteropHelpers.SafeInvokeObject(equationMgr, "Value", i);
                            // The evaluated Value is recorded only when the expression has no '='
                            // or its right side is a single number without spaces. For example, a
                            // right side of 25 is kept, while D2@Sketch1 * 2 contains spaces and
                            // is skipped.
                            if (value is not null && NumberTokens.TryRead(value.ToString(), out var doubleValue))
                                if (!expression.Contains("=") || // Constant dimension
                                    (parts.Length == 2 && !parts[1].Trim().Contains(" ") && // Constant value
                                     NumberTokens.TryRead(parts[1].Trim(), out _))) // Parsed as number
                                    configDetail.DimensionOverrides.Add(new DimensionOverrideModel
                                    {
                                        DimensionName = lhs,
                                        Value = doubleValue
                                    });
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                }
        }
        catch
        {
        }
    }
}
