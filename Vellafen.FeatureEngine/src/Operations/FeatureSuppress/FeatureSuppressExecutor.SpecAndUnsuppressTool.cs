namespace Vellafen.FeatureEngine.Operations.FeatureSuppress;

using System.Text.Json;
using System.Text.Json.Serialization;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.sldworks;

/// <summary>Spec for suppress_feature / unsuppress_feature.</summary>
public sealed class FeatureSuppressSpec : IComponentScopedSpec, IFeatureTargetedSpec
{
    /// <summary>
    /// Lets the shared feature-targeted plumbing read the name without this spec exposing a second
    /// public property.
    /// </summary>
    string IFeatureTargetedSpec.TargetFeatureName => FeatureName;

    [JsonPropertyName("featureName")]
    public string FeatureName { get; init; } = "";

    /// <summary>
    /// Defaults to the active configuration; configName is only meaningful alongside a non-default
    /// option.
    /// </summary>
    [JsonPropertyName("configOption")]
    public string ConfigOption { get; init; } = "thisConfiguration";

    [JsonPropertyName("configName")]
    public string? ConfigName { get; init; }

    /// <summary>False for the unsuppress tool. Single instance per direction keeps the
    /// tool descriptor stateless — the verb is baked into the registered Instance.</summary>
    [JsonIgnore]
    public bool Suppress { get; init; } = true;

    /// <summary>When true, dependent features must ALSO be unsuppressed (default false).</summary>
    [JsonPropertyName("unsuppressDependents")]
    public bool UnsuppressDependents { get; init; }

    /// <summary>Optional component routing. Echoed here so the executor's success message names the component.</summary>
    [JsonPropertyName("componentPath")]
    public string? ComponentPath { get; init; }
}

/// <summary>
/// Unsuppress entry point. Shares FeatureSuppressSpec and FeatureSuppressExecutor with the suppress
/// tool; only the direction flag differs.
/// </summary>
public sealed class FeatureUnsuppressFeatureTool : NativeFeatureTool<FeatureSuppressSpec>
{
    /// <summary>
    /// Private constructor so the registry only ever sees the single Instance.
    /// </summary>
    private FeatureUnsuppressFeatureTool() { }
    public static readonly FeatureUnsuppressFeatureTool Instance = new();

    public override string Name => "unsuppress_feature";
    public override NativeToolContract Contract => FeatureSuppressContracts.UnsuppressFeature;

    protected override (FeatureSuppressSpec?, IOperationResult?) Parse(string inputJson)
    {
        // suppress: false fixes the verb for this tool, since Suppress is JsonIgnore'd and cannot
        // come from the caller's JSON.
        var (spec, err) = FeatureSuppressInputNormalizer.Parse(inputJson, suppress: false);
        return (spec, err);
    }
    protected override IOperationResult Execute(IModelDoc2 doc, FeatureSuppressSpec spec)
        => new FeatureSuppressExecutor().Execute(doc, spec);
}
