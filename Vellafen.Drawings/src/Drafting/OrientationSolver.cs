using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;

namespace Vellafen.Drawings.Drafting;

/// <summary>Picks a front view and a viewing sign from the geometry. Same inputs, same answer,
/// and every candidate is kept with its score and reasons so a review can overrule the choice
/// with the evidence visible. A preferred front, from the user or from a rule, wins over the
/// pick; the two are recorded with their own source and rationale.</summary>
public static class OrientationSolver
{
    /// <summary>A runner-up within this share of the chosen score makes the call worth surfacing
    /// in the review rather than passing silently.</summary>
    public const double AmbiguityMargin = 0.10;

    /// <summary>Scores the six views and returns the decision: the chosen view, every candidate
    /// with its score and the reasons, and whether the winner was a near thing.</summary>
    public static OrientationDecision Solve(
        ModelContextSummary model,
        ArchetypeDecision archetype,
        string? preferredModelView = null,
        string preferredSource = "user",
        string? preferredRuleId = null)
    {
        ArgumentNullException.ThrowIfNull(model);

        var geometry = model.Geometry;
        var candidates = new List<OrientationCandidate>();

        foreach (var (axis, sign) in DraftingGeometry.ViewDirections)
        {
            var candidate = new OrientationCandidate
            {
                FrontAxis = axis,
                FrontSign = sign,
                UpAxis = UpAxisFor(axis),
                ModelView = DraftingGeometry.ModelViewName(axis, sign, UpAxisFor(axis))
            };

            // Scoring runs before sorting; the order of ViewDirections affects nothing but the
            // candidate list before the sort.
            Score(candidate, geometry, archetype);
            candidates.Add(candidate);
        }

        // Ties on score fall to the view name in ordinal order, so the same inputs always pick the
        // same front.
        candidates = candidates
            .OrderByDescending(c => c.Score)
            .ThenBy(c => c.ModelView, StringComparer.Ordinal)
            .ToList();

        var chosen = candidates[0];
        var step = new ProgramStep
        {
            Source = "archetype_procedure",
            Rationale = string.Join("; ", chosen.Reasons)
        };

        if (preferredModelView is not null)
        {
            // A preferred view that is not among the six is ignored, and the scored winner with
            // its rationale stands.
            var preferred = candidates.FirstOrDefault(c =>
                string.Equals(c.ModelView, preferredModelView, StringComparison.OrdinalIgnoreCase));

            if (preferred is not null)
            {
                chosen = preferred;
                step = preferredSource == "rule"
                    ? new ProgramStep
                    {
                        Source = "rule",
                        RuleId = preferredRuleId,
                        Rationale = $"front view {preferredModelView} as the standard's drawings put it"
                    }
                    : new ProgramStep
                    {
                        Source = "user",
                        Rationale = $"front view {preferredModelView} as requested"
                    };
            }
        }

        // The runner-up is the best candidate other than the chosen one; after an override that
        // can be the scored winner.
        var runnerUp = candidates.FirstOrDefault(c => !ReferenceEquals(c, chosen));
        // A preferred front is never flagged. A score of zero or less skips the test, which also
        // keeps it from dividing by zero. Example: 8 against 7.5 is a 0.0625 share, within the
        // 0.10 margin, so it is flagged.
        var ambiguous = preferredModelView is null
                        && runnerUp is not null
                        && chosen.Score > 0
                        && (chosen.Score - runnerUp.Score) / chosen.Score <= AmbiguityMargin;

        if (ambiguous)
        {
            step.ReviewCode = "orientation.ambiguous";
        }

        return new OrientationDecision { Chosen = chosen, Candidates = candidates, Ambiguous = ambiguous, Step = step };
    }

    /// <summary>The view's up axis: axis 1, unless the view looks along it; then axis 2.</summary>
    private static int UpAxisFor(int frontAxis) => frontAxis == 1 ? 2 : 1;

    private static void Score(OrientationCandidate candidate, ModelGeometryIndex? geometry, ArchetypeDecision archetype)
    {
        var envelope = geometry?.Envelope;

        if (envelope is null)
        {
            // Without an envelope only the model's own front scores, so it wins outright; the
            // other five tie at zero and sort by name.
            candidate.Score = candidate.ModelView == "*Front" ? 1 : 0;
            candidate.Reasons.Add("no geometry; the model's own front");
            return;
        }

        var isoAxes = DraftingGeometry.PlaneAxes(candidate.FrontAxis);
        var horizontalSpan = DraftingGeometry.Span(envelope, isoAxes[0]);
        var verticalSpan = DraftingGeometry.Span(envelope, isoAxes[1]);
        var depthSpan = DraftingGeometry.Span(envelope, candidate.FrontAxis);
        var score = 0.0;

        var longest = envelope.LargestSpan;

        if (longest > 0)
        {
            // Spans are compared with a tolerance of 1e-6 mm; a horizontal match scores higher and
            // excludes the vertical one, so a cube scores 3 for every view.
            if (Math.Abs(horizontalSpan - longest) < 1e-6)
            {
                score += 3;
                candidate.Reasons.Add("longest dimension horizontal");
            }
            else if (Math.Abs(verticalSpan - longest) < 1e-6)
            {
                score += 1;
                candidate.Reasons.Add("longest dimension vertical");
            }
        }

        var frontArea = horizontalSpan * verticalSpan;
        var largestFaceArea = new[]
        {
            envelope.LengthX * envelope.LengthY, envelope.LengthX * envelope.LengthZ, envelope.LengthY * envelope.LengthZ
        }.Max();

        // The 0.99 ratio lets floating error pass, so every view facing a largest face scores,
        // including both signs along that axis.
        if (largestFaceArea > 0 && frontArea / largestFaceArea > 0.99)
        {
            score += 2;
            candidate.Reasons.Add("most descriptive face toward the viewer");
        }

        // A hole with a null axis counts as neither seen nor hidden.
        var visibleHoles = geometry?.Holes.Count(h => DraftingGeometry.IsAlongAxis(h.Axis, candidate.FrontAxis)) ?? 0;
        var hiddenHoles = geometry?.Holes.Count(h => h.Axis is not null && !DraftingGeometry.IsAlongAxis(h.Axis, candidate.FrontAxis)) ?? 0;

        if (visibleHoles > 0)
        {
            // Visible holes add at most 3; hidden ones subtract half a point each, at most 2.
            // Example: 5 hidden holes give -2, not -2.5.
            score += Math.Min(3, visibleHoles);
            candidate.Reasons.Add($"{visibleHoles} hole(s) seen in true shape");
        }

        if (hiddenHoles > 0)
        {
            score -= Math.Min(2, 0.5 * hiddenHoles);
            candidate.Reasons.Add($"{hiddenHoles} hole(s) only as hidden lines");
        }

        // A face whose normal is square to the viewing line is seen edge-on.
        var edgeOnAngles = geometry?.AngledFaces.Count(f =>
            f.Normal is not null && Math.Abs(f.Normal.Along(candidate.FrontAxis)) < 0.05) ?? 0;

        if (edgeOnAngles > 0)
        {
            score += 1;
            candidate.Reasons.Add($"{edgeOnAngles} inclined face(s) edge-on");
        }

        if (archetype.Archetype == "turned"
            && geometry?.Symmetry.RotationalAxis is string rotational
            && GeometryAxis.TryParse(rotational, out var rotationAxis))
        {
            // For turned parts, a rotation axis along the view's horizontal adds 4; looking down
            // it subtracts 3; a vertical axis adds nothing.
            if (rotationAxis == isoAxes[0])
            {
                score += 4;
                candidate.Reasons.Add("axis of rotation horizontal");
            }
            else if (rotationAxis == candidate.FrontAxis)
            {
                score -= 3;
                candidate.Reasons.Add("looking down the axis of rotation");
            }
        }

        if (archetype.Archetype == "plate" && depthSpan <= horizontalSpan && depthSpan <= verticalSpan)
        {
            score += 2;
            candidate.Reasons.Add("plate face toward the viewer");
        }

        // These quarter points break near ties toward a positive sign and the model's own front.
        if (candidate.FrontSign < 0)
        {
            score -= 0.25;
        }

        if (candidate.ModelView == "*Front")
        {
            score += 0.25;
        }

        // Rounded to three places so float noise cannot flip the order or the ambiguity test.
        candidate.Score = Math.Round(score, 3);
    }
}
