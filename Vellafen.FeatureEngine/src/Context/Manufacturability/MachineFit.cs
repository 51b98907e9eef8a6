using Vellafen.Shared;

namespace Vellafen.FeatureEngine.Context.Manufacturability;

/// <summary>
/// One machine's verdict on a part — whether it fits, and the exact numbers when it does not.
/// </summary>
/// <param name="Machine">The machine's name, as declared.</param>
/// <param name="Fits">Whether the part fits in SOME orientation.</param>
/// <param name="Detail">The comparison, never a bare verdict.</param>
public readonly record struct MachineFit(string Machine, bool Fits, string Detail);

/// <summary>
/// Whether a part's axis-aligned bounding box fits each declared machine's travel ENVELOPE —
/// one verdict per machine, armed only when the caller declared machines and the real part extents.
/// </summary>
public static class MachineFitRule
{
    /// <summary>
    /// Fit for every machine, each compared against EVERY orientation: the part's three extents
    /// sorted ascending against each machine's travel sorted ascending. "Fits in any orientation"
    /// is exactly that pairing — the part's longest side against the machine's longest travel —
    /// so an orientation the machine cannot use is never reported as a misfit.
    /// </summary>
    public static IReadOnlyList<MachineFit> Evaluate(double[]? partExtentsMm,
        IReadOnlyList<Machine> machines)
    {
        // Anything but three positive extents, or no machines, gives no verdicts at all rather
        // than a misfit.
        if (partExtentsMm is not { Length: 3 } || partExtentsMm.Any(e => e <= 0) || machines.Count == 0)
            return Array.Empty<MachineFit>();
        // Sorting the part's extents ascending pairs its smallest with the machine's smallest
        // travel; this is assumed to be the order TravelSorted uses.
        var part = partExtentsMm.OrderBy(e => e).ToArray();
        return machines.Select(machine => Fit(part, machine)).ToArray();
    }

    private static MachineFit Fit(double[] partSorted, Machine machine)
    {
        var travel = machine.TravelSorted;
        // Each pairing that exceeds travel is listed with its numbers; e.g. part 50×80×900 against
        // travel 300×400×800 gives "900.0 mm over 800.0 mm".
        var over = new[] { 0, 1, 2 }.Where(i => partSorted[i] > travel[i])
            .Select(i => $"{partSorted[i]:F1} mm over {travel[i]:F1} mm").ToArray();
        if (over.Length > 0)
        {
            return new MachineFit(machine.Name, false,
                $"does not fit in ANY orientation — {string.Join(", ", over)}. " +
                $"Part {Describe(partSorted)}, travel {Describe(travel)}.");
        }
        return new MachineFit(machine.Name, true,
            "fits in any orientation: " + Describe(partSorted) + " within " + Describe(travel));
    }

    /// <summary>A set of extents as a measurement string.</summary>
    public static string Describe(double[] sorted) =>
        string.Join(" x ", sorted.Select(value => Vellafen.Shared.NumberTokens.Text(value, "F1"))) + " mm";

    /// <summary>True when at least one declared machine can make this part at all.</summary>
    public static bool FitsSomewhere(IReadOnlyList<MachineFit> fits) => fits.Count > 0 && fits.Any(fit => fit.Fits);
}
