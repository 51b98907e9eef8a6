using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.LoftBoss;

namespace Vellafen.FeatureEngine.Operations.LoftCut;

/// <summary>
/// <see cref="LoftBossInputNormalizer"/> pins the tool name into the error messages;
/// feeding it <c>create_lofted_cut</c> keeps them that way.
/// </summary>
public static class LoftCutInputNormalizer
{
    /// <summary>
    /// Delegates with the cut's own tool name, so every validation message names create_lofted_cut
    /// rather than create_loft.
    /// </summary>
    public static (LoftBossSpec? spec, OperationResult? failure) Parse(string inputJson)
    {
        return LoftBossInputNormalizer.Parse(inputJson, "create_lofted_cut");
    }
}
