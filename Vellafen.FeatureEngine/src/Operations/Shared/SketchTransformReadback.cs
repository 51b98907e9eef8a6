using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Operations.Shared;

// Check that a sketch edit — a move, or a copy pattern — actually happened, by
// reading the sketch back rather than trusting the API's success code.
//
// The check is the readbacks in /geometry, measured on the model rather than on
// the segment that was changed: the total against the count before, and every
// selected entity against where it should now be. An edit that moves a segment the
// selection did not include moves the model, and this is how that becomes visible.
internal static class SketchTransformReadback
{
	private static readonly double ToleranceM = UnitConvert.MmToMeters(0.02);

	public static SketchEditBaseline Capture(IModelDoc2 doc, IReadOnlyList<string> pids)
	{
		var readings = new List<ContourSegmentReading>(pids.Count);
		foreach (string pid in pids)
		{
			// One unresolved or unreadable pid voids the whole baseline, because a partial
			// selection would compare the wrong entities later.
			if (!SketchSegmentPidSelector.TryResolveSegment(doc, pid, out var segment) || segment is null)
			{
				return null;
			}

			ContourSegmentReading? reading = SketchSegmentReader.TryRead(segment);
			if (!reading.HasValue || !reading.Value.Readable)
			{
				return null;
			}

			readings.Add(reading.Value);
		}

		// The total comes from the whole sketch, not the selection, so a segment moved outside the
		// selection still changes what is measured.
		IReadOnlyList<ContourSegmentReading> all = ReadActiveSketch(doc);
		return all is null ? null : new SketchEditBaseline(readings, all.Count);
	}

	// Every segment of the active sketch, or null when the sketch cannot be read —
	// no active sketch, or its segments not enumerable.
	public static IReadOnlyList<ContourSegmentReading> ReadActiveSketch(IModelDoc2 doc)
	{
		try
		{
			ISketch sketch = doc.SketchManager?.ActiveSketch;
			if (sketch is null)
			{
				return null;
			}

			// A sketch with no segment array reads as empty rather than unreadable, so the count
			// can still be compared.
			if (sketch.GetSketchSegments() is not object[] segments)
			{
				return Array.Empty<ContourSegmentReading>();
			}

			var readings = new List<ContourSegmentReading>(segments.Length);
			foreach (object obj in segments)
			{
				// Segments the reader cannot read are left out, so the returned count can be lower
				// than the sketch holds.
				if (obj is ISketchSegment segment && SketchSegmentReader.TryRead(segment) is { } reading)
				{
					readings.Add(reading);
				}
			}

			return readings;
		}
		catch
		{
			return null;
		}
	}

	public static SketchEditComparison Measure(
		IModelDoc2 doc, SketchEditBaseline baseline, SketchTransform transform, int copies)
	{
		if (baseline is null || transform is null)
		{
			return new SketchEditComparison(SketchEditOutcome.Unmeasured, "", "the selected entities could not be read");
		}

		return Compare(baseline, ReadActiveSketch(doc), transform, copies);
	}

	// What the sketch should now contain: the transformed selection, or, for a
	// copy, the originals and that many copies of them beside them.
	public static SketchEditComparison Compare(
		SketchEditBaseline baseline, IReadOnlyList<ContourSegmentReading> after,
		SketchTransform transform, int copies)
	{
		// For a copy the originals stay in place and copy k is the selection under the transform
		// applied k times; e.g. 2 selected, copies 3 gives 2 + 6 expected readings.
		List<ContourSegmentReading> expected = copies == 0
			? baseline.Selected.Select(transform.Apply).ToList()
			: baseline.Selected
				.Concat(Enumerable.Range(1, copies).SelectMany(k => baseline.Selected.Select(transform.Repeated(k).Apply)))
				.ToList();
		// Count before plus every pasted segment: 10 segments, 2 selected, 3 copies expects 16.
		int expectedCount = baseline.SegmentCount + copies * baseline.Selected.Count;
		string expectedText =
			$"{baseline.Selected.Count} entit(ies) {transform.Description}" +
			(copies > 0 ? $" as {copies} cop(ies) beside the originals" : "") +
			$", {expectedCount} segment(s) in the sketch";
		if (after is null)
		{
			return new SketchEditComparison(
				SketchEditOutcome.Unmeasured, expectedText, "the sketch could not be read back");
		}

		ContourDriftReport drift = ContourDrift.Compare(Requested(expected), after, ToleranceM);
		if (!drift.Compared)
		{
			return new SketchEditComparison(
				SketchEditOutcome.Unmeasured, expectedText,
				"the entities are not lines, arcs or circles, or a segment could not be read back");
		}

		// A match needs both the positions and the total; positions alone would pass an edit that
		// also added or dropped segments elsewhere.
		if (!drift.Drifts && after.Count == expectedCount)
		{
			return new SketchEditComparison(
				SketchEditOutcome.Matched, expectedText,
				$"{after.Count} segment(s), every entity where it was requested");
		}

		// Did anything move at all? Only meaningful when the count is the same as
		// before — a copy adds segments on purpose, and that alone is not a move.
		ContourDriftReport vacuous = ContourDrift.Compare(Requested(baseline.Selected), after, ToleranceM);
		// Unchanged only when the selection is still where it was and the total is the count from
		// before, so a copy that pasted nothing is told apart from one that pasted in the wrong
		// place.
		if (vacuous is not null && vacuous.Compared && !vacuous.Drifts && after.Count == baseline.SegmentCount)
		{
			return new SketchEditComparison(
				SketchEditOutcome.Unchanged, expectedText,
				$"{after.Count} segment(s), every selected entity still where it was");
		}

		// Non-finite deviations are dropped so the reported worst stays a number; with no drift at
		// all the count alone contradicted, and 0 is used.
		double worstM = drift.Drifted
			.Select(d => d.DeviationM)
			.Where(double.IsFinite)
			.DefaultIfEmpty(0d)
			.Max();
		return new SketchEditComparison(
			SketchEditOutcome.Contradicted, expectedText,
			$"{after.Count} segment(s)" +
			(drift.Drifts
				? $", {drift.Drifted.Count} entit(ies) not where requested (worst " +
				  $"{UnitConvert.MetersToMm(worstM).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)} mm off)"
				: ""));
	}

	public static MutationReceipt Receipt(
		string toolName, string sketchName, SketchEditComparison comparison,
		SketchChangeExpectation countExpectation, int countBefore, int countAfter)
	{
		// Only a measured outcome gets geometry evidence; unmeasured and unchanged results fall
		// back to the count-only receipt.
		if (comparison.Outcome is not (SketchEditOutcome.Matched or SketchEditOutcome.Contradicted))
		{
			return SketchEditReadback.Receipt(
				toolName, sketchName, countExpectation, countBefore, countAfter, false, "segment");
		}

		string sketch = string.IsNullOrWhiteSpace(sketchName) ? "sketch" : sketchName;
		bool matched = comparison.Outcome == SketchEditOutcome.Matched;
		MutationReceipt receipt = MutationReceipt.Pending(toolName, claimedSuccess: true);
		var evidence = new VerificationEvidence
		{
			Kind = VerificationEvidenceKind.Readback,
			Source = toolName + ".sketch." + sketch + ".geometry",
			MutationId = receipt.MutationId,
			Target = null,
			Successful = true,
			Semantic = true,
			Changed = true,
			MatchesExpected = matched,
			ContradictsExpected = !matched,
			Before = $"{countBefore} segment(s)",
			After = comparison.Found,
			Expected = comparison.Expected,
			Summary = matched
				? $"'{sketch}' reads back with {comparison.Expected}."
				: $"'{sketch}' was asked for {comparison.Expected} but reads back as {comparison.Found}.",
		};
		// The receipt keeps its mutation id and carries this single readback as its evidence.
		return receipt with { Verification = receipt.Verification with { Evidence = new[] { evidence } } };
	}

	/// <summary>
	/// Only a contradiction warns; an unchanged or unmeasured edit gets no undo advice here.
	/// </summary>
	public static IReadOnlyList<string> Warnings(SketchEditComparison comparison) => comparison.Outcome == SketchEditOutcome.Contradicted
		? new[]
		{
			$"The sketch does not read back as requested: asked for {comparison.Expected}, found {comparison.Found}. Undo it with revert_last_step before building on it.",
		}
		: Array.Empty<string>();

	/// <summary>
	/// Indexes follow the order of the expected list, so originals come before copies.
	/// </summary>
	private static IReadOnlyList<RequestedSegment> Requested(IEnumerable<ContourSegmentReading> readings) =>
		readings
			.Select((r, i) => new RequestedSegment(i, r.Shape, r.Start, r.End, r.Circle, false, false))
			.ToList();
}

// The selected entities as they were when the operation started, and how many
// segments the sketch held — for a copy, that count goes up by exactly the number
// of segments pasted, so it can be checked as well as the position of the originals.
internal sealed record SketchEditBaseline(IReadOnlyList<ContourSegmentReading> Selected, int SegmentCount);

internal sealed record SketchEditComparison(SketchEditOutcome Outcome, string Expected, string Found);
