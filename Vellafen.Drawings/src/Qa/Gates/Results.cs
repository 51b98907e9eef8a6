using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.Drawings.Qa.Gates;

/// <summary>
/// One place a gate objected: what it found, what the drawing should do
/// about it, and where.
///
/// <para>A failing finding is marked <c>Fail</c> and an unmeasured one
/// <c>Unmeasured</c>; both keep a gate from passing.</para>
/// </summary>
public sealed record GateFinding(
    string Gate,
    string Code,
    GateStatus Status,
    string Message,
    string? Sheet = null,
    string? View = null,
    IReadOnlyList<string>? Entities = null);

/// <summary>What one gate decided about a drawing.</summary>
public sealed class GateResult
{
    public GateResult(string gate, GateStatus status,
        IReadOnlyList<GateFinding> findings, string? reason = null)
    {
        Gate = gate;
        // A gate id with no entry in GateIds.Names falls back to the id itself, so Name is never
        // null.
        Name = GateIds.Names.TryGetValue(gate, out string? name) ? name : gate;
        Status = status;
        Findings = findings;
        Reason = reason;
    }

    public string Gate { get; }
    public string Name { get; }
    public GateStatus Status { get; }
    public IReadOnlyList<GateFinding> Findings { get; }
    /// <summary>Why a gate was not applicable to this drawing.</summary>
    public string? Reason { get; }

    /// <summary>The gate's verdict is its worst finding; a clean pass is <c>Pass</c>.</summary>
    public static GateResult From(string gate, IReadOnlyList<GateFinding> findings)
    {
        // Fail is checked before Unmeasured, so one failing finding decides the verdict whatever
        // else is present; an empty list yields Pass.
        GateStatus status = findings.Any(f => f.Status == GateStatus.Fail)
            ? GateStatus.Fail
            : findings.Any(f => f.Status == GateStatus.Unmeasured)
                ? GateStatus.Unmeasured
                : GateStatus.Pass;
        return new GateResult(gate, status, findings);
    }

    /// <summary>
    /// A skipped gate carries no findings, so it adds nothing to the report's counts.
    /// </summary>
    public static GateResult NotApplicable(string gate, string reason) =>
        new(gate, GateStatus.NotApplicable, System.Array.Empty<GateFinding>(), reason);
}

/// <summary>
/// A drawing's state, smaller being better: counts first, soft penalty only
/// for ties.
///
/// <para>Hard failures outrank every soft penalty, unmeasured outranks
/// blockers, and the soft penalty only breaks ties among otherwise equal
/// candidates. The order is the ranking — the numbers are not balanced
/// against one another.</para>
/// </summary>
public readonly record struct CheckScore(
    int HardFailures, int Unmeasured, int Blockers, double SoftPenalty) : IComparable<CheckScore>
{
    /// <summary>Worse means a larger count; the soft penalty breaks ties.</summary>
    public int CompareTo(CheckScore other)
    {
        // Compared strictly in order: a single extra hard failure outweighs any number of
        // unmeasured findings, blockers or soft penalty.
        int byFail = HardFailures.CompareTo(other.HardFailures);
        if (byFail != 0) return byFail;
        int byUnmeasured = Unmeasured.CompareTo(other.Unmeasured);
        if (byUnmeasured != 0) return byUnmeasured;
        int byBlockers = Blockers.CompareTo(other.Blockers);
        // SoftPenalty is reached only when all three counts are equal, so it breaks ties and
        // nothing more.
        return byBlockers != 0 ? byBlockers : SoftPenalty.CompareTo(other.SoftPenalty);
    }

    /// <summary>True when this state is worse than <paramref name="other"/>.</summary>
    public bool IsWorseThan(CheckScore other) => CompareTo(other) > 0;

    public override string ToString() =>
        $"fail={HardFailures} unmeasured={Unmeasured} blockers={Blockers} soft={SoftPenalty:0.###}";
}

/// <summary>
/// The whole report: every gate's verdict, the combined findings, and the
/// drawing's score.
/// </summary>
public sealed class CheckReport
{
    public CheckReport(IReadOnlyList<GateResult> gates)
    {
        Gates = gates;
        // Counts come from findings, not gate verdicts: a gate with three failing findings adds
        // three to HardFailures.
        List<GateFinding> all = gates.SelectMany(g => g.Findings).ToList();
        int fail = all.Count(f => f.Status == GateStatus.Fail);
        int unmeasured = all.Count(f => f.Status == GateStatus.Unmeasured);
        // Blockers and SoftPenalty are always zero here, so reports built by this constructor are
        // ranked only by failures and unmeasured findings.
        Score = new CheckScore(fail, unmeasured, Blockers: 0, SoftPenalty: 0);
    }

    public IReadOnlyList<GateResult> Gates { get; }
    public IEnumerable<GateFinding> Findings => Gates.SelectMany(g => g.Findings);
    public CheckScore Score { get; }

    /// <summary>The gates that measured something; a skipped gate is outside the verdict.</summary>
    public IEnumerable<GateResult> Applicable =>
        Gates.Where(g => g.Status != GateStatus.NotApplicable);

    /// <summary>
    /// True only when every applicable gate passes. An unmeasured gate is
    /// not a pass — silence is not a clean bill of health.
    /// </summary>
    public bool ReleaseReady =>
        Applicable.Any() && Applicable.All(g => g.Status == GateStatus.Pass);

    /// <summary>
    /// Throws when no gate has this id; gate ids are matched exactly.
    /// </summary>
    public GateResult this[string gate] => Gates.First(g => g.Gate == gate);

    /// <summary>The report with extra findings folded into a gate.</summary>
    public CheckReport With(string gate, IEnumerable<GateFinding> findings)
    {
        // Materialised once so the findings are enumerated a single time and the empty case can
        // return this report unchanged.
        List<GateFinding> added = findings.ToList();
        // The named gate's verdict is recomputed from all its findings, so a NotApplicable gate
        // given findings becomes Pass, Unmeasured or Fail and loses its reason. The score is
        // rebuilt from the new findings as well.
        return added.Count == 0 ? this
            : new CheckReport(Gates.Select(g =>
                g.Gate == gate
                    ? GateResult.From(gate, g.Findings.Concat(added).ToList())
                    : g).ToList());
    }
}
