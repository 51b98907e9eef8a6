using System;
using System.Collections.Generic;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context
{
    /// <summary>
    /// The datum a Part's <c>buildSketch</c> places its profile against.
    ///
    /// This is a CONTRACT, not a default: a caller names the datum, and anything that is not on the
    /// vocabulary is refused rather than guessed at, because the two datums land in different places on
    /// any part not modelled about its origin.
    /// </summary>
    public enum PlacementDatum
    {
        /// <summary>
        /// The profile is centred on the model origin projected into the face plane — NOT on the face's own
        /// centre.
        /// </summary>
        SketchOrigin,

        /// <summary>
        /// Centre the profile over the face itself, at its measured centre. Fails closed rather than placing
        /// anywhere when the face cannot be measured.
        /// </summary>
        FaceCenter,
    }

    /// <summary>
    /// One place that turns the <c>positionRef</c> a tool was called with into a datum, and refuses to turn
    /// anything else into a guess.
    /// </summary>
    public static class PlacementAnchor
    {
        // ─── Input ─────────────────────────────────────────────────────────────────

        private static readonly HashSet<string> InputKeys = new(
            new[]
            {
                // The canonical name, and every spelling a caller gives it without meaning to.
                "positionref", "position_ref", "positionrelativeto", "position_relative_to",
                "datum", "origin", "relativeto", "relative_to", "positionorigin", "position_origin",
            },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether <paramref name="key"/> is a parameter this vocabulary answers to.</summary>
        public static bool IsInputKey(string key) => InputKeys.Contains(key);

        /// <summary>The accepted values, named once so the schema, the error text, and this parser agree.</summary>
        public const string AcceptedValues =
            "\"faceCenter\" (the face's actual centre — the tool measures the face) or "
            + "\"sketchOrigin\" (the default: the model origin projected onto the face)";

        // ─── Vocabulary ────────────────────────────────────────────────────────────

        private static readonly Dictionary<string, PlacementDatum> Datums = new(StringComparer.OrdinalIgnoreCase)
        {
            ["facecenter"] = PlacementDatum.FaceCenter,
            ["face_center"] = PlacementDatum.FaceCenter,
            ["face center"] = PlacementDatum.FaceCenter,
            ["face-center"] = PlacementDatum.FaceCenter,
            ["facecentre"] = PlacementDatum.FaceCenter,
            ["face_centre"] = PlacementDatum.FaceCenter,
            ["face centre"] = PlacementDatum.FaceCenter,
            ["face-centre"] = PlacementDatum.FaceCenter,
            ["center"] = PlacementDatum.FaceCenter,
            ["centre"] = PlacementDatum.FaceCenter,
            ["centered"] = PlacementDatum.FaceCenter,
            ["centred"] = PlacementDatum.FaceCenter,
            ["facecentroid"] = PlacementDatum.FaceCenter,
            ["face_centroid"] = PlacementDatum.FaceCenter,
            ["middle"] = PlacementDatum.FaceCenter,

            ["sketchorigin"] = PlacementDatum.SketchOrigin,
            ["sketch_origin"] = PlacementDatum.SketchOrigin,
            ["origin"] = PlacementDatum.SketchOrigin,
            ["modelorigin"] = PlacementDatum.SketchOrigin,
            ["model_origin"] = PlacementDatum.SketchOrigin,
            ["default"] = PlacementDatum.SketchOrigin,
        };

        /// <summary>The canonical spelling of a datum, as written back into the build and returned in results.</summary>
        public static string CanonicalName(PlacementDatum datum) => datum switch
        {
            PlacementDatum.FaceCenter => "faceCenter",
            _ => "sketchOrigin",
        };

        /// <summary>
        /// Read the datum a <c>positionRef</c> token names. Returns <c>false</c> for anything that is not on
        /// the vocabulary — including an empty string, which is <em>not</em>
        /// <see cref="PlacementDatum.SketchOrigin"/> and never reaches it.
        /// </summary>
        public static bool TryParse(string token, out PlacementDatum datum)
        {
            // The out value has to be assigned on every path, so it starts at SketchOrigin;
            // callers must read the return value, because a false result also leaves SketchOrigin
            // here.
            datum = PlacementDatum.SketchOrigin;
            // Null, empty and whitespace tokens are rejected before the lookup. Only the ends are
            // trimmed, so "face center" matches but "face  center" with two spaces does not.
            return !string.IsNullOrWhiteSpace(token) && Datums.TryGetValue(token.Trim(), out datum);
        }

        /// <summary>
        /// The refusal for a <c>positionRef</c> that is missing or unrecognised.
        ///
        /// Deliberately a REFUSAL and not a fallback to <see cref="PlacementDatum.SketchOrigin"/>: the two
        /// datums are not interchangeable, so a missing or unknown one is not silently defaulted.
        /// </summary>
        public static OperationResult Refusal(string toolName, string key, string token)
            => OperationResult.ValidationFailed(
                string.IsNullOrWhiteSpace(token)
                    ? $"{toolName} '{key}' must be a string naming the placement datum. " +
                      $"Accepted: {AcceptedValues}."
                    : $"{toolName} '{key}'=\"{token.Trim()}\" is not a recognised placement datum. " +
                      $"Accepted: {AcceptedValues}. " +
                      $"This is refused rather than defaulted because {DatumsAreNotInterchangeable}");

        /// <summary>Said on every refusal that concerns this choice, because it is the reason there is one.</summary>
        public const string DatumsAreNotInterchangeable =
            "The two datums land in DIFFERENT places on any part not modelled about its origin.";

        // ─── Resolution ────────────────────────────────────────────────────────────

        /// <summary>
        /// Resolve <paramref name="datum"/> against the document. Measures the face when that is what the
        /// datum asks for, so the anchor and its transform come from the same place and can be told apart by
        /// the caller afterwards.
        /// </summary>
        public static bool TryResolve(
            IModelDoc2? doc,
            PlacementDatum datum,
            string? facePid,
            out PlacementAnchorResolution resolution,
            out IOperationResult failure)
        {
            // The face is measured for either datum, so a SketchOrigin resolution can still carry
            // a centre when the face can be found; a null document simply means there is no
            // measurement.
            Vec3? measured = doc is not null && FaceMetrics.TryGetCenterModelM(doc, facePid, out Vec3 c)
                ? c
                : null;
            // The resolution is built even on failure, so the out parameter always holds the
            // requested datum.
            resolution = new PlacementAnchorResolution(datum, measured);
            // Only FaceCenter depends on the measurement. SketchOrigin succeeds with no document
            // and with an unresolvable facePid.
            failure = datum == PlacementDatum.FaceCenter && measured is null
                ? FaceNotMeasurable()
                : null;
            return failure is null;
        }

        /// <summary>
        /// Suggests two ways forward, a fresh facePid or no positionRef at all, because a stale
        /// facePid is the usual reason the face cannot be measured.
        /// </summary>
        private static IOperationResult FaceNotMeasurable()
            => OperationResult.PreconditionFailed(
                "positionRef='faceCenter' needs the target face to be measurable, but its facePid could not "
                + "be resolved to a face on this document.",
                "Call locate_face to obtain a fresh facePid and retry, or omit positionRef to place in raw "
                + "sketch coordinates.");
    }
}
