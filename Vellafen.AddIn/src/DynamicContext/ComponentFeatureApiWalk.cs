/*
 * Flattens a SolidWorks document's feature tree into name, type and persistent-ID entries and
 * turns them into JSON tool results. ListFeatures filters the entries by type and name, then
 * returns one offset-based page. SearchFeatures scores each entry against a single query and
 * returns the best hits. Both re-walk the tree on every call and share no state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

internal static class ComponentFeatureApiWalk
{
	internal static string ListFeatures(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
	{
		var pageSize = ToolInputReader.GetPositiveInt(input, "pageSize", ProbeLimits.ComponentFeaturesPageSize);
		// The token is a plain offset into the filtered list, not an opaque cursor, so the caller
		// sends back the number it was given.
		var pageToken = ToolInputReader.GetInt(input, "pageToken", 0);
		var typeFilter = ToolInputReader.GetString(input, "typeFilter");
		var nameFilter = ToolInputReader.GetString(input, "nameFilter");

		var all = WalkFeatureTree(doc);

		if (!string.IsNullOrWhiteSpace(typeFilter))
		{
			var tf = typeFilter.Trim();
			// A query that resolves to a feature family matches by family; any other text falls
			// back to a case-insensitive substring test on the SolidWorks type name.
			all = FeatureFamilyQuery.TryResolve(tf, out var families)
				? all.Where(f => FeatureFamilyQuery.Matches(f.Type, families)).ToList()
				: all.Where(f => f.Type.IndexOf(tf, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
		}
		if (!string.IsNullOrWhiteSpace(nameFilter))
		{
			var nf = nameFilter.Trim();
			all = all.Where(f => f.Name.IndexOf(nf, System.StringComparison.OrdinalIgnoreCase) >= 0).ToList();
		}

		var total = all.Count;
		var page = all.Skip(pageToken).Take(pageSize)
			.Select(f => new Dictionary<string, object>
			{
				["pid"] = f.Pid,
				["name"] = f.Name,
				["type"] = f.Type,
			})
			.ToList();

		// Example: with 45 matches and pageSize 20, token 20 yields 20 items and next token "40";
		// token 40 yields 5, and 45 is not below 45, so there are no more pages.
		var nextToken = pageToken + page.Count < total ? (pageToken + pageSize).ToString() : null;
		// An empty nextPageToken, not null, tells the caller the list is finished.
		return JsonSerializer.Serialize(new { features = page, totalCount = total, nextPageToken = nextToken ?? "" });
	}

	internal static string SearchFeatures(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
	{
		var query = ToolInputReader.GetString(input, "query");
		if (string.IsNullOrWhiteSpace(query))
			return JsonSerializer.Serialize(new { error = "query is required", results = new List<object>() });
		var q = query.Trim();

		var features = WalkFeatureTree(doc);
		var queryFamilies = FeatureFamilyQuery.TryResolve(q, out var families) ? families : null;

		// Scores are 1.0 for an exact name, 0.8 for a name substring and 0.5 for a family hit.
		// OrderByDescending is stable, so tied hits keep tree order, and at most 20 are returned.
		var ranked = features
			.Select(f =>
			{
				double score = 0;
				if (f.Name.Equals(q, System.StringComparison.OrdinalIgnoreCase)) score = 1.0;
				else if (f.Name.IndexOf(q, System.StringComparison.OrdinalIgnoreCase) >= 0) score = 0.8;
				// Family-alias hit. Floors the score above zero so matches
				// survive the `score > 0` guard, but stays well below the
				// exact/substring scores so a name hit still ranks first.
				else if (queryFamilies != null && FeatureFamilyQuery.Matches(f.Type, queryFamilies)) score = 0.5;
				return (f.Name, f.Type, f.Pid, score);
			})
			.Where(x => x.score > 0)
			.OrderByDescending(x => x.score)
			.Take(20)
			.ToList();

		return JsonSerializer.Serialize(new
		{
			results = ranked.Select(x => new Dictionary<string, object> { ["name"] = x.Name, ["type"] = x.Type, ["pid"] = x.Pid, ["score"] = x.score }).ToList(),
		});
	}

	/// <summary>
	/// Full-fidelity feature-tree walk: name + SolidWorks type + persistent ID.
	/// Shared by ListFeatures and SearchFeatures so the two can't drift.
	/// </summary>
	private static List<(string Name, string Type, string Pid)> WalkFeatureTree(IModelDoc2 doc)
	{
		var features = new List<(string Name, string Type, string Pid)>();
		// The outer catch returns whatever was collected before a failure, so a walk that breaks
		// midway yields a partial list rather than none.
		try
		{
			var feature = doc.FirstFeature() as IFeature;
			while (feature != null)
			{
				var name = feature.Name ?? "";
				var type = "";
				// A feature whose type or pid read throws is still listed, with an empty string
				// for that value.
				try { type = feature.GetTypeName2() ?? ""; } catch { /* some features have no type */ }
				var pid = "";
				try { pid = ComInteropHelpers.TryGetPersistentReferenceId(doc, feature) ?? ""; } catch { /* best-effort */ }
				features.Add((name, type, pid));
				feature = feature.GetNextFeature() as IFeature;
			}
		}
		catch { /* empty tree is fine */ }
		return features;
	}
}
