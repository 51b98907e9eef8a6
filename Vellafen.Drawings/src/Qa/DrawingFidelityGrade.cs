/*
 * Holds a drawing's grade: how many checks ran, how many passed, and the failed findings.
 */
using Vellafen.Drawings.Contracts;
namespace Vellafen.Drawings.Qa;
public sealed record DrawingFidelityGrade(
    int Checked,
    int Passed,
    IReadOnlyList<FidelityFinding> Findings)
{
    /// <summary>
    /// Only blocking findings stop release, so an empty list or advisory-only findings counts as
    /// ready.
    /// </summary>
    public bool ReleaseReady => Findings.All(static f => !f.Blocking);
    /// <summary>
    /// Zero checks scores 0.0 rather than dividing by zero; for example, 3 passed of 4 gives 0.75.
    /// </summary>
    public double Score => Checked == 0 ? 0.0 : (double)Passed / Checked;
}
