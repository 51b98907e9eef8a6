/*
 * Any input string yields an empty spec and no failure, and the JSON is never read.
 */
using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;

namespace Vellafen.FeatureEngine.Operations.RevertBuild;

public sealed class RevertBuildSpec { }

public static class RevertBuildInputNormalizer
{
    public static (RevertBuildSpec? spec, OperationResult? failure) Parse(string inputJson)
    {
        return (new RevertBuildSpec(), null);
    }
}
