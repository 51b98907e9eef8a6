/*
 * Locates and selects an edge by geometry, and holds the lookup tables, small parsers and data
 * types that the probe tools share. Edge selection asks GeometryEdgeLocator for the best edge,
 * clears the current selection, selects the hit and issues an 'e' handle from the entity's
 * persistent id, then reports the result as JSON with millimetre midpoints. The direction parsers
 * turn a word into a unit axis vector with Y as top, Z as front and X as right. The nested records
 * and classes only carry data for snapshots, screenshots, bill-of-material rows and set_selection
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;
using Xarial.XCad.SolidWorks;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        private static string SelectEdgeByGeometry(
            IModelDoc2 doc,
            IPartDoc partDoc,
            object[]? bodies,
            List<double[]> targetVecs,
            ApproximatePositionFilter position,
            string? edgeTypeFilter)
        {
            // The out count of scanned edges separates an empty search from one whose filters
            // rejected every edge.
            GeometryEdgeLocator.EdgeHit? best = GeometryEdgeLocator.FindBestEdge(
                partDoc,
                targetVecs,
                edgeTypeFilter,
                position,
                out int scanned);

            if (best is null)
            {
                // Zero scanned means nothing could be searched; otherwise every scanned edge was
                // filtered out. This failure JSON carries only scanned and reason, with no success
                // field.
                string reason = scanned == 0
                    ? "No edges found to search — the body may be empty, suppressed, or a surface body. Call get_body_topology to see what exists."
                    : $"No matching edge found among {scanned} scanned — the filter matched none of them. " +
                      "Try edgeType='line', relax the position filters, or call get_body_topology for fresh edge PIDs.";
                return JsonSerializer.Serialize(new
                {
                    scanned,
                    reason,
                });
            }

            // Clearing first makes the found edge the only selected entity, because Select4 is
            // called with append false.
            doc.ClearSelection2(true);
            // The pid is issued even when selection fails, so the caller can still pass it to
            // set_selection as the message suggests.
            bool selected = TrySelectEntity(best.PartEdgeRaw);
            string pid = TopologyHandles.Issue(
                'e',
                TryGetPid(doc, best.PartEdgeRaw));

            // Midpoints are stored in metres: the fields convert them through
            // MeasurementPrecision, and the message multiplies by 1000 with one decimal, so MidX
            // 0.0125 shows as 12.5.
            return JsonSerializer.Serialize(new
            {
                success = selected,
                entityType = "edge",
                midpointXMm = MeasurementPrecision.LengthMmFromMeters(best.MidX),
                midpointYMm = MeasurementPrecision.LengthMmFromMeters(best.MidY),
                midpointZMm = MeasurementPrecision.LengthMmFromMeters(best.MidZ),
                pid,
                isSharp = best.IsSharp,
                isFilletBoundary = EdgeSharpnessRule.IsFilletBoundary(best.IsArc ? "arc" : null, null),
                message = selected
                    ? $"Selected edge at ({best.MidX * 1000:F1}, {best.MidY * 1000:F1}, {best.MidZ * 1000:F1}) mm"
                    : "Edge found but Select4 failed — pass the returned pid to set_selection"
            });
        }

        /// <summary>
        /// Dot product of the first three components; for c = (1, 2, 3) and dir = (0, 1, 0) it
        /// gives 2. Arrays shorter than three elements throw.
        /// </summary>
        private static double DotCentroid(double[] c, double[] dir)
        {
            return c[0] * dir[0] + c[1] * dir[1] + c[2] * dir[2];
        }

        /// <summary>
        /// Parameterless Select4(false, null) on a reflection-bound entity.
        /// </summary>
        private static bool TrySelectEntity(object raw)
        {
            // The typed interface is tried first; if Select4 throws there, control falls through
            // to the late-bound call below.
            if (raw is IEntity ent)
            {
                try { return ent.Select4(false, null); } catch { }
            }
            try
            {
                // The late-bound Select4 may return bool or int. An int counts as success only
                // when it is 1, and null, any other type or any exception gives false.
                object? r = raw.GetType().InvokeMember(
                    "Select4",
                    System.Reflection.BindingFlags.InvokeMethod,
                    binder: null,
                    raw,
                    new object?[] { false, null });
                if (r is bool b) return b;
                if (r is int i) return i == 1;
                return false;
            }
            catch { return false; }
        }

        private static string TryGetPid(IModelDoc2 doc, object raw)
        {
            return EntityPidReader.TryGetEntityPid(doc, raw);
        }

        // ---------- VBA pattern routing ----------

        private static readonly IReadOnlyDictionary<string, string> VbaPatternFiles =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["sketch_basics"] = "SketchBasics.md",
                ["sketch_hole"] = "SketchHole.md",
                ["sketch_hole_edit"] = "SketchHole.md",
                ["sketch_hole_resize"] = "SketchHole.md",
                ["sketchhole"] = "SketchHole.md",
                ["sketch_hole_scaling"] = "SketchHoleScaling.md",
                ["sketch_rib"] = "RibSketch.md",
                ["rib_sketch"] = "RibSketch.md",
                ["rib"] = "RibSketch.md",
            };

        /// <summary>
        /// Allowed dimension role names.
        /// </summary>
        internal static readonly string[] DimensionRoles = [
            "angle", "count", "length", "radius", "distance", "thickness", "depth"
        ];

        /// <summary>
        /// Each pair names a property and the value to assign to it: four options set to true and
        /// two set to false.
        /// </summary>
        private static readonly (string Property, object Value)[] DetectionSettings =
        [
            ("TreatCoincidenceAsInterference", true),
            ("IncludeMultibodyPartInterferences", true),
            ("TreatSubAssembliesAsComponents", true),
            ("IgnoreHiddenBodies", true),
            ("UseTransform", false),
            ("MakeInterferingPartsTransparent", false),
        ];

        internal static readonly string SituationModelMapPath = "[CONTEXT].situation.model.features.map";
        /// <summary>
        /// Digest output uses camelCase names and drops null properties, so FeatureTotal is written
        /// as featureTotal and a null Error is left out.
        /// </summary>
        private static readonly JsonSerializerOptions DigestJson = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        };

        /// <summary>
        /// Entity type names that select-by-id calls accept.
        /// </summary>
        internal static readonly IReadOnlyList<string> KnownSelectByIdTypes =
            ["EXTSKETCHPOINT", "EXTSKETCHSEGMENT", "FACE", "EDGE", "VERTEX", "BODYFEATURE", "PLANE", "AXIS", "DATUMPOINT", "COMPONENT", "SKETCH", "DIMENSION"];

        /// <summary>Directory of the model's file on disk, or null for an unsaved doc.</summary>
        internal static string? ModelDocumentDirOrNull(IModelDoc2 d)
        {
            // An unsaved document has an empty path name, so a blank path or any exception yields
            // null instead of a directory.
            try
            {
                string p = d.GetPathName();
                return string.IsNullOrWhiteSpace(p) ? null : Path.GetDirectoryName(p);
            }
            catch (Exception) { return null; }
        }

        /// <summary>Last value per unique field: first occurrence defines insertion order; repeats overwrite value in place.</summary>
        private static void MergeProperties(List<Dictionary<string, object?>> set, ref PropertyMerge a)
        {
            foreach (Dictionary<string, object?> p in set)
            {
                // Entries whose name under NewDocumentNameKey is missing, not a string or blank
                // are skipped, and so are entries whose "value" is not a string.
                string? name = p.GetValueOrDefault(NewDocumentNameKey) as string;
                if (name is null || string.IsNullOrWhiteSpace(name)) continue;
                if (p.GetValueOrDefault("value") is string value)
                {
                    // A name is appended to order only on first sight, so entries A=1, B=2, A=3
                    // give order [A, B] with A merged to 3.
                    if (!a.merged.ContainsKey(name)) a.order.Add(name);
                     a.merged[name]= value;
                }
            }
        }

        internal static bool TryParseFaceDirection(string word, out double[] vec)
        {
            // Matching is case-sensitive. Any other word yields an empty array and false.
            vec = word switch
            {
                "top" => [0, 1, 0],
                "bottom" => [0, -1, 0],
                "front" => [0, 0, 1],
                "back" => [0, 0, -1],
                "right" => [1, 0, 0],
                "left" => [-1, 0, 0],
                _ => [],
            };
            return vec.Length != 0;
        }

        /// <summary>
        /// Same mapping as TryParseFaceDirection; any unmatched string returns false with an empty
        /// vector.
        /// </summary>
        internal static bool TryParseViewDirection(string d, out double[] vec)
        {
            vec = d switch
            {
                "top" => [0, 1, 0],
                "bottom" => [0, -1, 0],
                "front" => [0, 0, 1],
                "back" => [0, 0, -1],
                "right" => [1, 0, 0],
                "left" => [-1, 0, 0],
                _ => [],
            };
            return vec.Length != 0;
        }

        /// <summary>
        /// One bill-of-material line. Quantity, SuppressedQuantity and UnreadableQuantity are
        /// separate counters, and Instances collects the instance entries. Nullable fields stay
        /// null when a value could not be read, and the paired reason strings can say why.
        /// </summary>
        private sealed class BomRow
        {
            public string Document = "";
            public string DocumentPath = "";
            public string Configuration = "";
            /// <summary>
            /// Defaults to a part, with material status set to the Unavailable name until a
            /// material is read.
            /// </summary>
            public string ComponentType = "Part";
            public string MaterialStatus = ComponentMaterialStatus.Unavailable.ToString();
            public int Quantity;
            public int SuppressedQuantity;
            public int UnreadableQuantity;
            public bool ExcludedFromBom;
            public bool IsEnvelope;
            public string? Material;
            public string? MaterialUnavailableReason;
            public double? MassG;
            public double? VolumeMm3;
            public double[]? BoundingBoxMm;
            public string? GeometryUnavailableReason;
            public readonly List<string> Instances = [];
        }

        /// <summary>
        /// Bundles a string-producing work delegate with how its result is handled and whether it
        /// needs a reentrancy fence.
        /// </summary>
        private readonly record struct SolidWorksThreadProbe(
            Func<string> Work,
            ProbeResultDisposition Disposition,
            bool NeedsReentrancyFence);

        /// <summary>Read-only SolidWorks snapshot that has left SolidWorks's main thread.</summary>
        private sealed record LiveSituationCapture(
            Dictionary<string, object?> Situation,
            List<Dictionary<string, object?>> Features,
            int FeatureTotal);

        /// <summary>
        /// As a record struct it compares by value, so two scopes are equal only when both the
        /// document Guid and the revision match.
        /// </summary>
        internal readonly record struct LocateScope(Guid Document, long DocumentRevision);

        /// <summary>Captured views plus diagnostics for the JSON <c>screenshot</c> tool.</summary>
        private sealed class AgentScreenshotCapture
        {
            public string DocId { get; set; } = "";
            public string? Error { get; set; }
            /// <summary>
            /// View names are matched case-insensitively.
            /// </summary>
            public Dictionary<string, string> CapturedViewPaths { get; set; } =
                new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// A failed capture carries the error and an optional document id, and its view map
            /// stays empty.
            /// </summary>
            public static AgentScreenshotCapture Failed(string error, string docId = "") =>
                new()
                {
                    DocId = docId,
                    Error = error,
                };
        }

        /// <summary>Validated <c>set_selection</c> argument bundle.</summary>
        internal readonly partial record struct SetSelectionRequest(
            SetSelectionMode Mode,
            string? Pid,
            string? Name,
            string? EntityType,
            string? SketchName,
            double? SketchXMm,
            double? SketchYMm,
            double? XMm,
            double? YMm,
            double? ZMm,
            double ToleranceMm,
            bool Append);
    }
}
