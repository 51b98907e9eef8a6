using System;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>Declarative description of a managed nudge's firing policy; carries no per-host state (that lives in
/// <see cref="NudgeSlot"/>) — each PropertyManager-page nudge defines its own window / rate budget, lifetime budget
/// (<c>LifetimeMaxFires</c>) and <c>ResetsOnProgress</c>, firing policy (<see cref="ShouldFire"/>) and message
/// (<see cref="BuildMessage"/>) directly; the arbitrator checks the shared policy, then calls <see cref="BuildMessage"/> and
/// records the fire when this nudge wins an auction — see <see cref="NudgeRegistry"/>. The PropertyManager-page lifecycle nudges are the sole
/// consumer of this (<see cref="NudgeBid.FromConfig"/>) path.
///
/// <para>
/// The firing policy and message are fixed delegates: each nudge pairs them at construction.
/// </para></summary>
public sealed record NudgeConfig(string Name,
                                 int MaxFiresPerWindow,
                                 Func<NudgeEvalContext, bool> ShouldFire,
                                 Func<NudgeEvalContext, int, string> BuildMessage,
                                 NudgeIntent Intent,
                                 int LifetimeMaxFires = int.MaxValue,
                                 bool ResetsOnProgress = false);
