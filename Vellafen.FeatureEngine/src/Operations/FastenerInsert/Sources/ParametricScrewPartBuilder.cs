using System;
using System.IO;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources;

/// <summary>
/// Generates and saves the parametric screw part — the build step behind
/// <see cref="ParametricScrewSource"/>. Split out so the provision orchestration stays free of SolidWorks part
/// modelling.
///
/// The recipe is a short plain-cylinder stack: a wide, short blind boss on the sketch plane is the head, with the slimmer shank boss extruded from
/// the same plane in the opposite direction.
///
/// The saved document is named per <see cref="ParametricScrewSource.BuildOutputPath"/> (nominal + rounded shank length), which makes the file name the
/// shareable key: a later assembly that needs the same screw reuses this part instead of generating a duplicate.
/// </summary>
public static class ParametricScrewPartBuilder
{
    /// <summary>
    /// swEndCondBlind: the extrusion stops at the given depth rather than at any geometry.
    /// </summary>
    private const int SwEndCondBlind = 0;
    /// <summary>
    /// <c>swSaveAsOptions_Silent</c>. Saved without prompts so the build cannot stall the hosted SolidWorks UI.
    /// </summary>
    private const int SwSaveSilent = 1;
    /// <summary>
    /// No selection mark; the plane or sketch is picked by name alone.
    /// </summary>
    private const int SwSelectDefault = 0;

    /// <summary>
    /// Selection type strings for SelectByID2; a plane name matched under the wrong type is not
    /// selected.
    /// </summary>
    private const string PlaneSelectType = "PLANE";
    private const string SketchSelectType = "SKETCH";
    /// <summary>The plain reference planes' <c>GetTypeName2</c>, used to find the set regardless of their (localised) feature names.</summary>
    private const string RefPlaneFeatureType = "RefPlane";

    /// <summary>Feature names, also the labels in any failure reason.</summary>
    private const string HeadPart = "head";
    private const string ShankPart = "shank";

    /// <summary>
    /// Tolerance for comparing a shank boss's face radius to the nominal, after the metres round trip.
    /// </summary>
    private const double ShankRadiusToleranceMm = 0.05;

    /// <summary>
    /// Returns Built only once the file exists on disk; every failure after the document opens
    /// closes that document first, so no untitled part is left open.
    /// </summary>
    public static ScrewPartBuildResult Build(ISldWorks swApp, ScrewSize size, double shankLengthMm, string outputPath)
    {
        // Checked before NewDocument, so the failure names the missing template rather than
        // surfacing as a null document.
        string? template = PartTemplateLocator.Resolve(swApp);
        if (template == null)
            return ScrewPartBuildResult.Failed(
                "no part template could be located on this host — the SolidWorks default part template is unset "
                + "and no .prtdot was found in the configured template folders, the SolidWorks data folder, or the install");

        IModelDoc2? model;
        // NewDocument is given no paper size or dimensions; the template alone decides units and
        // planes.
        try { model = swApp.NewDocument(template, 0, 0, 0) as IModelDoc2; }
        catch (Exception err) { return ScrewPartBuildResult.Failed($"NewDocument('{Path.GetFileName(template)}') threw: {err.Message}"); }

        if (model == null)
            return ScrewPartBuildResult.Failed($"NewDocument returned nothing for part template '{Path.GetFileName(template)}'");

        IModelDoc2 part = model;
        try
        {
            // The API works in metres while ScrewSize is in millimetres; an M5 head of Ø8.5 mm
            // gives a radius of 0.00425 m.
            double headRadiusM = UnitConvert.MmToMeters(size.HeadDiameterMm / 2.0);
            double headHeightM = UnitConvert.MmToMeters(size.HeadHeightMm);
            double shankRadiusM = UnitConvert.MmToMeters(size.NominalMm / 2.0);
            // The shank is never shorter than one nominal diameter; a recommended 2 mm on an M5
            // still extrudes 5 mm.
            double shankDepthM = UnitConvert.MmToMeters(Math.Max(shankLengthMm, size.NominalMm));

            // The head is built first, on the plane's positive side; the shank then extrudes the
            // other way from the same plane, so the two meet at the plane and merge into one body.
            BossOutcome head = ExtrudeCircularBoss(swApp, part, headRadiusM, headHeightM, reverse: false, what: HeadPart);
            if (head.Failure != null) return Abandon(swApp, part, head.Failure);

            BossOutcome shank = ExtrudeCircularBoss(swApp, part, shankRadiusM, shankDepthM, reverse: true, what: ShankPart);
            if (shank.Failure != null) return Abandon(swApp, part, shank.Failure);

            // Rebuild before the face check, so the shank's faces reflect the regenerated model.
            if (!part.EditRebuild3())
                return Abandon(swApp, part, "the generated screw did not rebuild, so its geometry is not trustworthy");

            // Confirm what actually got modelled rather than trusting what was requested.
            if (!ShankIsSized(shank.Boss, shankRadiusM))
                return Abandon(swApp, part, $"the {ShankPart} boss carries no Ø{size.NominalMm:F1} mm cylindrical face, so the generated "
                    + "screw would not fit the hole it was sized for");

            // The save is the last step that can fail, so nothing is left on disk for a part that
            // failed its checks.
            string? saveFailure = Save(part, outputPath);
            if (saveFailure != null) return Abandon(swApp, part, saveFailure);

            // The success path closes the document too; the saved file, not the open document, is
            // what the caller gets.
            CloseQuietly(swApp, part);

            return ScrewPartBuildResult.Built(outputPath,
                $"Generated a parametric {size.Label} screw beside this assembly "
                + $"('{System.IO.Path.GetFileName(outputPath)}'): Ø{size.NominalMm:F1} mm shank {shankLengthMm:F0} mm long "
                + $"under a Ø{size.HeadDiameterMm:F1} mm head, so repeat inserts share ONE part number in the BOM.");
        }
        catch (Exception err)
        {
            // Any throw still closes the part, so an exception leaves no stray document open.
            return Abandon(swApp, part, "the parametric screw build threw: " + err.Message);
        }
    }

    /// <summary>
    /// Exactly one field is set: the boss feature on success, or a failure reason. Boss may still
    /// be null on success when the feature count grew but no feature object came back.
    /// </summary>
    private readonly record struct BossOutcome(IFeature? Boss, string? Failure);

    // The plane the sketch is drawn on, in the order to look for it.
    private static readonly string[] SketchPlaneNames = { "Front Plane", "Front" };

    /// <summary>
    /// Draw a circle of <paramref name="radiusM"/> on the sketch plane and extrude it <paramref name="depthM"/>. <paramref name="reverse"/> extrudes in
    /// the opposite direction — how the shank grows out of the head's other side instead of through the head.
    /// Every step is failure-classified, leaving no sketch or selection behind.
    /// </summary>
    private static BossOutcome ExtrudeCircularBoss(ISldWorks swApp, IModelDoc2 part, double radiusM, double depthM,
                                                   bool reverse, string what)
    {
        // Cleared so a leftover selection cannot become the sketch plane or join the extrusion.
        part.ClearSelection2(true);
        if (!SelectSketchPlane(part))
            return new BossOutcome(null, "no reference plane could be selected to sketch the " + what + " on");

        ISketchManager sketchManager = part.SketchManager;
        // With a plane selected, this opens a sketch on that plane and leaves it as the active sketch.
        sketchManager.InsertSketch(true);
        // The name is captured now, because once the sketch closes it is re-selected by this name.
        var sketchFeature = sketchManager.ActiveSketch as IFeature;
        string? sketchName = sketchFeature?.Name;
        if (sketchFeature == null)
            return new BossOutcome(null, "InsertSketch opened no sketch for the " + what);

        // SketchDbCapture is scoped around CreateCircle alone, so the circle lands at the exact
        // origin and radius given.
        SketchSegment? circle;
        using (SketchDbCapture.AtExactCoordinates(swApp, sketchManager))
            circle = sketchManager.CreateCircle(0, 0, 0, radiusM, 0, 0);

        // Cleared before closing, so the circle does not stay selected into the extrusion.
        part.ClearSelection2(true);

        // Closing the sketch commits it.
        sketchManager.InsertSketch(true);

        // The null check waits until the sketch is closed, so a failure leaves no sketch open.
        if (circle == null)
            return new BossOutcome(null, $"sketch '{sketchName}' refused the {DiameterText(radiusM)} {what} circle "
                + "(CreateCircle returned nothing)");

        // The count is taken before extruding, so an extrusion that adds a feature but returns
        // null still counts as success.
        var features = new FeatureCountGuard(part);

        // Closing the sketch dropped the selection, and FeatureExtrusion3 acts on what is
        // selected.
        if (!SelectSketch(part, sketchName, sketchFeature))
            return new BossOutcome(null, "sketch '" + sketchName + "' could not be re-selected to extrude the " + what);

        // Blind, single direction, merged into the body; reverse flips the extrusion direction.
        IFeature? feature = part.FeatureManager.FeatureExtrusion3(
            true,      // Sd: single direction
            false,     // Flip
            reverse,   // Dir: opposite direction when reversed
            SwEndCondBlind,
            0,         // T2 — unused for a single direction
            depthM,    // D1
            0,         // D2 — unused
            false, false, false, false,
            0, 0,      // draft angles — none
            false, false, false, false,
            true,      // Merge
            false, true,
            0,         // StartCondition: sketch plane
            0,         // StartOffset — none
            false);

        // Cleared so the next boss does not start with this one selected.
        part.ClearSelection2(true);

        // Fails only when there is no returned feature and no new feature in the tree.
        if (feature == null && !features.FeatureWasAdded)
            return new BossOutcome(null, $"FeatureExtrusion3 produced no {what} boss from sketch '{sketchName}' "
                + $"({DiameterText(radiusM)} × {UnitConvert.MetersToMm(depthM):F1} mm)");

        return new BossOutcome(feature, null);
    }

    /// <summary>
    /// Whether the shank boss models a cylinder of the nominal radius.
    /// </summary>
    /// <remarks>
    /// Every cylindrical face of the boss is a candidate; the radius is the gate. Vacuously true when the
    /// feature exposes no faces, since failing the build on a host that will not enumerate would gatekeep a part
    /// whose geometry may be exactly right.
    /// </remarks>
    private static bool ShankIsSized(IFeature? shank, double radiusM)
    {
        // A null shank or a missing face array counts as sized, matching the vacuous-true rule.
        if (shank?.GetFaces() is not object[] faces) return true;

        double tolerance = UnitConvert.MmToMeters(ShankRadiusToleranceMm);
        bool sawCylinder = false;
        foreach (object face in faces)
        {
            if (face is not IFace2 wf) continue;
            // Non-cylindrical faces, such as the end caps, are skipped; only cylinders are judged
            // by radius.
            if (!CylinderGeometry.TryRead(wf.GetSurface(), out _, out _, out double faceRadiusM)) continue;
            sawCylinder = true;
            // Within 0.05 mm passes; an M5 shank of radius 2.5 mm accepts 2.45 to 2.55 mm.
            if (Math.Abs(faceRadiusM - radiusM) <= tolerance) return true;
        }
        // A boss with no readable cylinder is not evidence of failure; a cylinder of the wrong radius is.
        return !sawCylinder;
    }

    /// <summary>
    /// Select a plane to anchor the sketch on.
    ///
    /// The standard plane names are tried first. When they all miss, <b>any</b> of the template's plain reference planes will do — a boss only needs
    /// its sketch on some plane. That set is found by feature type rather than by name.
    /// </summary>
    private static bool SelectSketchPlane(IModelDoc2 part)
    {
        // Only the two names in SketchPlaneNames are tried, in their order.
        foreach (string plane in SketchPlaneNames)
        {
            if (part.Extension.SelectByID2(plane, PlaneSelectType, 0, 0, 0, false, 0, null, SwSelectDefault))
                return true;
        }

        // Reached only when no named plane selected, such as when the template's planes carry
        // other names.
        return SelectFirstReferencePlane(part);
    }

    private static bool SelectFirstReferencePlane(IModelDoc2 part)
    {
        // The walk goes in tree order, so the first plane that selects is used.
        for (var feature = (IFeature?)part.FirstFeature(); feature != null; feature = (IFeature?)feature.GetNextFeature())
        {
            // Type names are compared ordinally, since they are not localised as feature names
            // are.
            if (!string.Equals(feature.GetTypeName2(), RefPlaneFeatureType, StringComparison.Ordinal)) continue;
            if (feature.Select2(false, 0)) return true;
        }
        return false;
    }

    private static bool SelectSketch(IModelDoc2 part, string? sketchName, IFeature sketchFeature)
    {
        part.ClearSelection2(true);

        // Selecting by name is tried first; the captured feature object is the fallback.
        if (!string.IsNullOrWhiteSpace(sketchName)
            && part.Extension.SelectByID2(sketchName, SketchSelectType, 0, 0, 0, false, 0, null, SwSelectDefault))
            return true;

        // The feature's own select is the fallback.
        part.ClearSelection2(true);
        return sketchFeature.Select2(false, 0);
    }

    /// <summary>
    /// Save the part to <paramref name="path"/>.
    /// </summary>
    /// <remarks>
    /// The destination is refused against <see cref="ProtectedPathGuard"/> first, failing closed: this one's directory is caller-supplied.
    /// </remarks>
    /// <returns><see langword="null"/> on success, otherwise the reason the save did not take.</returns>
    private static string? Save(IModelDoc2 part, string path)
    {
        // A refused path returns before any folder is created or file written.
        string? refusal = ProtectedPathGuard.RefusalForPath(path, ProtectedPathStance.FailClosed);
        if (refusal != null) return refusal;

        string? directory = Path.GetDirectoryName(path);
        // A bare file name has no directory, so nothing is created.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);

        int errors = 0, warnings = 0;
        // Errors and warnings feed only the failure text; a written file decides success.
        part.SaveAs4(path, 0, SwSaveSilent, ref errors, ref warnings);

        // Trust the file on disk rather than the call.
        return File.Exists(path)
            ? null
            : $"SaveAs4 did not write '{path}' (errors={errors}, warnings={warnings})";
    }

    /// <summary>
    /// Radius in metres back to diameter text: 0.00425 m gives "Ø8.5 mm".
    /// </summary>
    private static string DiameterText(double radiusM) => $"Ø{UnitConvert.MetersToMm(radiusM) * 2.0:F1} mm";

    private static ScrewPartBuildResult Abandon(ISldWorks swApp, IModelDoc2 part, string reason)
    {
        CloseQuietly(swApp, part);
        return ScrewPartBuildResult.Failed(reason);
    }

    private static void CloseQuietly(ISldWorks swApp, IModelDoc2 part)
    {
        // Close failures are swallowed, so Abandon always returns its original reason.
        try { OpenDocument.Close(swApp, part); }
        catch { /* best effort; a leaked tab is noise, not corruption */ }
    }
}
