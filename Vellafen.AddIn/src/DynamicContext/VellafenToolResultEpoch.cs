using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Stamps Vellafen live-tool results with the add-in's <c>modelEpoch</c> + <c>chatEpoch</c> +
/// <c>docRevision</c> and reads those stamps back to detect superseded outputs. Used to deterministically
/// drop superseded outputs inside <see cref="ChatSession.BuildPromptTranscript"/>.
/// </summary>
public static class VellafenToolResultEpoch
{
	private const string VellafenKey = "vellafen";
	private const string ModelEpochKey = "modelEpoch";
	private const string ChatEpochKey = "chatEpoch";
	private const string DocRevisionKey = "docRevision";

	/// <summary>
	/// Fallback for text that is not valid JSON, such as a payload cut short after its stamp. The
	/// keys must appear in exactly the order BuildStamp writes them, and the numbers must be bare,
	/// not quoted.
	/// </summary>
	private static readonly Regex ElidedStampRegex = new(
		"\"vellafen\"\\s*:\\s*\\{\\s*\"modelEpoch\"\\s*:\\s*\"(?<me>[^\"]*)\"\\s*,\\s*\"chatEpoch\"\\s*:\\s*(?<ce>-?\\d+)\\s*,\\s*\"docRevision\"\\s*:\\s*(?<dr>-?\\d+)",
		RegexOptions.Compiled);

	/// <summary>
	/// Compact output keeps the stamp on a single line, in the shape the regex expects.
	/// </summary>
	private static readonly JsonSerializerOptions SerializerOptions = new() { WriteIndented = false };

	public readonly record struct ToolResultStamp(string ModelEpoch, long ChatEpoch, long DocRevision);

	/// <summary>Formats <see cref="Guid.Empty"/> as an empty string; any other epoch as an
	/// <c>N</c>-format hex string.</summary>
	public static string FormatModelEpoch(Guid modelEpoch)
		=> modelEpoch == Guid.Empty ? string.Empty : modelEpoch.ToString("N");

	/// <summary>
	/// Inserts a <c>vellafen</c> stamp into a tool-result JSON payload before it enters the conversation
	/// history. If the payload already has the stamp, it is overwritten. Payloads that are not JSON
	/// objects are wrapped under <c>payload</c>.
	/// </summary>
	public static string MergeIntoJson(string json, Guid modelEpoch, long chatEpoch, long docRevision)
	{
		var epochStr = FormatModelEpoch(modelEpoch);
		if (string.IsNullOrWhiteSpace(json))
			return BuildEnvelopeObject(epochStr, chatEpoch, docRevision).ToJsonString(SerializerOptions);

		try
		{
			JsonNode? root = JsonNode.Parse(json);
			if (root is JsonObject obj)
			{
				obj[VellafenKey] = BuildStamp(epochStr, chatEpoch, docRevision);
				return obj.ToJsonString(SerializerOptions);
			}

			// Arrays, scalars and a literal null are nested under "payload" so the stamp can sit
			// at the top level, where TryReadStamp looks for it.
			var wrapper = new JsonObject
			{
				[VellafenKey] = BuildStamp(epochStr, chatEpoch, docRevision),
				["payload"] = root?.DeepClone()
			};
			return wrapper.ToJsonString(SerializerOptions);
		}
		catch (JsonException)
		{
			// Unparseable text is kept verbatim as a JSON string under "payload", so the output is
			// always a valid object.
			var wrapper = BuildEnvelopeObject(epochStr, chatEpoch, docRevision);
			wrapper["payload"] = json;
			return wrapper.ToJsonString(SerializerOptions);
		}
	}

	/// <summary>
	/// Restamps an existing <c>docRevision</c> in place; <c>modelEpoch</c> and <c>chatEpoch</c> are kept.
	/// Returns <c>null</c> when the payload has no readable <c>vellafen</c> stamp or is not a JSON object
	/// and therefore cannot be restamped.
	/// </summary>
	public static string? TryRestampDocRevision(string json, long docRevision)
	{
		// This check runs first because it also accepts text that only the regex can read. The
		// parse below then returns null for such text instead of restamping it.
		if (!TryReadStamp(json, out var stamp))
			return null;

		try
		{
			if (JsonNode.Parse(json) is not JsonObject obj)
				return null;
			// modelEpoch is written back as the string read, so a numeric modelEpoch becomes a
			// string after restamping.
			obj[VellafenKey] = BuildStamp(stamp.ModelEpoch, stamp.ChatEpoch, docRevision);
			return obj.ToJsonString(SerializerOptions);
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>
	/// Returns <c>true</c> when <paramref name="json"/> was emitted for a different SW document (wrong
	/// <c>modelEpoch</c> string) or another <c>docRevision</c> of the same document, for a
	/// <see cref="ToolResultCachePolicy.DocState"/> tool. Missing, empty, wrong-epoch, or other-revision
	/// stamps are stale.
	/// </summary>
	public static bool IsDocStatePayloadStale(string json, Guid currentModelEpoch, long currentDocRevision)
	{
		if (string.IsNullOrWhiteSpace(json))
			return true;

		if (!TryReadStamp(json, out var stamp))
			return true;

		// Ordinal comparison of formatted strings, so a stamp written for Guid.Empty (empty
		// string) matches only a current epoch of Guid.Empty.
		if (!string.Equals(stamp.ModelEpoch, FormatModelEpoch(currentModelEpoch), StringComparison.Ordinal))
			return true;

		// Any difference counts, so a stamp from a newer revision is also stale, not only one from
		// an older revision.
		return stamp.DocRevision != currentDocRevision;
	}

	/// <summary>
	/// Returns <c>true</c> when <paramref name="json"/> was emitted for a different Vellafen chat transcript
	/// (wrong <c>chatEpoch</c> long) for a <see cref="ToolResultCachePolicy.StaticReference"/> tool.
	/// Empty payloads and payloads without a readable stamp are not stale.
	/// </summary>
	public static bool IsStaticPayloadStale(string json, long currentChatEpoch)
	{
		if (string.IsNullOrWhiteSpace(json))
			return false;

		// Unstamped static results are kept rather than dropped, which is the opposite of the
		// doc-state rule above.
		if (!TryReadStamp(json, out var stamp))
			return false;

		return stamp.ChatEpoch != currentChatEpoch;
	}

	/// <summary>Reads <c>vellafen.modelEpoch</c> + <c>vellafen.chatEpoch</c> + <c>vellafen.docRevision</c>
	/// from a tool-result JSON blob. Falls back to <see cref="ElidedStampRegex"/> when the text is not
	/// valid JSON.</summary>
	public static bool TryReadStamp(string json, out ToolResultStamp stamp)
	{
		stamp = default;
		if (string.IsNullOrWhiteSpace(json))
			return false;

		try
		{
			using JsonDocument doc = JsonDocument.Parse(json);
			JsonElement root = doc.RootElement;
			if (root.ValueKind != JsonValueKind.Object)
				return false;
			// A "vellafen" key holding anything but an object means the payload is unstamped. All
			// three keys must be present, but ReadLong turns unreadable values into 0 instead of
			// failing.
			if (!root.TryGetProperty(VellafenKey, out JsonElement vellafenProp) || vellafenProp.ValueKind != JsonValueKind.Object)
				return false;
			if (!vellafenProp.TryGetProperty(ModelEpochKey, out JsonElement envEp))
				return false;
			if (!vellafenProp.TryGetProperty(ChatEpochKey, out JsonElement chatProp))
				return false;
			if (!vellafenProp.TryGetProperty(DocRevisionKey, out JsonElement revProp))
				return false;

			var me = ReadEpochString(envEp);
			var ce = ReadLong(chatProp);
			var dr = ReadLong(revProp);
			stamp = new ToolResultStamp(me, ce, dr);
			return true;
		}
		catch (JsonException)
		{
			Match m = ElidedStampRegex.Match(json);
			if (!m.Success)
				return false;
			if (!NumberTokens.TryReadTally(m.Groups["ce"].Value, out var ce2)
				|| !NumberTokens.TryReadTally(m.Groups["dr"].Value, out var dr2))
				return false;
			stamp = new ToolResultStamp(m.Groups["me"].Value, ce2, dr2);
			return true;
		}
	}

	/// <summary>
	/// A number is kept as its raw text, so modelEpoch 5 reads as "5". It never equals an N-format
	/// Guid or the empty string.
	/// </summary>
	private static string ReadEpochString(JsonElement e) => e.ValueKind switch
	{
		JsonValueKind.String => e.GetString() ?? string.Empty,
		JsonValueKind.Number => e.GetRawText(),
		_ => string.Empty
	};

	/// <summary>Reads a value written as a plain JSON number or as a string readable by
	/// <see cref="NumberTokens"/>; anything else reads as 0.</summary>
	private static long ReadLong(JsonElement e)
		=> e.ValueKind switch
		{
			JsonValueKind.String when NumberTokens.TryReadTally(e.GetString(), out var tally) => tally,
			JsonValueKind.Number when e.TryGetInt64(out var value) => value,
			_ => 0L
		};

	private static JsonObject BuildEnvelopeObject(string modelEpoch, long chatEpoch, long docRevision)
		=> new() { [VellafenKey] = BuildStamp(modelEpoch, chatEpoch, docRevision) };

	private static JsonObject BuildStamp(string modelEpoch, long chatEpoch, long docRevision)
		=> new()
		{
			[ModelEpochKey] = modelEpoch,
			[ChatEpochKey] = chatEpoch,
			[DocRevisionKey] = docRevision
		};
}
