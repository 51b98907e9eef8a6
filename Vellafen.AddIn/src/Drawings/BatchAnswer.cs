using Vellafen.AddIn.Core.Bridge;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Every report a batch produces for someone to read — its notices, every
/// item's and the scope behind the run — with the transcript of all of them
/// joined in the same order and the same breaks.
/// </summary>
internal sealed record BatchAnswer(IReadOnlyList<BatchBlock> Blocks)
{
	/// <summary>
	/// Paragraph breaks separate blocks and single breaks separate items, so the transcript keeps
	/// each block's items together under its sentence.
	/// </summary>
	private const string Paragraph = "\n\n", Line = "\n", Bullet = "- ", NameSeparator = " — ";

	/// This answer behind what came before it.
	public BatchAnswer After(IEnumerable<BatchBlock> lead) =>
		new(lead.Concat(Blocks).ToList());

	/// What the batch reported, in the order it reported it.
	public string Transcript => string.Join(Paragraph, Blocks.Select(Written));

	/// What was said, for the chat's history. The blocks travel with the
	/// sentence so the card it leaves behind renders each report with the
	/// same look it had while it ran — one bordered line per item rather
	/// than one paragraph. The chat re-sends the history with every turn,
	/// so the transcript the model reads is unchanged.
	public LocalizedText Said => new("drawings.batchSummary", Transcript,
		new JObject { ["blocks"] = new JArray(Blocks.Select(Wired)) });

	/// One report as the card wrote it down: its sentence, else its items.
	private static string Written(BatchBlock block) =>
		block.Lines.Count == 0
			? block.Said.Transcript
			: block.Said.Transcript + Paragraph + string.Join(Line, block.Lines.Select(Written));

	/// One item's line, with its mark in front of its name.
	private static string Written(BatchLine line)
	{
		// The name and mark are written only when both are present; a line with only one of them
		// shows just its sentence.
		string prefix = line.Mark is null || line.Name is null
			? ""
			: $"**{line.Name}**{NameSeparator}{Leading(BatchItemMarks.Said(line.Mark))}";
		// Every item line gets the bullet, with or without a prefix.
		return Bullet + prefix + line.Said.Transcript;
	}

	/// A mark's meaning followed by a space, or nothing when it has none.
	private static string Leading(string status) =>
		status.Length != 0 ? status + " " : "";

	/// Used by the summary's card.
	private static JObject Wired(BatchBlock block) =>
		new()
		{
			["said"] = block.Said.AsSentence(),
			["lines"] = new JArray(block.Lines.Select(Wired)),
		};

	/// Used by the summary's card.
	private static JObject Wired(BatchLine line)
	{
		// Mark and name are added only when present, so a card never receives a null for either.
		var json = new JObject { ["said"] = line.Said.AsSentence() };
		if (line.Mark is not null)
		{
			json["mark"] = line.Mark;
		}
		if (line.Name is not null)
		{
			json["name"] = line.Name;
		}
		return json;
	}
}
