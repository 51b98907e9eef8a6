using System.Text.Json;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SweepBoss;
using Vellafen.FeatureEngine.Serialization;

namespace Vellafen.FeatureEngine.Operations.SweepCut;

/// <summary>
/// Parses <c>create_swept_cut</c> arguments into <see cref="SweepBossSpec"/>.
/// </summary>
/// <remarks>
/// The parse is shared with the boss twin (<see cref="SweepBossInputNormalizer"/>); only
/// the tool name differs.
/// </remarks>
public static class SweepCutInputNormalizer
{
    /// <summary>
    /// Shares the boss parse, passing only this tool's name for its messages.
    /// </summary>
    public static (SweepBossSpec? Spec, OperationResult? Error) Parse(string? inputJson) =>
        SweepBossInputNormalizer.Parse(inputJson, "create_swept_cut");
}
