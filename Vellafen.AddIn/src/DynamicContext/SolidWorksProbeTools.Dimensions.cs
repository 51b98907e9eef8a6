/*
 * Serves the dimension probes: find_dimensions searches a whole document's dimensions by owning
 * feature, role, value and driving status, and get_feature_dimensions lists one resolved feature's
 * dimensions with a resize hint. Both feed a lazy display-dimension walk through
 * CollectDimensionRows and BuildDimensionRow, which turn each dimension into a dictionary row
 * keyed by its settable name and annotated from a shared EquationGraph. SizingAxisOf then
 * classifies the rows as linear, radial or none, and ResizeHint picks the advice to return. The
 * rest supports feature listing: a fingerprint-hashed cache of the feature index, bore-owner
 * lookup, list rows and a completeness check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings;
using Vellafen.Drawings.Model;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.AddIn.Core.DynamicContext
{
    public sealed partial class SolidWorksProbeTools : IAgentToolExecutor
    {
        /// <summary>
        /// Reads every filter from the loose input map and returns one JSON string; a value search
        /// may come in millimetres or degrees, and each has its own tolerance that falls back to a
        /// class default when not given.
        /// </summary>
        private string HandleFindDimensions(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            string role = FirstNonBlank(input, "role");
            // The owner scope goes to the walk itself, so only dimensions under that feature are
            // scanned at all, and it accepts any of three key spellings, first non-blank wins.
            string featureScope = FirstNonBlank(input, "featureName", "feature", "owner");
            // An explicit valueMm wins over the generic value key when both are present.
            double? searchedMm = GetNullableDouble(input, "valueMm") ?? GetNullableDouble(input, "value");
            double? searchedDeg = GetNullableDouble(input, "valueDeg");
            double tolerance = GetNullableDouble(input, "toleranceMm") ?? DefaultDimensionSearchToleranceMm;
            double toleranceDeg = GetNullableDouble(input, "toleranceDeg") ?? DefaultDimensionSearchToleranceDeg;
            // Driving-only filtering is on unless the caller turns it off.
            bool drivingOnly = GetBool(input, "drivingOnly", defaultValue: true);

            // Disposed when the method returns, so the user's selection is put back after the walk
            // only if the walk changed it.
            using var selection = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);

            // The graph is read once and shared by the row annotation and the decorative-parameter
            // list.
            var equations = EquationGraph.Read(doc);
            List<Dictionary<string, object>> rows = CollectDimensionRows(
                DisplayDimensionWalk.FromDocument(doc, featureScope),
                MaxDocumentDimensionsEmitted,
                out bool truncated,
                equations: equations);

            List<Dictionary<string, object>> decorative = DecorativeParameterRows(equations);

            // All filters must pass together; with drivingOnly false the driving check is skipped
            // entirely rather than inverted.
            var matched = rows
                .Where(row => row.ContainsKey(NewDocumentNameKey))
                .Where(row => !drivingOnly || IsDrivingDimension(row))
                .Where(row => MatchesSearchedRole(row, role))
                .Where(row => MatchesSearchedValue(row, searchedMm, tolerance, searchedDeg, toleranceDeg))
                .ToList();

            Logger.Info($"[Probe] find_dimensions: walked={rows.Count}, matched={matched.Count}, truncated={truncated}");

            // totalScanned counts rows built before filtering, so it is bounded by the emit cap;
            // the decorative hint is appended in both branches and adds nothing when empty.
            return JsonSerializer.Serialize(new
            {
                dimensions = matched,
                count = matched.Count,
                totalScanned = rows.Count,
                truncated,
                sizingAxis = SizingAxisOf(matched),
                decorativeParameters = decorative,
                _hint = (matched.Count > 0
                    ? SetDimensionDirectlyHint
                    : NoDimensionMatchedHint(searchedMm ?? searchedDeg, role, featureScope, rows.Count))
                        + DecorativeParameterHint(decorative),
            });
        }

        // A parameter the graph never reaches is readable and not operable: naming it changes
        // nothing, so a caller is told so rather than shown it as though it drove something.
        internal static List<Dictionary<string, object>> DecorativeParameterRows(EquationGraph equations)
        {
            // Each global that drives nothing becomes a row under the same name key the dimension
            // rows use, carrying its value and expression text.
            return equations.GlobalsThatDriveNothing()
                .Select(relation => new Dictionary<string, object>
                {
                    [NewDocumentNameKey] = relation.Lhs,
                    ["value"] = relation.Value,
                    ["expression"] = relation.Expression,
                })
                .ToList();
        }

        internal static string DecorativeParameterHint(List<Dictionary<string, object>> decorative)
        {
            // Returning an empty string lets the caller concatenate unconditionally.
            if (decorative.Count == 0)
            {
                return "";
            }

            // The leading space separates this text from whatever hint it is appended to.
            return $" {decorative.Count} declared parameter(s) drive no dimension in this document ("
                + string.Join(", ", decorative.Select(row => row[NewDocumentNameKey])) + "). A parameter nothing references is a "
                + "number beside the model, not a number the model is built from: whatever it names, the geometry is free "
                + "to disagree with it. Reference it from a dimension with set_equation, or stop stating it.";
        }

        /// <summary>
        /// scanned is the unfiltered row count, so zero means the walk itself yielded no usable
        /// dimension in the scope.
        /// </summary>
        private static string NoDimensionMatchedHint(double? searched, string? role, string? featureScope, int scanned)
        {
            if (scanned == 0)
            {
                return "No driving dimension exists anywhere in this document"
                    + (featureScope != null ? " under '" + featureScope + "'" : "") + ". "
                    + NoAxisDimensionResizeHint;
            }

            // Names only the filters the caller actually supplied; for example a value and a role
            // give "none matched the value + the role".
            var criteria = new List<string>();
            if (searched != null)
            {
                criteria.Add("the value");
            }
            if (role != null)
            {
                criteria.Add("the role");
            }
            if (featureScope != null)
            {
                criteria.Add("the owning feature");
            }

            return $"{scanned} driving dimension(s) exist but none matched {string.Join(" + ", criteria)}. "
                + "Re-call with a wider toleranceMm, drop the role filter, or call find_dimensions with no "
                + "filter to list every dimension and pick from it — do not invent a 'D1@Sketch1' name.";
        }

        /// <summary>
        /// Walks a live display-dimension enumeration into the row shape every dimension tool answers in, capped so a
        /// pathological document cannot balloon the response.
        /// </summary>
        /// <param name="walk">A lazy walk over live dimensions; feature walks must be realized inside their selection scope.</param>
        /// <param name="emitCap">Maximum rows to emit before flagging truncation.</param>
        /// <param name="truncated">True when more dimensions existed than <paramref name="emitCap"/>.</param>
        internal static List<Dictionary<string, object>> CollectDimensionRows(
            IEnumerable<DisplayDimensionEntry> walk,
            int emitCap,
            out bool truncated,
            EquationGraph? equations = null)
        {
            // Rows that BuildDimensionRow rejects do not count toward the cap, so the walk can
            // visit more entries than emitCap.
            var rows = new List<Dictionary<string, object>>();
            truncated = false;

            foreach (var entry in walk)
            {
                // The cap is checked before building the next entry, so truncation is flagged only
                // when one more entry existed: with a cap of 2, a walk of three yields two rows
                // and true, a walk of exactly two yields two rows and false.
                if (rows.Count >= emitCap)
                {
                    truncated = true;
                    break;
                }

                // A missing graph becomes the empty graph so row building never handles null.
                var row = BuildDimensionRow(entry, equations ?? EquationGraph.Empty);
                if (row != null)
                {
                    rows.Add(row);
                }
            }

            return rows;
        }

        private string HandleGetFeatureDimensions(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
        {
            // Either a persistent id or a name identifies the feature; both blank is rejected
            // before the document is touched.
            string featurePid = FirstNonBlank(input, "featurePid", "pid");
            string? featureName = FirstNonBlank(input, "featureName", "name");
            if (string.IsNullOrWhiteSpace(featureName) && string.IsNullOrWhiteSpace(featurePid))
            {
                return JsonSerializer.Serialize(new { error = "name or pid is required" });
            }

            // Only the id's length is logged, not its content.
            Logger.Info($"[Probe] get_feature_dimensions input: pid={(string.IsNullOrEmpty(featurePid) ? "(empty)" : featurePid.Length + " chars")}, name='{featureName}'");

            using var selection = SelectionPreserver.Capture(doc, SelectionRestorePolicy.IfChanged);

            var feature = ResolveFeatureByNameOrPid(doc, featureName, featurePid,
                "get_feature_dimensions",
                out string resolvedPid, out string error);

            // The equation graph is read only once a feature has been resolved.
            return feature is null
                ? JsonSerializer.Serialize(new { error = "Feature not found: name='" + featureName + "'. Use list_features() to discover exact feature names, then retry." })
                : FeatureDimensionsJson(feature, resolvedPid, EquationGraph.Read(doc));
        }

        /// <summary>
        /// The get_feature_dimensions body over a resolved feature.
        /// </summary>
        internal static string FeatureDimensionsJson(
            IFeature feature, string? resolvedPid, EquationGraph? equations)
        {
            // Shared body behind get_feature_dimensions, usable with an already resolved feature;
            // a null pid is reported as an empty string.
            string featureName = feature.Name ?? "";

            var rows = CollectDimensionRows(
                DisplayDimensionWalk.FromFeature(feature),
                MaxFeatureDimensionsEmitted,
                out bool truncated,
                equations: equations);

            Logger.Info($"[Probe] get_feature_dimensions: feature='{featureName}', dims={rows.Count}, truncated={truncated}");

            // Computed once so the reported axis and the hint always agree.
            string sizingAxis = SizingAxisOf(rows);
            return JsonSerializer.Serialize(new
            {
                name = featureName,
                pid = resolvedPid ?? "",
                dimensions = rows,
                truncated,
                sizingAxis,
                _hint = ResizeHint(sizingAxis, rows.Count, feature.GetTypeName2()),
            });
        }

        /// <summary>
        /// Linear beats radial: a feature with one diameter and one linear dimension reports
        /// linear; rows without an integer type are ignored, so an angular-only or untyped list
        /// reports none.
        /// </summary>
        internal static string SizingAxisOf(List<Dictionary<string, object>> dimensions)
        {
            if (HasLinearSizeDimension(dimensions))
            {
                return SizingAxisLinear;
            }

            return HasCircularDimension(dimensions) ? SizingAxisRadial : SizingAxisNone;
        }

        /// <summary>
        /// For the none axis the advice depends on whether any dimension was listed at all, for
        /// example angular-only rows get the general no-axis hint, while zero rows get the stronger
        /// warning not to invent a name.
        /// </summary>
        internal static string ResizeHint(string sizingAxis, int listedCount, string? featureTypeName)
        {
            return sizingAxis switch
            {
                SizingAxisLinear => SetDimensionDirectlyHint,
                SizingAxisRadial => RadialResizeHint + RadialToolSuffix(featureTypeName),
                _ when listedCount > 0 => NoAxisDimensionResizeHint,
                _ => "No driving dimension controls a principal axis of this feature: add one with sketch_set_dimension, "
                     + "read the extrude's own depth dimension with get_feature_dimensions on the Boss-Extrude rather than its sketch, "
                     + "or drive an undimensioned circle with set_hole_diameter. "
                     + "This feature lists NO driving dimensions, so do not invent 'D1@Sketch1' — it does not exist.",
            };
        }

        /// <summary>
        /// Hole Wizard features are checked first and get their own suffix; other bore-cutting
        /// types get the bore suffix, anything else none.
        /// </summary>
        private static string RadialToolSuffix(string? featureTypeName)
        {
            if (HoleStrategyClassifier.IsHoleWizard(featureTypeName))
            {
                return HoleWizardResizeSuffix;
            }

            return CutsABore(featureTypeName) ? BoreResizeSuffix : "";
        }

        /// <summary>
        /// A bore is any simple hole type, any revolve cut, or a feature whose family classifies as
        /// revolve boss/cut.
        /// </summary>
        private static bool CutsABore(string? featureTypeName)
        {
            return HoleStrategyClassifier.IsSimpleHoleType(featureTypeName)
                || HoleStrategyClassifier.IsRevolveCut(featureTypeName)
                || FeatureParameterExtractor.ClassifyFeatureFamily(featureTypeName) == FeatureParameterExtractor.FeatureFamily.RevolveBossCut;
        }

        private static bool IsCircularDimensionType(int type)
        {
            // Radial and diameter display types both count as circular sizing.
            return type is
                (int)swDimensionType_e.swRadialDimension or
                (int)swDimensionType_e.swDiameterDimension;
        }

        private static bool HasCircularDimension(List<Dictionary<string, object>> dimensions)
        {
            return dimensions.Any(row =>
                row.TryGetValue("type", out var type) &&
                type is int kind &&
                IsCircularDimensionType(kind));
        }

        /// <summary>
        /// Any typed row that is neither angular nor circular counts as a linear size; rows without
        /// an integer type are skipped.
        /// </summary>
        private static bool HasLinearSizeDimension(List<Dictionary<string, object>> dimensions)
        {
            foreach (var row in dimensions)
            {
                if (!row.TryGetValue("type", out var type) || type is not int kind)
                {
                    continue;
                }

                if (kind != (int)swDimensionType_e.swAngularDimension && !IsCircularDimensionType(kind))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null, dropping the dimension, when it has no settable name or any step throws;
        /// the owner is always written first.
        /// </summary>
        private static Dictionary<string, object>? BuildDimensionRow(DisplayDimensionEntry entry, EquationGraph equations)
        {
            try
            {
                IDisplayDimension dd = entry.Display;
                var row = new Dictionary<string, object>
                {
                    ["owner"] = entry.OwnerName,
                };

                // Only a name that can be set back becomes the row key; without one the row is
                // discarded further down.
                string? docName = DimensionSelectionName.Settable(entry.SelectionName);
                if (docName != null)
                {
                    row[NewDocumentNameKey] = docName;
                }

                // When Type2 cannot be read the row has no type key, so SizingAxisOf ignores it.
                int? displayType = ComInteropHelpers.SafeInvokeInt(dd, "Type2");
                if (displayType.HasValue)
                {
                    row["type"] = displayType.Value;
                }

                // The underlying dimension may be null; classification then relies on the display
                // type alone.
                var raw = ComInteropHelpers.SafeInvokeObject(dd, "GetDimension2", 0);
                DimensionKind kind = DimensionKindReader.Classify(raw as IDimension, displayType);
                bool isAngular = kind == DimensionKind.Angular;
                DimensionValueProjection.Project(
                    row,
                    kind,
                    SketchExtractor.TryReadDimensionSystemValue(dd));

                // The driven flag is read from the underlying dimension when there is one,
                // otherwise from the display dimension.
                bool? driven = ComInteropHelpers.SafeInvokeDimensionIsDriven(raw ?? dd);
                if (driven.HasValue)
                {
                    row["driven"] = driven.Value;
                }

                if (raw is { } rawUk)
                {
                    int? tolType = ComInteropHelpers.SafeInvokeInt(rawUk, "GetToleranceType");
                    object? tolRaw = ComInteropHelpers.SafeInvokeObject(rawUk, "GetToleranceValues");
                    // Tolerance values can arrive as a typed double array or an object array of
                    // numbers; any other shape yields no tolerance fields.
                    double[]? tolDeltas = tolRaw switch
                    {
                        double[] typed => typed,
                        object[] arr => Array.ConvertAll(arr, NumberTokens.Read),
                        _ => null,
                    };

                    // Angular dimensions get degree tolerance fields, all others millimetre
                    // fields.
                    AddToleranceFields(row, tolType, tolDeltas, isAngular);
                }

                // Checked after value and tolerance fields are written, and before the role,
                // attachment and equation steps that depend on the name.
                if (!row.ContainsKey(NewDocumentNameKey))
                {
                    return null;
                }

                // The role reads the OWNING FEATURE's type, not the dimension's own display type.
                string? role = InferDimensionRole(entry.OwnerTypeName, kind);
                if (role != null)
                {
                    row["role"] = role;
                }

                DimensionAttachmentReader.Apply(row, DimensionAttachmentReader.Read(dd));

                // The name key is guaranteed present by the check above, so the equation link
                // always receives a name string.
                DimensionEquationLink.Apply(row, equations, row[NewDocumentNameKey] as string);

                return row;
            }
            catch
            {
                return null;
            }
        }

        // Flat fields, not a nested tolerance object. Written only when the dimension actually
        // carries a tolerance, so a bare value reads no differently.
        internal static void AddToleranceFields(
            Dictionary<string, object> row, int? toleranceType, double[]? toleranceDeltas, bool isAngular)
        {
            // Nothing is written for a missing or zero tolerance type, or fewer than two deltas.
            if (!toleranceType.HasValue || toleranceType.Value == 0 ||
                toleranceDeltas == null || toleranceDeltas.Length < 2)
            {
                return;
            }

            row["toleranceType"] = toleranceType.Value;
            row["toleranceTypeName"] = ComInteropHelpers.GetToleranceTypeName(toleranceType.Value);

            if (isAngular)
            {
                // The first delta is the lower bound and the second the upper, converted from
                // radians.
                row["toleranceMinDeg"] = MeasurementPrecision.AngleDegFromRadians(toleranceDeltas[0]);
                row["toleranceMaxDeg"] = MeasurementPrecision.AngleDegFromRadians(toleranceDeltas[1]);
            }
            else
            {
                // Converted from metres, so deltas of -0.0001 and 0.0002 become -0.1 mm and 0.2
                // mm.
                row["toleranceMinMm"] = MeasurementPrecision.LengthMmFromMeters(toleranceDeltas[0]);
                row["toleranceMaxMm"] = MeasurementPrecision.LengthMmFromMeters(toleranceDeltas[1]);
            }
        }

        /// <summary>
        /// Builds ordered feature entries with a hole flag and caches the resulting index under a
        /// hash of the tree's content; without bore owners an empty case-insensitive set is used,
        /// so hole detection rests on type names.
        /// </summary>
        private static CadModelIndex BuildFeatureIndex(List<FeatureTreeNode> flat, IReadOnlySet<string>? boreOwners = null)
        {
            var familyOwners = boreOwners ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();
            var entries = new List<CadModelIndex.FeatureEntry>(flat.Count);
            var fingerprint = new System.Text.StringBuilder(flat.Count * 24);
            for (int i = 0; i < flat.Count; i++)
            {
                var node = flat[i];
                string featureName = node.Name ?? "";
                // Type name falls back to the node type, then to empty.
                string typeName = node.TypeName ?? node.NodeType ?? "";
                bool isHole = FeatureFamilyQuery.IsHole(typeName, familyOwners.Contains(featureName));
                entries.Add(new CadModelIndex.FeatureEntry
                {
                    Name = featureName,
                    TypeName = typeName,
                    Order = i,
                    IsHole = isHole,
                });
                // Length prefixes keep different splits apart: name "ab" with type "c" gives
                // "2|ab1|c", name "a" with type "bc" gives "1|a2|bc"; the hole marker makes the
                // flag part of the key too.
                fingerprint.Append(featureName.Length).Append('|').Append(featureName)
                .Append(typeName.Length).Append('|').Append(typeName)
                    .Append(isHole ? '#' : ';');
            }

            return ProbeResultCache.GetOrBuildModelIndex("feat:" + FnvHash(fingerprint.ToString()),
                () => CadModelIndex.FromFeatures(entries));
        }

        /// <summary>
        /// Without a cache the tree is extracted fresh every call; with one it is looked up under
        /// the document's path-and-title key.
        /// </summary>
        private List<FeatureTreeNode> IdentityFeatureTree(IModelDoc2 doc, ProbeResultCache? cache)
            => cache is null
                ? ExtractFeatureTree(doc)
                : cache.GetOrBuildIdentityFeatureTree(DocumentKey(doc), () => ExtractFeatureTree(doc));

        private static string DocumentKey(IModelDoc2 doc)
        {
            // Any failure reading path or title gives an empty key.
            try { return (doc.GetPathName() ?? string.Empty) + "|" + (doc.GetTitle() ?? string.Empty); }
            catch { return string.Empty; }
        }

        /// <summary>
        /// On any failure the scan is logged and an empty case-insensitive set is returned, so
        /// feature-name lookups in it still ignore case.
        /// </summary>
        private static IReadOnlySet<string> BoreOwners(IModelDoc2 doc)
        {
            try
            {
                // The index is built with the face adjacency the walk collects alongside it.
                return BodyTopologyHelper.BuildIndex(doc).BoreOwningFeatureNames();
            }
            catch (Exception ex)
            {
                Logger.Warn("[Probe] bore-owner scan failed, hole filtering falls back to type names: " + ex.Message);
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase).ToReadOnlySet();
            }
        }

        /// <summary>
        /// An empty family list never asks for holes.
        /// </summary>
        private static bool WantsHoles(IReadOnlyList<FeatureParameterExtractor.FeatureFamily> families)
        {
            for (int i = 0; i < families.Count; i++)
            {
                if (families[i] is FeatureParameterExtractor.FeatureFamily.Hole) { return true; }
            }

            return false;
        }

        /// <summary>
        /// 64-bit FNV-1a over the string's UTF-16 code units, xor then multiply per character,
        /// rendered as sixteen lowercase hex digits.
        /// </summary>
        private static string FnvHash(string s)
        {
            const ulong offsetBasis = 0xcbf29ce484222325UL;
            const ulong prime = 0x100000001b3UL;
            ulong hash = offsetBasis;
            foreach (char c in s)
            {
                hash ^= c;
                hash *= prime;
            }

            return hash.ToString("x16");
        }

        /// <summary>
        /// True only when one page holds every feature, no type or name filter is set (whitespace
        /// counts as unset), the document is not an assembly and depth was not cut; for example 40
        /// of 40 unfiltered part features gives true.
        /// </summary>
        internal static bool ComputeViewIsCompleteTree(
            int pageCount,
            int total,
            string? typeFilter,
            string? nameFilter,
            bool isAssemblyDoc,
            bool truncatedAtMaxDepth)
        {
            if (pageCount != total) return false;
            if (!string.IsNullOrWhiteSpace(typeFilter)) return false;
            if (!string.IsNullOrWhiteSpace(nameFilter)) return false;
            if (isAssemblyDoc) return false;
            if (truncatedAtMaxDepth) return false;
            return true;
        }

        /// <summary>
        /// Page size comes straight from the shared probe limits.
        /// </summary>
        internal static int EffectiveFeatureListPageSize => ProbeLimits.FeatureListPageSize;

        /// <summary>
        /// Missing pid becomes an empty string and missing type falls back to node type, then
        /// "Unknown".
        /// </summary>
        internal static Dictionary<string, object> BuildFeatureListRow(FeatureTreeNode n)
        {
            string name = n.Name ?? "";
            string path = n.Path ?? "";
            var row = new Dictionary<string, object>
            {
                ["pid"] = n.PersistentReferenceId ?? "",
                [NewDocumentNameKey] = name,
                ["type"] = n.TypeName ?? n.NodeType ?? "Unknown",
            };

            // The path is written only when it differs from the name under ordinal comparison,
            // keeping top-level rows short.
            if (!string.Equals(path, name, StringComparison.Ordinal))
            {
                row["path"] = path;
            }

            // Suppression and rollback flags are copied only when stored as booleans; otherwise
            // the key is absent.
            if (n.Properties.TryGetValue("isSuppressed", out object? supRaw) && supRaw is bool b)
                row["suppressed"] = b;
            if (n.Properties.TryGetValue("isRolledBack", out object? rbRaw) && rbRaw is bool br)
                row["rolledBack"] = br;

            return row;
        }
    }
}
