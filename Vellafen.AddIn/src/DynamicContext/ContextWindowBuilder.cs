/*
 * Builds one compact JSON object for a model request from the AgentSession's current state: goal,
 * intent, document, plan, observations, known entities and feature-tree head. Build reads each
 * value from the session and passes it through a bounding helper that caps list lengths, string
 * lengths or serialized size. The serializer options drop null members, so flags such as
 * activeDocUnsaved or hasAttachmentContext are either written as true or left out, never written
 * as false. CapOpaque and HeaviestMember shrink arbitrary objects by removing their largest
 * top-level members until they fit.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.Concepts;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Models.Core;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

public static class ContextWindowBuilder
{
	/// <summary>
	/// Count caps take the first N items in whatever order the source supplies them.
	/// </summary>
	internal const int MaxKnownEntitiesEmitted = 48;

	internal const int MaxModifiedEmitted = 32;

	internal const int MaxCachedObservationsEmitted = 8;

	internal const int MaxFeatureTreeHeadEmitted = 28;

	internal const int MaxObservationsSummaryChars = 1500;

	internal const int MaxGoalChars = 16000;

	internal const int MaxOpaqueObjectChars = 8000;

	internal const int MaxPlanStepsEmitted = 20;

	internal const int MaxPlanStepTextChars = 300;

	internal const int MaxPlanStepNoteChars = 300;

	internal const int MaxLightStatsTypeEntries = 24;

	internal const int MaxDocMetaChars = 2000;

	internal const int MaxConfigurationNamesEmitted = 12;

	internal const int ContextEntityLabelChars = 80;

	/// <summary>
	/// With includeActivePlan false, or when the plan is completed, the default BoundedPlanView
	/// leaves activePlan and activePlanStepsOmitted out. modelCallCap is written through unchanged.
	/// </summary>
	public static string Build(AgentSession session, int modelCallCap, bool includeActivePlan = true)
	{
		List<string> knownEntities = DescribeKnownEntities(session.Memory.SnapshotKnownEntitiesMostRecentFirst(MaxKnownEntitiesEmitted));
		IReadOnlyCollection<string> identifiers = session.Memory.SnapshotModifiedFeatures();
		bool hasAttachmentContext = session.HasAttachmentContext;
		string fileKind = (hasAttachmentContext ? ResolveAttachmentKind(session) : null);
		string turnGoal = TruncateGoal(session.Goal);
		BoundedPlanView boundedPlanView;
		if (includeActivePlan)
		{
			ActivePlanState? activePlan = session.ActivePlan;
			boundedPlanView = ((activePlan != null && !activePlan.Completed) ? BuildBoundedPlanView(activePlan, turnGoal) : default(BoundedPlanView));
		}
		else
		{
			boundedPlanView = default(BoundedPlanView);
		}
		string intent = session.TurnIntent.Token();
		string? openBriefToken = session.OpenBrief?.Token;
		string docId = session.DocId;
		DocHandle lastSeenDocHandle = session.LastSeenDocHandle;
		string activeDoc = lastSeenDocHandle?.DisplayName ?? string.Empty;
		// This is typed as object so that a saved or absent document yields null, and the member
		// is dropped rather than written as false.
		object unsaved = ((lastSeenDocHandle != null && !lastSeenDocHandle.IsSaved) ? ((object)true) : null);
		object liveSituation = CapOpaque(session.LiveSituation, MaxOpaqueObjectChars);
		long docRevision = session.ProbeCache.DocRevision;
		long chatEpoch = session.ChatEpoch;
		long ephemeralContextRevision = session.EphemeralContextRevision;
		object? docMeta = CapOpaque(BuildBoundedDocMeta(session.DocMeta), MaxDocMetaChars);
		object lightStats = BuildBoundedLightStats(session.LightStats);
		object attachmentContextFlag = (hasAttachmentContext ? ((object)true) : null);
		// Internal entity refs are filtered out here, before the MaxModifiedEmitted cap is applied
		// below, so that cap counts only nameable entries.
		List<string> modifiedFeatures = NameableOnly(identifiers);
		// observationsGoal and observationsFromPriorGoal act as a fallback and are filled only
		// when the current ObservationsSummary is null or whitespace.
		return JsonSerializer.Serialize(new
		{
			goal = turnGoal,
			intent = intent,
			brief = openBriefToken,
			docId = docId,
			activeDoc = activeDoc,
			activeDocUnsaved = unsaved,
			liveSituation = liveSituation,
			docRevision = docRevision,
			chatEpoch = chatEpoch,
			ephemeralContextRevision = ephemeralContextRevision,
			docMeta = docMeta,
			lightStats = lightStats,
			hasAttachmentContext = attachmentContextFlag,
			fileKind = fileKind,
			knownEntities = knownEntities,
			modifiedFeatures = ((modifiedFeatures.Count > 0) ? modifiedFeatures.Take(MaxModifiedEmitted).ToList() : null),
			priorToolCalls = ((session.StepCount > 0) ? ((object)session.StepCount) : null),
			modelCallCap = modelCallCap,
			activePlan = boundedPlanView.View,
			activePlanStepsOmitted = ((boundedPlanView.StepsOmitted > 0) ? ((object)boundedPlanView.StepsOmitted) : null),
			observationsSummary = Truncate(session.ObservationsSummary, MaxObservationsSummaryChars),
			observationsGoal = (string.IsNullOrWhiteSpace(session.ObservationsSummary) ? TruncateGoal(session.Memory.PriorGoalObservationsGoal) : null),
			observationsFromPriorGoal = (string.IsNullOrWhiteSpace(session.ObservationsSummary) ? Truncate(session.Memory.PriorGoalObservationsSummary, MaxObservationsSummaryChars) : null),
			cachedRelevantObservations = BoundedObservations(session.CachedRelevantObservations),
			featureTreeHead = BoundedTreeHead(session.LiveFeatureTreeHead)
		}, SerializerOptions);
	}

	/// <summary>
	/// The snapshot is trimmed and then rebuilt through FromSnapshot. For example, 27 steps give 20
	/// steps shown and StepsOmitted 7. If the snapshot is empty, or rebuilding returns null, the
	/// original plan's full view is returned with 0 omitted.
	/// </summary>
	private static BoundedPlanView BuildBoundedPlanView(ActivePlanState plan, string turnGoal)
	{
		ActivePlanState.PlanSnapshot planSnapshot = plan.ToSnapshot();
		if (planSnapshot == null || planSnapshot.Steps.Count == 0)
		{
			return new BoundedPlanView(plan.ToContextView(), 0);
		}
		int stepsOmitted = Math.Max(0, planSnapshot.Steps.Count - MaxPlanStepsEmitted);
		planSnapshot.Steps = planSnapshot.Steps.Take(MaxPlanStepsEmitted).ToList();
		string planGoal = TruncateGoal(planSnapshot.Goal) ?? "";
		// Both goals have passed through TruncateGoal, so an ordinal match means the text is
		// identical. In that case the plan goal is blanked so the same text is not sent twice.
		planSnapshot.Goal = (string.Equals(planGoal, turnGoal, StringComparison.Ordinal) ? "" : planGoal);
		foreach (ActivePlanState.PlanStepSnapshot step in planSnapshot.Steps)
		{
			step.Text = Truncate(step.Text, MaxPlanStepTextChars) ?? "";
			step.Note = Truncate(step.Note, MaxPlanStepNoteChars);
			step.ReopenedBecause = Truncate(step.ReopenedBecause, MaxPlanStepNoteChars);
		}
		ActivePlanState activePlanState = ActivePlanState.FromSnapshot(planSnapshot);
		if (activePlanState == null)
		{
			return new BoundedPlanView(plan.ToContextView(), 0);
		}
		return new BoundedPlanView(activePlanState.ToContextView(), stepsOmitted);
	}

	/// <summary>
	/// Seeds the dictionary from the bounding-box corners via MassPropertyGeometry.Block(), then
	/// adds up to 12 configuration names, each truncated to 80 characters. Returns null when
	/// nothing was added, so docMeta drops out.
	/// </summary>
	private static object? BuildBoundedDocMeta(MetadataModel? meta)
	{
		if (meta == null)
		{
			return null;
		}
		Dictionary<string, object> dictionary = new MassPropertyGeometry(null, null, null, null, ModelBoundingBox.TryReadCorners(meta.BoundingBox)).Block();
		List<string> configurations = meta.Configurations;
		if (configurations != null && configurations.Count > 0)
		{
			dictionary[DocMetaConfigurationsField] = configurations.Take(MaxConfigurationNamesEmitted).Select((string name) => Truncate(name, ContextEntityLabelChars)).ToList();
			if (configurations.Count > MaxConfigurationNamesEmitted)
			{
				// For example, 15 configurations give 12 names and configurationsOmitted 3.
				dictionary[DocMetaConfigurationsOmittedField] = configurations.Count - MaxConfigurationNamesEmitted;
			}
		}
		return (dictionary.Count > 0) ? dictionary : null;
	}

	/// <summary>
	/// Type counts are sorted by count descending, with ties broken by ordinal name, and the top 24
	/// are kept. For example, 30 types give 24 entries and coarseTypesOmitted 6; 24 or fewer types
	/// leave that member null.
	/// </summary>
	private static object? BuildBoundedLightStats(DocumentBaselineCache.LightStats? stats)
	{
		if (stats == null)
		{
			return null;
		}
		Dictionary<string, int> countByTypeName = stats.CountByTypeName;
		return new
		{
			rootNodeCount = stats.RootNodeCount,
			recursiveComponentCount = stats.RecursiveComponentCount,
			coarseTypeCounts = ((countByTypeName == null || countByTypeName.Count == 0) ? null : countByTypeName.OrderByDescending((KeyValuePair<string, int> kv) => kv.Value).ThenBy((KeyValuePair<string, int> kv) => kv.Key, StringComparer.Ordinal).Take(MaxLightStatsTypeEntries)
				.ToDictionary((KeyValuePair<string, int> kv) => kv.Key, (KeyValuePair<string, int> kv) => kv.Value, StringComparer.Ordinal)),
			coarseTypesOmitted = ((countByTypeName != null && countByTypeName.Count > MaxLightStatsTypeEntries) ? ((object)(countByTypeName.Count - MaxLightStatsTypeEntries)) : null)
		};
	}

	/// <summary>
	/// A value whose JSON fits is returned unchanged. A non-object value over the cap, such as an
	/// array or string, is replaced by a stub holding its length and the cap. An oversized object
	/// has its longest member removed one at a time, and the removed names are written back into
	/// the object so the size check includes that list. The loop ends when the object fits or when
	/// nothing removable is left.
	/// </summary>
	private static object? CapOpaque(object? value, int maxChars)
	{
		if (value == null)
		{
			return null;
		}
		string json = JsonSerializer.Serialize(value, SerializerOptions);
		if (json.Length <= maxChars)
		{
			return value;
		}
		if (!(JsonNode.Parse(json) is JsonObject jsonObject))
		{
			return new
			{
				omittedBecauseTheContextBlockIsCapped = json.Length,
				contextBlockCapChars = maxChars
			};
		}
		JsonArray omittedMembers = new JsonArray();
		while (jsonObject.ToJsonString().Length > maxChars)
		{
			string heaviest = HeaviestMember(jsonObject);
			if (heaviest == null)
			{
				break;
			}
			jsonObject.Remove(heaviest);
			omittedMembers.Add(heaviest);
			// A JsonNode can have only one parent, so a fresh clone of the running list replaces
			// the previous one on each round.
			jsonObject[OmittedMembersField] = omittedMembers.DeepClone();
		}
		return jsonObject;
	}

	/// <summary>
	/// The omitted-members field is skipped, so it is never removed. Only a strictly longer value
	/// wins, so ties keep the earlier member and null members are never chosen. Returns null when
	/// no member has a nonzero length.
	/// </summary>
	private static string? HeaviestMember(JsonObject root)
	{
		string result = null;
		int heaviestLength = 0;
		foreach (KeyValuePair<string, JsonNode> item in root)
		{
			if (!string.Equals(item.Key, OmittedMembersField, StringComparison.Ordinal))
			{
				int length = item.Value?.ToJsonString().Length ?? 0;
				if (length > heaviestLength)
				{
					result = item.Key;
					heaviestLength = length;
				}
			}
		}
		return result;
	}

	private static List<string> NameableOnly(IReadOnlyCollection<string> identifiers)
	{
		List<string> nameable = new List<string>(identifiers.Count);
		foreach (string identifier in identifiers)
		{
			if (!ToolSubjects.IsInternalEntityRef(identifier))
			{
				nameable.Add(Truncate(identifier, ContextEntityLabelChars));
			}
		}
		return nameable;
	}

	/// <summary>
	/// Keeps the first 8 observations, each truncated to 1500 characters; an empty list yields
	/// null.
	/// </summary>
	private static object? BoundedObservations(IReadOnlyList<string> observations)
	{
		if (observations.Count <= 0)
		{
			return null;
		}
		return observations.Take(MaxCachedObservationsEmitted).Select((string observation) => Truncate(observation, MaxObservationsSummaryChars)).ToList();
	}

	private static object? BoundedTreeHead(IReadOnlyList<FeatureTreeEntry>? head)
	{
		if (head == null || head.Count <= 0)
		{
			return null;
		}
		// The with expression copies each entry, so the truncated Name does not alter the
		// session's own entries.
		return head.Take(MaxFeatureTreeHeadEmitted).Select((FeatureTreeEntry entry) => entry with
		{
			Name = Truncate(entry.Name, ContextEntityLabelChars)
		}).ToList();
	}

	/// <summary>
	/// The input is most-recent first. Labels are truncated, empty ones are skipped, and
	/// case-insensitive duplicates keep their first, most recent, occurrence. A result with no
	/// labels is null, so knownEntities drops out.
	/// </summary>
	private static List<string>? DescribeKnownEntities(IReadOnlyList<KeyValuePair<string, string>> pairs)
	{
		if (pairs.Count == 0)
		{
			return null;
		}
		HashSet<string> targetKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		List<string> labels = new List<string>(pairs.Count);
		foreach (KeyValuePair<string, string> pair in pairs)
		{
			string label = Truncate(pair.Value, ContextEntityLabelChars);
			if (label != null && label.Length > 0 && targetKeys.Add(label))
			{
				labels.Add(label);
			}
		}
		return (labels.Count > 0) ? labels : null;
	}

	/// <summary>
	/// The first live attachment wins. Otherwise the first persisted reference is used, and if
	/// neither exists the result is null.
	/// </summary>
	private static string? ResolveAttachmentKind(AgentSession session)
	{
		if (session.Attachments.Count > 0)
		{
			var attachment = session.Attachments[0];
			return ResolveKindFromFileName(attachment.FileName, attachment.ContentType);
		}
		ChatAttachment firstPersistedReference = session.PersistedReferenceAttachments.FirstOrDefault();
		if (firstPersistedReference == null)
		{
			return null;
		}
		return ChatAttachmentCatalog.ResolveAttachmentKind(firstPersistedReference);
	}

	private static string? ResolveKindFromFileName(string? fileName, string? contentType)
	{
		// Null names and content types become empty strings before the catalog lookup.
		return ChatAttachmentCatalog.ResolveAttachmentKind(new ChatAttachment
		{
			FileName = (fileName ?? ""),
			ContentType = (contentType ?? "")
		});
	}

	private static string? Truncate(string? s, int maxLen)
	{
		return TextTruncation.MarkTruncated(s, maxLen);
	}

	private static string? TruncateGoal(string? s)
	{
		return TextTruncation.MarkTruncatedKeepingEnds(s, MaxGoalChars);
	}

	/// <summary>
	/// Build and CapOpaque share these options, so the size CapOpaque measures matches what Build
	/// finally writes.
	/// </summary>
	private static readonly JsonSerializerOptions SerializerOptions = new JsonSerializerOptions
	{
		Encoder = ModelJson.ModelReadableEncoder,
		WriteIndented = false,
		DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
	};

	internal const string DocMetaConfigurationsField = "configurations";

	internal const string DocMetaConfigurationsOmittedField = "configurationsOmitted";

	/// <summary>
	/// CapOpaque's non-object stub uses the same key, where it holds the original length instead of
	/// member names.
	/// </summary>
	internal const string OmittedMembersField = "omittedBecauseTheContextBlockIsCapped";

	/// <summary>
	/// The default value has View null and StepsOmitted 0, so both plan members drop out of the
	/// JSON.
	/// </summary>
	private readonly record struct BoundedPlanView(object? View, int StepsOmitted);
}
