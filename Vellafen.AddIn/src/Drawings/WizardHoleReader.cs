namespace Vellafen.AddIn.Core.Drawings;

using System;
using System.Collections.Generic;

using Vellafen.Drawings.Contracts;
using Vellafen.FeatureEngine.Operations.HoleWizard;

/// <summary>
/// Reads a SolidWorks document's Hole Wizard features into plain
/// <see cref="HoleGroupInfo"/> records. This is a READ-ONLY pass: it never adds, edits,
/// suppresses or otherwise mutates a feature. Every member read is guarded: one failed
/// or empty member is simply left unset, and a failure reading one feature never aborts
/// the rest of the walk.
/// </summary>
public static class WizardHoleReader
{
    /// <summary>
    /// A Hole Wizard feature's type name.
    /// </summary>
    private const string WizardTypeName = "HoleWzd";

    /// <summary>
    /// Decimals kept when a depth or diameter in metres is rounded into millimetres.
    /// </summary>
    private const int RoundedLengthDecimals = 3;

    /// <summary>
    /// Walks the document's feature tree and returns one <see cref="HoleGroupInfo"/> per
    /// Hole Wizard feature, converted and classified. Returns an empty list for a document
    /// with no Hole Wizard features, or when the tree itself cannot be opened — never null,
    /// and never throws.
    /// </summary>
    /// <param name="doc">The model document; null yields an empty list.</param>
    public static List<HoleGroupInfo> ReadAll(SolidWorks.Interop.sldworks.IModelDoc2 doc)
    {
        var groups = new List<HoleGroupInfo>();
        if (doc == null)
            return groups;

        SolidWorks.Interop.sldworks.IFeature? feature;
        try
        {
            feature = doc.FirstFeature() as SolidWorks.Interop.sldworks.IFeature;
        }
        catch
        {
            return groups;  // The tree could not be opened at all: nothing to report.
        }

        while (feature != null)
        {
            try
            {
                // The name is compared ignoring case, so "holewzd" also matches.
                string? typeName = feature.GetTypeName2();
                if (string.Equals(typeName, WizardTypeName, StringComparison.OrdinalIgnoreCase))
                {
                    SolidWorks.Interop.sldworks.IWizardHoleFeatureData2? wizard =
                        feature.GetDefinition() as SolidWorks.Interop.sldworks.IWizardHoleFeatureData2;
                    // A feature whose definition is not Hole Wizard data is skipped without a
                    // record.
                    if (wizard != null)
                        groups.Add(Read(feature, wizard));
                }
            }
            catch
            {
                // One unreadable feature is skipped — never aborts the walk.
            }

            try
            {
                feature = feature.GetNextFeature() as SolidWorks.Interop.sldworks.IFeature;
            }
            catch
            {
                // A failed step ends the walk, keeping the groups read so far, because without a
                // next feature the loop cannot go on.
                break;  // The chain could not be followed past this point.
            }
        }

        return groups;
    }

    /// <summary>
    /// Reads one Hole Wizard feature, classifying its hole type through the feature
    /// engine's <c>WizardHoleType</c>. A member that cannot be read is left unset.
    /// </summary>
    private static HoleGroupInfo Read(
        SolidWorks.Interop.sldworks.IFeature feature,
        SolidWorks.Interop.sldworks.IWizardHoleFeatureData2 wizard)
    {
        var group = new HoleGroupInfo();

        // The feature's designer-visible name ("Counter Bore for M6", "Schnittbohrung für M6").
        try { group.FeatureName = feature.Name; } catch { /* optional */ }

        WizardHoleShape shape = WizardHoleShape.Unknown;
        try
        {
            // Read before the kind and threading, which are both derived from the shape, so an
            // unreadable type leaves them at their Unknown values.
            shape = WizardHoleType.ShapeOf(wizard.Type);
        }
        catch
        {
            // The shape stays Unknown and so does the kind.
        }

        group.Kind = WizardHoleType.KindOf(shape);
        group.Threaded = WizardHoleType.IsThreaded(shape);

        // HoleDiameter/HoleDepth/etc. are metres at the COM boundary; the records
        // speak millimetres.
        try
        {
            double diameter = wizard.HoleDiameter;
            // Zero or negative values leave the member unset rather than recording a zero length.
            if (diameter > 0)
                group.DiameterMm = Mm(diameter);
        }
        catch { }

        try
        {
            // A through-all hole keeps no depth; any other end condition reads one.
            group.IsThrough = wizard.EndCondition == (int)SolidWorks.Interop.swconst.swEndConditions_e.swEndCondThroughAll;
            if (!group.IsThrough)
            {
                // When the end condition cannot be read, the exception skips the depth as well.
                double depth = wizard.HoleDepth;
                if (depth > 0)
                    group.DepthMm = Mm(depth);
            }
        }
        catch { }

        try
        {
            // E.g. "M8", "#10-24", "1/2-13".
            group.FastenerSize = string.IsNullOrWhiteSpace(wizard.FastenerSize) ? null : wizard.FastenerSize;
        }
        catch { }

        try
        {
            double counterbore = wizard.CounterBoreDiameter;
            if (counterbore > 0)
                group.CounterboreDiameterMm = Mm(counterbore);
        }
        catch { }

        try
        {
            double countersink = wizard.CounterSinkDiameter;
            if (countersink > 0)
                group.CountersinkDiameterMm = Mm(countersink);
        }
        catch { }

        try
        {
            group.InstanceCount = (int)wizard.GetSketchPointCount();
        }
        catch { }

        return group;
    }

    /// <summary>
    /// For example 0.0064 m becomes 6.4 mm, rounded to three decimals.
    /// </summary>
    private static double Mm(double metres) =>
        Math.Round(Vellafen.FeatureEngine.Base.UnitConvert.MetersToMm(metres), RoundedLengthDecimals);
}
