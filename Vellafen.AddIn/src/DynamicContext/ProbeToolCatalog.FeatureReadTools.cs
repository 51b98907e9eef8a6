/*
 * Declares the feature-level read tools: paged listing and search of the feature tree, per-feature
 * details and dimensions with their batched forms, parameter snapshots for before/after diffs, and
 * capturing an edit target. The single-feature tools take a pid or a name. The two bulk tools take
 * pids[] and/or names[] and are tied to their single-feature counterparts through RoutedWith.
 * capture_model_snapshot and diff_model_snapshot form a pair: the first stores a baseline, and the
 * second, with snapshotId omitted, compares against the most recent one for the document.
 * list_features gets its schema from ListFeaturesSchema.
 */
using Vellafen.AddIn.Core.Registry;
using System.Collections.Generic;
using System.Text.Json;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static partial class ProbeToolCatalog
{
    /// <summary>
    /// New array per call. Probes lists these after the document reads and before the geometry
    /// tools. Only search_features (query) and resolve_edit_target (featureName) have required
    /// inputs.
    /// </summary>
    private static ProbeToolContract[] FeatureReadTools()
    {
        // The 25-item limit for the bulk tools is stated in their description text; their pids and
        // names arrays declare no maxItems. Each RoutedWith call receives the single-feature
        // tool's name as a literal. Renaming get_feature_details or get_feature_dimensions
        // therefore means changing that argument too, along with the descriptions that cite them.
        return
        [
            Tool(
                "list_features",
                "List features with paging (UI tree order). Each row carries suppressed and rolledBack when they could be read — a row with suppressed=true is NOT live geometry. An absent key means unread, not false.",
                ListFeaturesSchema()),

            Tool(
                "search_features",
                "Search features by name or type. Returns matches[] ranked by score, each with pid, name, type and tags; matchCount is how many matched, and viewIsCompleteTree is false when matches[] carries only the highest-scoring ones — then it cannot prove a feature is absent. list_features pages the whole tree.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        query = new { type = "string", description = "Search query" }
                    },
                    required = new[] { "query" }
                }),

            Tool(
                "get_feature_details",
                "Type-specific parameters for one feature, plus `suppressed` (this configuration) — the ONLY probe reporting suppression, so verify suppress_feature / unsuppress_feature with it. extrude/cutExtrude ALWAYS carry endCondition + endConditionName, and carry depthMm ONLY when that end condition uses one: `depthApplies:false` means ThroughAll/UpToNext/UpToSurface/UpToVertex/UpToBody, so there is NO depth to change — edit the end condition instead. They also carry direction2 (only when the extrude runs both ways), reverseDirection, draftAngleDeg, merge, flipSideToCut, thinFeature, sketchRef/sketchPid; top-level sketchPlane names the plane or face the profile sits on. Own blocks: fillet (filletShape/radiusMm), chamfer, draft, pattern, revolve, shell, loft, sweep, mirror, referencePlane, rib, hole, sheetMetal, sketch. An absent key means unread, never zero. For 2+ features call get_features_bulk ONCE instead of calling this N times.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pid = new { type = "string", description = "Base64 persistent reference ID from search_features or list_features" },
                        name = new { type = "string", description = "Feature name (e.g. Fillet1) - use when pid not available" }
                    }
                }),

            Tool(
                "capture_model_snapshot",
                "Store a parameter-level baseline of this document — every feature's driving parameters and every driving dimension — so a later diff_model_snapshot can say exactly what moved. Call it BEFORE an edit you intend to measure. Returns { snapshotId, featureCount, dimensionCount }. It reads only; it changes nothing.",
                NoProperties),

            Tool(
                "diff_model_snapshot",
                "Compare the document NOW against a baseline taken by capture_model_snapshot. Returns addedFeatures, removedFeatures, changedFeatures (with per-parameter before/after) and changedDimensions (name, unit, before, after). This is how 'what changed since my last edit' is answered, and how an elaborate edit is checked for collateral movement it was not asked to make. Omit snapshotId to diff against the most recent baseline for this document. A diff covers what the PARAMETERS describe — geometry no dimension controls is outside it.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        snapshotId = new { type = "string", description = "Baseline to compare against; defaults to the most recent one for this document." }
                    }
                }),

            Tool(
                "get_feature_dimensions_bulk",
                "BATCHED get_feature_dimensions for many features in one round-trip. Provide pids[] and/or names[] (max 25 total). Returns { items: [{ pid|name, result|error }] } where each result is that feature's dimension rows. Use this for any question that spans more than one feature's dimensions — 'which dimension is the 40 mm', 'list every driving dimension on these features' — instead of calling get_feature_dimensions once per feature, which costs one round each. Entries already fetched this turn are served from the per-session cache.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pids = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Base64 persistent reference IDs to read in one batch."
                        },
                        names = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Feature names to read in one batch (e.g. [\"Boss-Extrude1\", \"Cut-Extrude3\"])."
                        }
                    }
                }).RoutedWith("get_feature_dimensions"),

            Tool(
                "get_features_bulk",
                "BATCHED get_feature_details for many features in one round-trip. Provide pids[] and/or names[] (max 25 total). Returns { items: [{ pid|name, result|error }], cacheHits, cacheMisses }. Use this whenever you need details for 2 or more features instead of calling get_feature_details repeatedly. Each entry is served from the per-session probe cache when available — entries you already fetched this turn are free.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pids = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Base64 persistent reference IDs to fetch in one batch."
                        },
                        names = new
                        {
                            type = "array",
                            items = new { type = "string" },
                            description = "Feature names to fetch in one batch (e.g. [\"Fillet1\", \"Boss-Extrude7\"])."
                        }
                    }
                }).RoutedWith("get_feature_details"),

            Tool("resolve_edit_target",
                "Capture a durable targetRef for a feature you intend to edit. Use before assembly/part edits when you know the owning feature name (from list_features/get_selection) so follow-up mutators can revalidate the exact target. Returns targetRef JSON accepted as targetRef by set_hole_diameter, edit_hole_wizard and create_hole_wizard — those are the only tools with a targetRef parameter. Every other edit tool targets by featureName alone, so do not send targetRef to them.",
                new
                {
                    type = "object",
                    properties = new
                    {
                        featureName = new { type = "string", description = "Owning feature name (e.g. Cut-Extrude2, HoleWzd1)." },
                        componentPath = new { type = "string", description = "Full component instance path in assembly context (required when editing a component feature)." }
                    },
                    required = new[] { "featureName" }
                }),

            Tool(
                "get_feature_dimensions",
                "List EVERY display dimension of a feature (and its absorbed sub-features, e.g. an extrude's profile sketch): selection-format name ('D1@Sketch1'), current valueMm (or valueDeg for angles), owner, and the driven flag. This is THE discovery step before set_dimension — NEVER guess 'D1@...' names. Works on any feature type, including ones get_feature_details reports as unmodeled. driven=true dimensions are reference-only and cannot be set. sizingAxis classifies the whole list: 'linear' (set_dimension takes a listed name), 'radial' (they size a circle — see set_dimension / set_hole_diameter) or 'none' (nothing drives a principal axis).",
                new
                {
                    type = "object",
                    properties = new
                    {
                        pid = new { type = "string", description = "Base64 persistent reference ID from search_features or list_features" },
                        name = new { type = "string", description = "Feature name (e.g. Boss-Extrude1) - use when pid not available" }
                    }
                })
        ];
    }
}
