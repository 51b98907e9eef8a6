/*
 * Turns an extracted requirement into a first-cut design proposal and renders it as Markdown.
 * Compose resolves a material, then, when a design force is known, sizes a drive, shaft, bearing
 * and bolt group in that order through PreliminarySizing, recording each defaulted input as an
 * assumption. Without a force it leaves the component list empty and asks for the load. Open
 * questions are gathered in both cases. RenderMarkdown reads only the finished proposal and uses
 * IsGrounded to choose between the sizing section and the not-enough-data line.
 */
using System.Text;

namespace Vellafen.FeatureEngine.DesignReasoning;

/// <summary>
/// Builds a grounded first-cut proposal from an <see cref="ExtractedRequirement"/>: concrete
/// component sizing where the load is known, explicit assumptions where it isn't, and a list
/// of the open questions that must be answered before the geometry can be trusted.
///
/// Nothing in here may invent a number. A figure with no input upstream is either omitted or
/// declared in <see cref="DesignProposal.Assumptions"/> — never presented as a requirement.
/// </summary>
/// <remarks>
/// Defaults used when a value was not supplied:
/// <list type="bullet">
///   <item>Reach = 300 mm — worst-case arm horizontal.</item>
///   <item>Joint speed = 30 rpm.</item>
///   <item>Bearing life = 20 000 h.</item>
///   <item>Safety factors = 1.5 drive, 2.0 structural.</item>
/// </list>
/// </remarks>
public static class DesignProposalComposer
{
    /// <summary>
    /// Fallbacks for inputs the requirement may lack; each one used is also written into the
    /// assumptions, so the figure is never shown as a requirement.
    /// </summary>
    private const double DefaultReachMm = 300;
    private const double DefaultJointRpm = 30;
    private const double DefaultBearingLifeHours = 20_000;
    private const double DefaultDriveSafetyFactor = 1.5;
    private const double DefaultStructuralSafetyFactor = 2.0;

    /// <summary>
    /// A non-null materialHintOverride replaces the requirement's hint for the material lookup, but
    /// the preferred-material question below still checks only req.MaterialHint.
    /// </summary>
    public static DesignProposal Compose(ExtractedRequirement req, string? materialHintOverride = null)
    {
        string hint = materialHintOverride ?? req.MaterialHint;
        bool resolved = MaterialLibrary.TryResolve(hint, out MaterialGrade mat);

        var components = new List<ProposedComponent>();
        var assumptions = new List<string>();

        // When the hint does not resolve, sizing still goes ahead with the grade TryResolve left
        // in mat; this note names that grade and lists MaterialLibrary.All so the operator can
        // choose.
        if (!resolved)
            assumptions.Add($"No property data for '{hint}' — every number below is sized against {mat.Name} instead. Give yield strength, modulus and density for it, or pick one of: {string.Join(", ", MaterialLibrary.All.Select(g => g.Name))}.");

        var openQuestions = new List<string>();

        double? f = req.EffectiveForceN;
        // Focus is the first domain noun, or 'mechanism' when there are none; with focus 'arm' and
        // a 5 kg payload the title reads 'Preliminary design concept — arm (5 kg payload)'.
        string focus = req.DomainNouns.FirstOrDefault() ?? "mechanism";
        string title = "Preliminary design concept — " + focus + (req.PayloadKg is { } kgT ? $" ({kgT:F0} kg payload)" : "");

        // f is the same value IsGrounded tests, so an empty component list and the not-enough-data
        // rendering always go together.
        if (f != null)
        {
            // Component 0 — joint drive.
            double reach = req.ReachMm ?? DefaultReachMm;
            if (req.ReachMm == null) assumptions.Add($"Reach/lever arm not given — assumed {DefaultReachMm:F0} mm (worst case: arm horizontal).");
            if (req.PayloadKg != null && req.ForceN == null)
                assumptions.Add($"Design force from payload: {req.PayloadKg:F0} kg × g = {f:F0} N (static; no dynamic/impact factor).");

            // This step must run before the shaft, whose torsion input is this result's
            // RequiredTorqueNm; the shaft's bending moment is the same force acting at the full
            // reach.
            var torque = PreliminarySizing.RequiredDriveTorque(f.Value, reach, DefaultDriveSafetyFactor);
            components.Add(new ProposedComponent("Joint actuator / gearbox", "drive", torque.Summary, torque.Assumptions));

            // Component 1 — output/axis shaft.
            var shaft = PreliminarySizing.SizeShaftForBendingAndTorsion(
                bendingMomentNm: f.Value * PreliminarySizing.MmToM(reach),
                torqueNm: torque.RequiredTorqueNm,
                material: mat, safetyFactor: DefaultStructuralSafetyFactor);
            components.Add(new ProposedComponent("Output shaft / axis pin", "rotating structural", shaft.Summary, shaft.Assumptions));

            // Component 2 — support bearing.
            double rpm = req.Rpm ?? DefaultJointRpm;
            if (req.Rpm == null) assumptions.Add($"Joint speed not given — assumed {DefaultJointRpm:F0} rpm for bearing life.");
            // The life target is always DefaultBearingLifeHours here; the whole design force is
            // applied as the radial load.
            var bearing = PreliminarySizing.SizeBearingForRadialLoad(f.Value, DefaultBearingLifeHours, rpm, false);
            components.Add(new ProposedComponent("Support bearing", "rotation", bearing.Summary, bearing.Assumptions));

            // Component 3 — mounting bolts.
            var bolts = PreliminarySizing.SizeBoltGroupForShear(f.Value, DefaultStructuralSafetyFactor, "8.8", 4, "M4");
            components.Add(new ProposedComponent("Mounting bolt group", "fastening", bolts.Summary, bolts.Assumptions));
        }
        else
        {
            openQuestions.Add("What load must it carry / grip / move (in kg or N)? Sizing cannot start without it.");
        }

        // Reach and speed questions are asked even when sizing ran, because the defaults above
        // were used in their place.
        if (req.ReachMm == null) openQuestions.Add("What is the reach / lever arm / working envelope (mm)?");
        if (req.Rpm == null) openQuestions.Add("What speed or cycle rate is required (rpm, or cycles/min)?");
        // Contains is a case-sensitive substring test, so the axes question appears for any focus
        // noun containing 'arm'.
        if (req.AxisCount == null && focus.Contains("arm")) openQuestions.Add("How many axes / degrees of freedom?");
        openQuestions.Add("Duty cycle and required service life (hours or cycles)?");
        openQuestions.Add("Precision / repeatability target (mm)?");
        openQuestions.Add("Operating environment (temperature, dust, wash-down, corrosion)?");
        openQuestions.Add("Mounting orientation and interface to the existing machine?");
        if (req.MaterialHint == null) openQuestions.Add($"Preferred material? (defaulted to {mat.Name} for this estimate.)");

        // This is appended last in every case, so Assumptions is never empty and this caveat
        // always ends the list.
        assumptions.Add("First-order textbook estimates for a STARTING geometry — not a substitute for detailed stress/fatigue analysis or FEA.");

        string next = f != null
            ? "Refine the answers above, then switch to Agent mode to model the first component (e.g. the mounting bracket or output shaft) from these numbers."
            : "Provide the load (kg or N) so the AI can size the components, then iterate.";

        return new DesignProposal(
            Title: title,
            Requirement: req,
            Material: mat,
            Components: components,
            Assumptions: assumptions,
            OpenQuestions: openQuestions,
            NextStep: next);
    }

    public static string RenderMarkdown(DesignProposal p)
    {
        var sb = new StringBuilder();
        sb.Append("## ").Append(p.Title).Append('\n');
        sb.Append('\n');

        // IsGrounded only chooses between the component list and the placeholder line;
        // assumptions, questions and the next step are written in both cases.
        if (p.IsGrounded)
        {
            // Be explicit about the basis so the operator can't mistake these for a
            // finished design the Agent already built.
            sb.Append("**First-cut component sizing** (material: ").Append(p.Material.Name).Append(")").Append('\n');
            sb.Append('\n');
            foreach (var c in p.Components)
                sb.Append("- **").Append(c.Name).Append("** (").Append(c.Role).Append("): ").Append(c.Sizing).Append('\n');
            sb.Append('\n');
        }
        else
        {
            sb.Append("_Not enough was specified to size anything yet — see the questions below._").Append('\n');
            sb.Append('\n');
        }

        sb.Append("**Assumptions**").Append('\n');
        foreach (string a in p.Assumptions) sb.Append("- ").Append(a).Append('\n');
        sb.Append('\n');

        sb.Append("**To firm this up, please confirm:**").Append('\n');
        // Questions are numbered from 1 in list order, so an ungrounded proposal always shows the
        // load question as item 1.
        int n = 1;
        foreach (string q in p.OpenQuestions) sb.Append(n++).Append(". ").Append(q).Append('\n');
        sb.Append('\n');

        sb.Append("**Next step:** ").Append(p.NextStep).Append('\n');
        return sb.ToString();
    }
}
