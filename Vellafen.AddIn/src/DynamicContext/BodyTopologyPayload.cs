namespace Vellafen.AddIn.Core.DynamicContext
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Vellafen.FeatureEngine.Context;
    using Vellafen.Shared;

    /// <summary>
    /// What an agent sees instead of an uncapped dump of every face, edge and vertex.
    /// </summary>
    internal static class BodyTopologyPayload
    {
        /// <summary>
        /// Ranks at most count faces, best first, with each score rounded to three decimals.
        /// </summary>
        internal static List<object> RankFaces(CadModelIndex index, int count) =>
            // The handle each face is offered under is what lets a face taken from here be handed
            // straight to create_fillet / create_chamfer as facePids.
            index.RankFaces(count).Select(r => (object)new
            {
                // The 'f' prefix marks the handle as a face handle issued for this face's Pid.
                handle = TopologyHandles.Issue('f', r.Face.Pid),
                bodyIndex = r.Face.BodyIndex,
                bodyName = r.Face.BodyName,
                type = r.Face.Type,
                areaMm2 = r.Face.AreaMm2,
                radiusMm = r.Face.RadiusMm,
                boxCenterMm = r.Face.BoxCenterMm,
                // How many edges border it, and which role tags it carries — the two facts a fillet
                // or chamfer pass selects a face on.
                degree = index.DegreeOf(r.Face.Pid),
                edgeCount = r.Face.EdgePids?.Length ?? 0,
                roleTags = index.TagsOf(r.Face.Pid),
                score = Math.Round(r.Score, 3),
            }).ToList();

        /// <summary>
        /// The note appended so a thinned response is never read as a complete one.
        /// </summary>
        internal static readonly string EntityListsWithheldNote =
            "faces[], edges[] and vertices[] are withheld: a body carries far more of them than a " +
            $"decision needs, and the list gets cut at whatever the budget reaches rather than at " +
            $"what matters. rankedFaces[] above is the same data chosen by RANK — each carries its " +
            $"handle, adjacency degree, edgeCount and role tags, and that handle goes straight to " +
            $"create_fillet / create_chamfer as facePids. To act on a face's EDGES, pass that face " +
            $"to create_fillet with selectFaceEdges, or name them with edgeSelector, which is " +
            $"re-read inside the tool — an edge handle from locate_edge goes stale the moment the " +
            $"first fillet consumes an edge, so spend one in the same round you got it. For a face " +
            $"that is not ranked, scope this call with faceType or bodyIndex, or use locate_face / " +
            $"select_entity_by_geometry. Raise maxFaces to {500} " +
            $"only when you genuinely need every entity.";
    }

    /// <summary>
    /// The raw input for <c>get_body_topology</c>, normalised once.
    /// </summary>
    internal readonly record struct BodyTopologyRequest(BodyTopologyScope Scope, int RankedFaceCount)
    {
        /// <summary>
        /// Argument keys as read from the get_body_topology input.
        /// </summary>
        internal const string ComponentNameKey = "componentName";
        internal const string BodyIndexKey = "bodyIndex";
        internal const string FaceTypeKey = "faceType";
        internal const string MaxFacesKey = "maxFaces";

        /// <summary>
        /// True only at the 500 ceiling, which matches the maxFaces limit given in
        /// EntityListsWithheldNote.
        /// </summary>
        internal bool WantsEveryEntity => RankedFaceCount >= ProbeLimits.RankedFacesMax;

        /// <summary>
        /// Reads the scope arguments and clamps maxFaces to 1..500, defaulting to 24.
        /// </summary>
        internal static BodyTopologyRequest From(IReadOnlyDictionary<string, object> input)
        {
            // A missing maxFaces means 24. Values outside the range are clamped, so 0 becomes 1
            // and 900 becomes 500.
            return new BodyTopologyRequest(
                new BodyTopologyScope(
                    ToolInputReader.GetString(input, ComponentNameKey),
                    ToolInputReader.GetNullableInt(input, BodyIndexKey),
                    ToolInputReader.GetString(input, FaceTypeKey)),
                Math.Clamp(
                    ToolInputReader.GetNullableInt(input, MaxFacesKey) ?? ProbeLimits.RankedFacesDefault,
                    1,
                    ProbeLimits.RankedFacesMax));
        }
    }
}
