using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

namespace Vellafen.AddIn.Core.Drawings;

public sealed partial class ModelGeometryIndexReader
{
    private void ReadHoles(
        SolidWorks.Interop.sldworks.IModelDoc2 doc,
        ModelGeometryIndex index,
        IReadOnlyList<HoleGroupInfo> wizardHoles)
    {
        AssemblyHoleProbe.Result probe;
        try
        {
            // The two documents are scanned by different probes, but both round to the same
            // nearest-screw function.
            probe = doc is SolidWorks.Interop.sldworks.IAssemblyDoc
                ? AssemblyHoleProbe.Probe(doc, NearestStandardScrewMm)
                : AssemblyHoleProbe.ProbePart(doc, NearestStandardScrewMm);
        }
        catch (Exception ex)
        {
            index.Diagnostics.Add("hole scan unavailable — " + ex.GetType().Name + ": " + ex.Message);
            Utils.Logger.Warn("[DrawingGeometry] hole probe failed: " + ex.GetType().Name + ": " + ex.Message);
            return;
        }

        // A scan that abandoned faces or components is not proof the model has no holes, so
        // that is disclosed.
        if (!probe.Complete)
            index.Diagnostics.Add("hole scan incomplete — some faces or components were not scanned, so an absent hole is not proof the model has none");

        // The no-wizard diagnostic is raised only when the scan actually found holes.
        var wizardSpecs = IndexWizardHoleSpecs(wizardHoles, index, probe.Holes.Any());

        foreach (var hole in probe.Holes)
        {
            var result = new IndexedHole
            {
                FeatureName = hole.OwningFeatureName,
                ComponentName = string.IsNullOrWhiteSpace(hole.ComponentName) ? null : hole.ComponentName,
                DiameterMm = Math.Round(hole.DiameterMm, RoundedLengthDecimals),
                IsThrough = hole.ThroughHole == true,
                Position = new PointMm
                {
                    X = Math.Round(hole.Axis.Px, RoundedLengthDecimals),
                    Y = Math.Round(hole.Axis.Py, RoundedLengthDecimals),
                    Z = Math.Round(hole.Axis.Pz, RoundedLengthDecimals),
                },
                Axis = DirectionXyz.FromArray([hole.Axis.Dx, hole.Axis.Dy, hole.Axis.Dz]),
                Kind = "bore",
            };

            // A hole is matched to a wizard spec by its owning feature, case-insensitively. Every
            // hole from one wizard feature gets the same spec.
            if (hole.OwningFeatureName is { Length: > 0 } owner && wizardSpecs.TryGetValue(owner, out var spec))
                ApplyWizardSpec(result, spec);

            index.Holes.Add(result);
        }
    }

    /// <summary>
    /// The Hole Wizard's specs by feature name, and the disclosure when there are none.
    /// </summary>
    /// <remarks>
    /// Geometry alone cannot tell a clearance bore from a tapped one, so without the wizard's
    /// record hole depth and thread specs come from geometry only.
    /// </remarks>
    private static IReadOnlyDictionary<string, HoleGroupInfo> IndexWizardHoleSpecs(
        IReadOnlyList<HoleGroupInfo> wizardHoles,
        ModelGeometryIndex index,
        bool anyHoles)
    {
        var specs = new Dictionary<string, HoleGroupInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var spec in wizardHoles)
            if (spec.FeatureName is { Length: > 0 } name) specs[name] = spec;

        if (specs.Count == 0 && anyHoles)
            index.Diagnostics.Add("no Hole Wizard features — hole depth and thread specs come from geometry only");

        return specs;
    }

    /// <summary>
    /// Overlays a Hole Wizard spec onto a measured hole.
    /// </summary>
    /// <remarks>
    /// The wizard's kind, thread, fastener size, depth and counterbore/countersink diameters
    /// replace the measured ones; a through hole in the wizard marks the hole through.
    /// </remarks>
    private static void ApplyWizardSpec(IndexedHole hole, HoleGroupInfo wizard)
    {
        // Wizard values replace the measured ones even when they are null, except for the through
        // flag.
        hole.Kind = wizard.Kind;
        hole.Threaded = wizard.Threaded;
        hole.FastenerSize = wizard.FastenerSize;
        hole.DepthMm = wizard.DepthMm;
        hole.CounterboreDiameterMm = wizard.CounterboreDiameterMm;
        hole.CountersinkDiameterMm = wizard.CountersinkDiameterMm;
        // A wizard spec can make a hole through, but never clears a measured through.
        if (wizard.IsThrough) hole.IsThrough = true;
    }
}
