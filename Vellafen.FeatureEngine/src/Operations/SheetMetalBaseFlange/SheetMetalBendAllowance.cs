using SolidWorks.Interop.sldworks;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.SheetMetalBaseFlange;

/// <summary>
/// The bend allowance a base flange is built with: SolidWorks' default when no K-factor was asked
/// for, else a custom allowance carrying that K-factor. A K-factor outside (0, 1) is refused.
/// </summary>
public static class SheetMetalBendAllowance
{
    /// <summary>The allowance type code that makes a custom allowance read its K-factor.</summary>
    private const int KFactorAllowanceType = 2;

    public sealed record Choice(object? Custom, string SourceLabel, IOperationResult? Refusal);

    public static Choice ForKFactor(IFeatureManager featureManager, double? kFactor)
    {
        if (kFactor is not { } k)
            return new Choice(null, "the bend allowance is the document's default", null);
        if (!(k > 0 && k < 1))
            return new Choice(null, "", OperationResult.ValidationFailed(
                $"kFactor must be between 0 and 1 (exclusive); got {k}. Omit it to use the document's default bend allowance."));

        ICustomBendAllowance? custom;
        try { custom = featureManager.CreateCustomBendAllowance() as ICustomBendAllowance; }
        catch (Exception) { custom = null; }
        if (custom is null)
            return new Choice(null, "", OperationResult.Error(
                "SolidWorks did not create a custom bend allowance, so the K-factor cannot be applied."));
        custom.Type = KFactorAllowanceType;
        custom.KFactor = k;
        return new Choice(custom, $"the bend allowance is a K-factor of {k.ToString(System.Globalization.CultureInfo.InvariantCulture)}", null);
    }
}
