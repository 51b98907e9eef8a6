/*
 * Handles the concept-proposal tool call. It refuses when no port is available, when proposals are
 * suppressed this turn, or when a build has already started. Otherwise it records the focus and
 * the concept count on the port and returns JSON that tells the model to stop. Nothing is
 * generated here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The design-concept proposal tool. Handle only captures the proposal; the host
/// applies it after the active context call finishes.
/// </summary>
public static class ConceptProposalTool
{
	public const string ToolName = "propose_design_concepts";

	public const string FocusKey = "focus";
	public const string CountKey = "conceptCount";

	public static string Handle(IReadOnlyDictionary<string, object> input, IConceptProposalPort ctx)
	{
		if (ctx == null)
		{
			return "{\"success\":false,\"error\":\"Concept proposal is unavailable in this run.\"}";
		}
		if (ctx.SuppressConceptProposal)
		{
			return "{\"success\":false,\"error\":\"propose_design_concepts is not offered on this turn. Either a concept has already " +
				"been selected for this request — build the selected concept now with the native tools (create_new_document " +
				"first) — or [CONTEXT].requestIntent is not an open brief, so act on the request directly.\"}";
		}
		if (ctx.NativeFeatureEngineInvokedThisLoop)
		{
			return "{\"success\":false,\"error\":\"You already started building in this turn. Do not propose concepts mid-build — " +
				"finish and verify the current build; concepts are only for the start of an open-ended design request.\"}";
		}
		var focus = ReadString(input, FocusKey)?.Trim();
		// Missing or unparsable counts default to 4; any parsed value is clamped into 2–4. For
		// example, "7" becomes 4 and "1" becomes 2.
		var count = Math.Clamp(ReadInt(input, CountKey) ?? 4, 2, 4);

		// Capture only; the host applies this after the tool round finishes.
		ctx.CaptureConceptProposal(new ConceptProposalCapture
		{
			Focus = string.IsNullOrWhiteSpace(focus) ? null : focus,
			ConceptCount = count,
		});
		return "{\"success\":true,\"status\":\"Concept proposal captured. The host will now generate design concepts " +
			"with rendered images and present them to the user. " +
			"STOP: do not call any more tools and do not start building — end your turn with one short sentence telling the user to pick a concept.\"}";
	}

	private static string ReadString(IReadOnlyDictionary<string, object> input, string key)
	{
		if (input == null || !input.TryGetValue(key, out var raw) || raw == null)
		{
			return null;
		}
		// Any non-null value is accepted through ToString, so a numeric 3 reads as "3" before
		// parsing.
		return raw.ToString();
	}

	private static int? ReadInt(IReadOnlyDictionary<string, object> input, string key)
	{
		var s = ReadString(input, key);
		if (string.IsNullOrWhiteSpace(s))
		{
			return null;
		}
		// Invariant culture with NumberStyles.Integer allows only whole numbers, so "2.5" gives
		// null.
		return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : null;
	}
}

/// <summary>
/// What the model asked for — the conversational half of a proposal, captured inside
/// the tool's Handle.
/// </summary>
public sealed class ConceptProposalCapture
{
	public string Focus { get; init; }

	public required int ConceptCount { get; init; }

	/// <summary>
	/// Handle leaves this unset; it is the only property that can change after construction.
	/// </summary>
	public ToolCallActivity ProposalCall { get; set; }
}
