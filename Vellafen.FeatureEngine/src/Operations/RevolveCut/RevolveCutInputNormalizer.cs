/*
 * Entry points for cut input: Parse hands the JSON to the shared revolve parser with the Cut
 * variant, and Keys exposes the field names the cut vocabulary accepts.
 */
using System.Collections.Frozen;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.RevolveCut;

public static class RevolveCutInputNormalizer
{
    public static (RevolveSpec? Spec, OperationResult? Failure) Parse(string inputJson)
        => RevolveInputParser.Parse(inputJson, RevolveVariant.Cut);

    public static readonly IReadOnlySet<string> Keys =
        RevolveInputVocabulary.KeysFor(RevolveVariant.Cut);
}
