/*
 * Builds, once per sketch, a list of relation entries. Each entry has its type, its member entity
 * objects, their persistent ids, and a ready-made dictionary of shared output data. Build reads
 * the relations through SketchConstraintReader and turns each one into an Entry with BuildEntry.
 * Relations that throw are skipped. Later, RelationsInvolving scans the cached entries for each
 * sketch entity. It matches an entity by object reference or by persistent id and returns a fresh
 * copy of each matching entry's shared data.
 */
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Base;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Core;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction.SketchParts
{
    /// <summary>
    /// Compiles the sketch's typed relations ONCE so each entity resolves its constraints
    /// without rescanning all relations per entity.
    /// </summary>
    internal sealed class SketchRelationIndex
    {
        /// <summary>
        /// Members and MemberPersistentIds are filled in parallel, so index i in one matches index
        /// i in the other. Shared is the template that RelationsInvolving copies.
        /// </summary>
        internal sealed record Entry(
            ISketchRelation Relation,
            int? RelationType,
            IReadOnlyList<object> Members,
            IReadOnlyList<string?> MemberPersistentIds,
            IDictionary<string, object> Shared);

        /// <summary>
        /// A single shared instance with no entries. It is returned when the sketch has no relation
        /// array, so callers never get null from Build.
        /// </summary>
        private static readonly SketchRelationIndex EmptyIndex =
            new(new List<Entry>(), 0);

        private readonly List<Entry> _entries;

        private SketchRelationIndex(List<Entry> entries, int relationCount)
        {
            _entries = entries;
            RelationCount = relationCount;
        }

        public static SketchRelationIndex Empty => EmptyIndex;

        /// <summary>
        /// Counts every raw slot in the relation array, including non-relations and relations whose
        /// BuildEntry threw. It can therefore be larger than Entries.Count.
        /// </summary>
        public int RelationCount { get; }

        public IReadOnlyList<Entry> Entries => _entries;

        public static SketchRelationIndex Build(ISketch sketch, IModelDoc2 modelDoc)
        {
            object?[]? relations = SketchConstraintReader.GetSketchRelations(sketch);
            // A null array gives the empty index. An empty array gives a new index with a count of
            // 0.
            if (relations == null) return EmptyIndex;

            var entries = new List<Entry>(relations.Length);

            foreach (object? relationObj in relations)
            {
                // Null and non-ISketchRelation slots are skipped, but they still count toward
                // RelationCount.
                if (relationObj is not ISketchRelation relation) continue;

                try
                {
                    entries.Add(BuildEntry(relation, modelDoc));
                }
                catch
                {
                    // Relations that throw are skipped.
                }
            }

            return new SketchRelationIndex(entries, relations.Length);
        }

        /// <summary>
        /// Scans every entry, so each call costs time in proportion to the relation count. Each
        /// match is a new dictionary copied from Shared, so callers can add keys without changing
        /// the index. The copy is shallow, so nested values such as the "entities" list are still
        /// shared.
        /// </summary>
        public List<Dictionary<string, object>> RelationsInvolving(
            object entity,
            string? entityPersistentId)
        {
            var results = new List<Dictionary<string, object>>();

            foreach (Entry entry in _entries)
            {
                if (!Involves(entry.Members, entry.MemberPersistentIds, entity, entityPersistentId)) continue;

                results.Add(new Dictionary<string, object>(entry.Shared, StringComparer.Ordinal));
            }

            return results;
        }

        /// <summary>
        /// Returns on the first member that matches. For example, with members [A, B] and ids
        /// ["p1", null], a different wrapper object for A that carries id "p1" matches at i = 0
        /// through the id check.
        /// </summary>
        internal static bool Involves(
            IReadOnlyList<object> members,
            IReadOnlyList<string?> memberPersistentIds,
            object entity,
            string? entityPersistentId)
        {
            for (int i = 0; i < members.Count; i++)
            {
                // Reference identity is checked first, so an entity with no id still matches when
                // it is the same object.
                if (ReferenceEquals(members[i], entity)) return true;

                // A blank entity id never matches by id. This stops null or empty ids from making
                // unrelated entities count as equal.
                if (!string.IsNullOrWhiteSpace(entityPersistentId) &&
                    i < memberPersistentIds.Count &&
                    string.Equals(memberPersistentIds[i], entityPersistentId, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Collects everything that does not depend on the querying entity, so RelationsInvolving
        /// only has to copy it.
        /// </summary>
        private static Entry BuildEntry(ISketchRelation relation, IModelDoc2 modelDoc)
        {
            // Try GetRelationType first, then GetType as fallback.
            int? relType = ComInteropHelpers.SafeInvokeInt(relation, "GetRelationType");
            // The relation type comes from GetType only when GetRelationType gives no value. If
            // both give none, the entry has no "type" or "typeName", and its RelationType is null.
            int? type = relType ?? ComInteropHelpers.SafeInvokeInt(relation, "GetType");

            var shared = new Dictionary<string, object>(StringComparer.Ordinal);
            if (type.HasValue)
            {
                shared["type"] = type.Value;
                shared["typeName"] = SketchNameMaps.GetConstraintTypeName(type.Value);
            }

            var members = new List<object>();
            var memberPersistentIds = new List<string?>();
            var entitiesList = new List<Dictionary<string, object>>();

            // A non-array or failed GetEntities result leaves the relation with no members, so no
            // entity will ever match it.
            if (ComInteropHelpers.SafeInvokeObject(relation, "GetEntities") is object[] rawEntities)
            {
                foreach (object? rawEntity in rawEntities)
                {
                    // Null slots are skipped before an index is given out, so the indices passed
                    // to Extract stay contiguous.
                    if (rawEntity == null) continue;

                    Dictionary<string, object> entityData =
                        SketchEntityReferenceReader.Extract(rawEntity, members.Count, modelDoc);

                    members.Add(rawEntity);
                    // An id is added for every member, even when missing, so both lists keep the
                    // same length.
                    memberPersistentIds.Add(entityData.TryGetValue("persistentReferenceId", out var id)
                        ? id as string
                        : null);

                    // A member with empty extracted data still counts for matching, but it is left
                    // out of "entities". So "entityCount" can be lower than the member count.
                    if (entityData.Count > 0) entitiesList.Add(entityData);
                }
            }

            if (entitiesList.Count > 0)
            {
                shared["entities"] = entitiesList;
                shared["entityCount"] = entitiesList.Count;
            }

            // Entity types are added only when the relation has at least one member.
            if (members.Count > 0)
            {
                // Resolve each member's SolidWorks entity type and include it in the relation data.
                SketchConstraintReader.AddEntityTypes(relation, shared);
            }

            // Symmetry relations: GetDefinitionEntities2 holds the symmetry line.
            if (type == (int)swConstraintType_e.swConstraintType_SYMMETRIC &&
                ComInteropHelpers.SafeInvokeObject(relation, "GetDefinitionEntities2") is object axis)
            {
                // -1 is passed as the index because the symmetry line is not one of the members.
                // It is stored only under "symmetryLine" and never used for matching.
                Dictionary<string, object> axisData = SketchEntityReferenceReader.Extract(axis, -1, modelDoc);

                if (axisData.Count > 0)
                    shared["symmetryLine"] = axisData;
            }

            return new(relation, type, members, memberPersistentIds, shared);
        }
    }
}
