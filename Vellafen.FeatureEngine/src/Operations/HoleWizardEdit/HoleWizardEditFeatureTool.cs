/*
 * Exposes edit_hole_wizard as a singleton NativeFeatureTool whose contract is
 * HoleWizardEditContracts.EditHoleWizard. Parse hands the raw JSON to
 * HoleWizardEditInputNormalizer and returns its spec-or-error pair unchanged, and Execute builds a
 * new HoleWizardEditExecutor on each call and runs it against the given document and spec.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.Shared;
using Vellafen.FeatureEngine.Serialization;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.HoleWizardEdit;

/// <summary>
/// In-place edit of an existing Hole Wizard hole — size, diameter, depth,
/// end condition — instead of deleting and recreating it.
/// </summary>
public sealed class HoleWizardEditFeatureTool : NativeFeatureTool<HoleWizardEditSpec>
{
    public static readonly HoleWizardEditFeatureTool Instance = new();

    /// <summary>
    /// The private constructor makes Instance the only object of this tool.
    /// </summary>
    private HoleWizardEditFeatureTool() { }

    public override string Name => "edit_hole_wizard";
    public override NativeToolContract Contract => HoleWizardEditContracts.EditHoleWizard;

    protected override (HoleWizardEditSpec? Spec, IOperationResult? Error) Parse(string inputJson)
    {
        var (spec, error) = HoleWizardEditInputNormalizer.Parse(inputJson);
        return (spec, error);
    }

    protected override IOperationResult Execute(IModelDoc2 doc, HoleWizardEditSpec spec) =>
        new HoleWizardEditExecutor().Execute(doc, spec);
}
