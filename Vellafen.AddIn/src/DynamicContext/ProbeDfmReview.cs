using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context.Manufacturability;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Reviews a part for manufacturability along a pull direction. For each solid body it reports the faces whose
    /// draft, internal radius or wall thickness falls short, and the faces the solid traps as undercuts. It opens no
    /// command and changes nothing: it only reads geometry that already exists.
    /// </summary>
    internal sealed class ProbeDfmReview
    {
        /// <summary>
        /// Both thresholds are in millimetres and are compared with a strict less-than, so a value
        /// exactly at the limit passes.
        /// </summary>
        internal readonly record struct DfmThresholds(double MinRadiusMm, double MinWallMm);

        internal readonly record struct DfmRequest(double MinDraftDeg, DfmThresholds Thresholds);

        /// <summary>
        /// These are the defaults the request falls back to when the caller omits the matching key.
        /// </summary>
        internal const double DefaultMinRadiusMm = 0.5;
        internal const double DefaultMinWallMm = 1.0;

        /// <summary>
        /// The depth key is shared by the radius and undercut rows and by the unmeasured counter. A
        /// face missing from one can then be matched to the other by name.
        /// </summary>
        private const string DepthKey = "depthFromStockBoundingBoxMm";

        private const string DraftGroup = "draft";
        private const string MinRadiusGroup = "minRadius";
        private const string WallThicknessGroup = "wallThickness";
        private const string UndercutGroup = "undercuts";

        // How many findings a group emits per body; the rest are only counted.
        internal const int MaxFindingsPerGroup = 60;

        private static readonly string Note = "Draft is the WORST point on a face, read across its whole tessellation, so a face that straddles the parting line is named rather than passing on an average. thicknessMm is a ray cast from just outside the face, in through it, to the far side. An undercut is a face the solid traps: a sample releases along +pull when its normal faces the pull and along -pull when it faces away, and is trapped when the solid blocks that path. Samples lying within 5 deg of parallel to the pull are EXCLUDED from the undercut test, because a ray from them runs ALONG the face and grazes it; their release is a draft question and they are reported under draft. depthFromStockBoundingBoxMm is how far a tool must reach down the pull direction to touch that face, measured to the body's BOUNDING BOX — see stockAssumption, and do not quote the number without it. It is not a reach verdict on its own: a cutter is also limited by its length-to-diameter ratio, which this tool knows nothing about. unmeasuredFaces counts the faces carrying no verdict: absent means NOT MEASURED, never no problem. A different pull direction gives a different answer.";

        /// <summary>
        /// Any missing key falls back to a default: 1.0 degrees of draft, 0.5 mm radius and 1.0 mm
        /// wall.
        /// </summary>
        internal static DfmRequest ReadRequest(IReadOnlyDictionary<string, object> input) => new(
            ReadDouble(input, "minDraftDeg", 1.0),
            new DfmThresholds(ReadDouble(input, "minRadiusMm", DefaultMinRadiusMm), ReadDouble(input, "minWallMm", DefaultMinWallMm)));

        internal static string Review(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            int? readType = ComInteropHelpers.SwDocumentType(doc);
            // A null document type means SolidWorks did not answer. It is reported apart from a
            // wrong document type so the two are not confused.
            if (readType is not { } docType)
            {
                return JsonSerializer.Serialize(new
                {
                    readFailure = "SolidWorks did not answer what kind of document this is, so no tool can say whether it is the right kind. This is a read failure, not a wrong document."
                });
            }

            if (docType != (int)swDocumentTypes_e.swDocPART)
                return JsonSerializer.Serialize(new { readFailure = ProbeErrors.RequiresDocumentType("dfm_review", docType, swDocumentTypes_e.swDocPART) });

            // The type code alone is not trusted. The IPartDoc cast is also required before
            // GetBodies2 can be called.
            if (doc as IPartDoc is not IPartDoc part)
                return JsonSerializer.Serialize(new { readFailure = ProbeErrors.InterfaceUnavailable("IPartDoc", swDocumentTypes_e.swDocPART) });

            if (!TryReadPullDirection(input, out double[] parsedPull, out string pullError))
                return JsonSerializer.Serialize(new { readFailure = pullError });

            DfmRequest request = ReadRequest(input);

            // Passing false includes hidden solid bodies as well as visible ones, so a hidden body
            // is still reviewed.
            object[]? bodies = part.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[];
            if (bodies is null || bodies.Length == 0)
                return JsonSerializer.Serialize(new
                {
                    readFailure = "This part has no solid body, so there is no geometry to review.",
                    stage = "GetBodies2 returns null for an empty part. Build or open a part with a solid body first.",
                });

            // Entries that are not IBody2 are dropped here, so the analyzer only ever sees solid
            // bodies.
            var solidBodies = bodies.OfType<IBody2>().ToList();

            return JsonSerializer.Serialize(BuildPayload(
                ManufacturabilityAnalyzer.Analyze(doc, solidBodies, parsedPull, request.MinDraftDeg), request.Thresholds));
        }

        internal static Dictionary<string, object> BuildPayload(ManufacturabilityReport report, DfmThresholds thresholds)
        {
            var payload = new Dictionary<string, object>
            {
                // Rounded so that a unit vector whose x component is -6.1E-17 reads as 0.0.
                ["pullDirection"] = new Dictionary<string, object>
                {
                    ["x"] = MeasurementPrecision.Direction(report.PullDirection[0]),
                    ["y"] = MeasurementPrecision.Direction(report.PullDirection[1]),
                    ["z"] = MeasurementPrecision.Direction(report.PullDirection[2]),
                },
                ["thresholds"] = new Dictionary<string, object>
                {
                    ["minDraftDeg"] = report.RequiredDraftDeg,
                    ["minRadiusMm"] = thresholds.MinRadiusMm,
                    ["minWallMm"] = thresholds.MinWallMm,
                },
                ["bodies"] = report.Bodies.Select(body => BuildBody(body, report, thresholds)).ToList(),
                ["stockAssumption"] = "bounding box of the body, measured along the caller-supplied pull direction; correct for bar, plate and billet, wrong for a casting or near-net forging where real stock hugs the part.",
                ["note"] = Note,
            };

            // A partial face population is reported, so the findings are not read as the whole answer.
            if (report.FacesTrimmed)
                payload["truncated"] = $"Only the first {600} faces of a body were read. " +
                    "The findings are a subset, never a clean bill.";

            // The caveat key appears only when the analyzer supplied one, so callers must treat it
            // as optional.
            if (report.Caveat is { } caveat)
                payload["caveat"] = caveat;

            // Enumeration faults are not a caveat: this names which read faults left faces without a measurement.
            if (ReadWarning(report) is { } warning)
                payload["warning"] = warning;

            return payload;
        }

        // Per group: the first MaxFindingsPerGroup faces that need attention, then a count of the ones cut.
        // Undercut carries no threshold, so its rule is the verdict itself.
        private static Dictionary<string, object> BuildBody(
            BodyManufacturability body, ManufacturabilityReport report, DfmThresholds thresholds)
        {
            (List<Dictionary<string, object>> draft, int draftOmitted) = Capped(
                body.Faces.Where(face => DraftRule.NeedsAttention(face.Draft.Verdict)),
                face => DraftRow(face, report.RequiredDraftDeg));

            (List<Dictionary<string, object>> radius, int radiusOmitted) = Capped(
                body.Faces.Where(face => face.InternalRadiusMm is { } radiusMm && radiusMm < thresholds.MinRadiusMm),
                face => MinRadiusRow(face, thresholds.MinRadiusMm));

            (List<Dictionary<string, object>> wall, int wallOmitted) = Capped(
                body.Faces.Where(face => face.WallThicknessMm is { } wallMm && wallMm < thresholds.MinWallMm),
                face => WallThicknessRow(face, thresholds.MinWallMm));

            (List<Dictionary<string, object>> undercut, int undercutOmitted) = Capped(
                body.Faces.Where(face => face.Undercut.Trapped == true),
                UndercutRow);

            // facesRead is always emitted, so a body with empty finding groups still shows how
            // many faces were actually examined.
            var row = new Dictionary<string, object>
            {
                ["facesRead"] = body.FacesRead,
                [DraftGroup] = draft,
                [MinRadiusGroup] = radius,
                [WallThicknessGroup] = wall,
                [UndercutGroup] = undercut,
                // Faces without a measurement are counted here rather than emitted as mostly-null rows;
                // all four counters are always emitted, zero included.
                ["unmeasuredFaces"] = new Dictionary<string, object>
                {
                    [DraftGroup] = body.FacesWithoutDraft,
                    [WallThicknessGroup] = body.FacesWithoutWallThickness,
                    [UndercutGroup] = body.FacesWithoutUndercutVerdict,
                    [DepthKey] = body.FacesWithoutDepth,
                },
            };

            // The body name and thinnest wall are added only when known. An absent key means "not
            // read", never zero.
            if (body.BodyName is { } bodyName) row["body"] = bodyName;
            if (body.ThinnestWallMm is { } thinnest) row["thinnestWallMm"] = thinnest;

            // Per group, because that is how a caller reads this -- one key per check it would have asked for.
            var omitted = new Dictionary<string, object>();
            if (draftOmitted > 0) omitted[DraftGroup] = draftOmitted;
            if (radiusOmitted > 0) omitted[MinRadiusGroup] = radiusOmitted;
            if (wallOmitted > 0) omitted[WallThicknessGroup] = wallOmitted;
            if (undercutOmitted > 0) omitted[UndercutGroup] = undercutOmitted;
            // The omitted map is attached only when at least one group was cut at
            // MaxFindingsPerGroup. Its absence means every finding is listed.
            if (omitted.Count > 0) row["omitted"] = omitted;

            return row;
        }

        // Materializes once: the count is the same list's tail, so taking it never enumerates the predicate twice.
        private static (List<Dictionary<string, object>> Emitted, int Omitted) Capped(
            IEnumerable<FaceManufacturability> faces, Func<FaceManufacturability, Dictionary<string, object>> project)
        {
            // The filtered faces are materialized once, so the omitted count comes from the same
            // list. For example, 75 matching faces give 60 rows and omitted = 15.
            var all = faces.ToList();
            var emitted = all.Take(MaxFindingsPerGroup).Select(project).ToList();
            return (emitted, all.Count - emitted.Count);
        }

        /// <summary>
        /// Both the minimum and maximum draft are given. A face whose minimum is below the
        /// requirement may still reach a high maximum across the parting line.
        /// </summary>
        private static Dictionary<string, object> DraftRow(FaceManufacturability face, double requiredDeg) => new()
        {
            ["faceIndex"] = face.FaceIndex,
            // The WORST point, reported: a face that straddles the parting line is named, not averaged.
            ["draftDeg"] = face.Draft.MinDraftDeg,
            ["maxDraftDeg"] = face.Draft.MaxDraftDeg,
            ["requiredDeg"] = requiredDeg,
            ["verdict"] = face.Draft.Verdict.ToString(),
            ["side"] = DraftRule.SideOfPull(face.Draft),
            ["surfaceType"] = face.SurfaceType,
            ["areaMm2"] = face.AreaMm2,
        };

        /// <summary>
        /// Only faces with a measured internal radius below the threshold reach this row. Faces
        /// with no radius are never listed.
        /// </summary>
        private static Dictionary<string, object> MinRadiusRow(FaceManufacturability face, double requiredMm) => new()
        {
            ["faceIndex"] = face.FaceIndex,
            ["radiusMm"] = face.InternalRadiusMm,
            ["requiredMm"] = requiredMm,
            ["surfaceType"] = face.SurfaceType,
            [DepthKey] = face.DepthAlongPullMm,
        };

        /// <summary>
        /// Only faces whose measured wall thickness falls below the threshold reach this row, so
        /// thicknessMm is never null here.
        /// </summary>
        private static Dictionary<string, object> WallThicknessRow(FaceManufacturability face, double requiredMm) => new()
        {
            ["faceIndex"] = face.FaceIndex,
            ["thicknessMm"] = face.WallThicknessMm,
            ["requiredMm"] = requiredMm,
        };

        /// <summary>
        /// Samples within 5 degrees of parallel to the pull are counted under samplesAlongTheWall,
        /// apart from the tested samples. trappedSamples is then read against testedSamples alone.
        /// </summary>
        private static Dictionary<string, object> UndercutRow(FaceManufacturability face) => new()
        {
            ["faceIndex"] = face.FaceIndex,
            ["surfaceType"] = face.SurfaceType,
            ["areaMm2"] = face.AreaMm2,
            ["trappedSamples"] = face.Undercut.TrappedSamples,
            ["testedSamples"] = face.Undercut.TestedSamples,
            ["samplesAlongTheWall"] = face.Undercut.SamplesAlongTheWall,
            [DepthKey] = face.DepthAlongPullMm,
        };

        // Grouped into one warning rather than repeated once per face.
        private static string? ReadWarning(ManufacturabilityReport report)
        {
            // With no read faults, the warning key is left out entirely rather than emitted empty.
            if (report.Faults.Count == 0) return null;
            var tally = new ProbeReadTally();
            foreach (ReadFault fault in report.Faults) tally.Miss(fault.Key, fault.Reason);
            return tally.Warning("faces during the DFM review");
        }

        /// <summary>
        /// Reads the ray the caller casts the pull along. An absent pull is the +Z default. An unparseable one is
        /// rejected rather than defaulted: silently casting +Z down a pull the caller spelled differently would
        /// answer a different question with no trace of it.
        /// </summary>
        internal static bool TryReadPullDirection(IReadOnlyDictionary<string, object>? input, out double[] pull, out string error)
        {
            pull = PullDirection.Default;
            error = "";
            // An absent key, a null map or a null value is not an error. The pull stays at the +Z
            // default and the error stays empty.
            if (input is null || !input.TryGetValue("pullDirection", out object? raw) || raw is null) return true;

            string text = raw.ToString()?.Trim() ?? "";
            // Axis names are tried before numeric parsing, so "z" or "-x" never reaches the vector
            // split.
            if (PullDirection.FromAxisName(text) is { } axis) { pull = axis; return true; }

            // Splitting on both comma and space with empty entries removed accepts "0,0,1", "0 0
            // 1" and "0, 0, 1" alike. Exactly three numbers must remain.
            string[] parts = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 3
                && ToolInputReader.TryReadDouble(parts[0], out double x)
                && ToolInputReader.TryReadDouble(parts[1], out double y)
                && ToolInputReader.TryReadDouble(parts[2], out double z))
            {
                // FromVector gives null for a vector it cannot normalize, such as "0,0,0". That is
                // rejected rather than replaced by +Z, so a bad vector never silently becomes the
                // default.
                if (PullDirection.FromVector(x, y, z) is not { } normalized)
                {
                    error = "pullDirection is a zero vector, which names no direction.";
                    return false;
                }
                pull = normalized;
                return true;
            }

            // The raw value is quoted back so the caller can see exactly what failed to parse.
            error = $"pullDirection '{raw}' is not an axis (x, -x, y, -y, z, -z) or an 'x,y,z' vector.";
            return false;
        }

        private static double ReadDouble(IReadOnlyDictionary<string, object> input, string key, double fallback) =>
            ToolInputReader.GetNullableDouble(input, key) ?? fallback;
    }
}
