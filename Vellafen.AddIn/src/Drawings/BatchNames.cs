using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// How many names of whatever a batch ran over its answer can name before
/// it stops listing them, and the phrasing that joins the ones it names.
/// </summary>
internal static class BatchNames
{
	/// <summary>
	/// Eight names at most are listed in text and in the wired list alike; the rest are only
	/// counted.
	/// </summary>
	private const int Shown = 8;
	private const string Separator = ", ";

	/// Eight names out of as many as a batch ran over.
	public static string Of(IReadOnlyCollection<string> names) =>
		Shown is var shown && All(names.Take(shown)) is var listed && names.Count - shown is var more && more > 0
			? $"{listed}{Separator}and {more} more"
			: listed;

	/// The names joined as the answer words them.
	public static string All(IEnumerable<string> names) =>
		string.Join(Separator, names.Select(name => $"`{name}`"));

	/// The names a report carries wired, if their run is too long to list whole.
	public static JObject Listed(IReadOnlyCollection<string> names)
	{
		var json = Every(names.Take(Shown));
		if (names.Count > Shown)
		{
			// More is written only when names were cut off, so its absence means the list is
			// complete.
			json["more"] = names.Count - Shown;
		}
		return json;
	}

	/// Every one of them.
	public static JObject Every(IEnumerable<string> names) =>
		new() { ["models"] = new JArray(names) };
}
