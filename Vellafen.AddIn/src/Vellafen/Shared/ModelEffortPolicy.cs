using System;
using System.Collections.Generic;

namespace Vellafen.Shared;

/// <summary>
/// The reasoning-effort rungs a row and a hop may name, weakest first, and the rules that place
/// an effort between a row's declared floor and ceiling.
/// </summary>
public static class ModelEffortPolicy
{
    /// <summary>The rung that turns reasoning off.</summary>
    public const string Off = "off";

    /// <summary>The rungs a model reasons at, weakest first.</summary>
    public static IReadOnlyList<string> Ladder { get; } = ["low", "medium", "high", "max"];

    /// <summary>The rungs a bound or a per-hop override may name: off, then the ladder.</summary>
    public static IReadOnlyList<string> Bounds { get; } = [Off, .. Ladder];

    /// <summary>The position of the effort among <see cref="Bounds"/>; -1 when it names none.</summary>
    public static int BoundRank(string? effort) => IndexIn(Bounds, effort);

    /// <summary>The position of the effort on the <see cref="Ladder"/>; -1 when it names no rung.</summary>
    public static int Rank(string? effort) => IndexIn(Ladder, effort);

    /// <summary>True when the effort asks for no reasoning: none named, or "off".</summary>
    public static bool IsOff(string? effort) =>
        string.IsNullOrWhiteSpace(effort) || string.Equals(effort, Off, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when the effort is written into the request: a rung the model reasons at. An effort
    /// that is off, or names no rung, is left for the provider's default.
    /// </summary>
    public static bool ReachesTheWire(ModelProtocol protocol, string? effort, bool sendsTools) =>
        !IsOff(effort) && Rank(effort) >= 0;

    /// <summary>
    /// The output budget of a reasoning turn: the whole budget, since reasoning tokens are spent
    /// out of it. A speculative resend keeps the same budget so its prefix matches the turn's.
    /// </summary>
    public static int OutputTokensFor(int budget, string reasoningRung, bool speculative) => budget;

    /// <summary>
    /// The effort clamped between the row's declared floor and ceiling; null stays null (the
    /// row's default).
    /// </summary>
    public static string? Within(ModelCapabilities capabilities, string? effort)
    {
        ArgumentNullException.ThrowIfNull(capabilities);
        var rank = BoundRank(effort);
        if (rank < 0)
        {
            return effort is null ? null : capabilities.EffortFloor;
        }
        var floor = BoundRank(capabilities.EffortFloor);
        var ceiling = BoundRank(capabilities.EffortCeiling);
        if (floor >= 0 && rank < floor) return Bounds[floor];
        if (ceiling >= 0 && rank > ceiling) return Bounds[ceiling];
        return Bounds[rank];
    }

    private static int IndexIn(IReadOnlyList<string> rungs, string? effort)
    {
        if (effort is null) return -1;
        for (int i = 0; i < rungs.Count; i++)
        {
            if (string.Equals(rungs[i], effort.Trim(), StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }
}
