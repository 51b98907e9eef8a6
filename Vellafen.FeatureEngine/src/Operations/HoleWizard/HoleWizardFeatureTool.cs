/*
 * Exposes the hole-wizard feature as one shared native tool: the input normalizer turns the JSON
 * input into a spec, which is normalized again and passed to a new executor along with the model
 * document.
 */
using System;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;

namespace Vellafen.FeatureEngine.Operations.HoleWizard;

public sealed class HoleWizardFeatureTool : NativeFeatureTool<HoleWizardSpec>
{
    /// <summary>
    /// The private constructor leaves this field as the only instance.
    /// </summary>
    public static readonly HoleWizardFeatureTool Instance = new();
    private HoleWizardFeatureTool() { }

    public override string Name => "create_hole_wizard";
    public override NativeToolContract Contract => HoleWizardContracts.CreateHoleWizard;

    protected override (HoleWizardSpec Spec, IOperationResult Error) Parse(string inputJson)
    {
        var (spec, failed) = HoleWizardInputNormalizer.Parse(inputJson);
        // The casts convert the normalizer's tuple elements to the types the base class expects.
        return ((HoleWizardSpec)spec, (IOperationResult)failed);
    }

    protected override IOperationResult Execute(SolidWorks.Interop.sldworks.IModelDoc2 doc, HoleWizardSpec spec)
    {
        var normalized = HoleWizardSpecNormalizer.Normalize(spec);
        var executor = new HoleWizardExecutor();
        return executor.Execute(doc, normalized);
    }
}
