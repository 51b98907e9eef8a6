using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bedrock;

/// <summary>The local row as the machine wrote it: the grant it last granted itself, the rounds it had
/// used of that grant, the receipt for the job that grant named, and the queued reports not yet
/// delivered.</summary>
internal sealed record CachedLocalRow(
	LocalModelGrant? Grant,
	long Rounds,
	string? Receipt,
	IReadOnlyList<JsonObject> Queued,
	string? Owner = null)
{
	/// <summary>Neither a grant nor a report waiting: the row as it stands fresh, and the file to
	/// delete.</summary>
	internal static readonly CachedLocalRow Empty = new(null, 0L, null, []);

	/// <summary>No grant and nothing waiting to be sent: nothing worth a file on disk.</summary>
	internal bool IsEmpty => Grant == null && Queued.Count == 0;
}

/// <summary>
/// Where the local row lives between runs: a JSON file in the roaming AddIn folder, so the grant +
/// queue survive a restart (and the machine stays off between cycles). Small, local-first, and
/// best-effort — every failure is swallowed, because the row is a convenience, not a source of
/// truth: the authority holds the job either way.
/// </summary>
internal static class LocalRowStore
{
	/// <summary>The file under the roaming AddIn folder. Carries the stable receipt, so it is the one
	/// machine identity that must travel with the machine — roam the folder and the new machine is
	/// this one (a ported pool keeps its credit).</summary>
	internal const string FileName = "local-model.json";

	/// <summary>The most queued reports a row keeps: more than enough for the report/approve turns one
	/// cycle can carry, and small enough that a runaway runner cannot grow the file without bound
	/// while the authority is unreachable.</summary>
	internal const int MostQueuedReportsKept = 500;

	private const string GrantKey = "grant";
	private const string RoundsKey = "rounds";
	private const string ReceiptKey = "receipt";
	private const string QueuedKey = "queued";
	private const string OwnerKey = "owner";

	private static readonly object Gate = new();

	/// <summary>The file this row is read from and written to: in the per-user roaming settings folder
	/// (see <c>Vellafen.Shared.VellafenFolders</c>).</summary>
	internal static string Path => VellafenFolders.Current.Roaming(FileName);

	/// <summary>The row as cached on disk; <see cref="CachedLocalRow.Empty"/> when the file is absent or
	/// unreadable. Every field is read explicitly — an absent field reads as the default and a leftover
	/// one is ignored.</summary>
	internal static CachedLocalRow Load()
	{
		lock (Gate)
			return Read();
	}

	/// <summary>Read-modify-write the cached row under the store's lock; the file is rewritten with the
	/// row <paramref name="change"/> returns (and deleted when that row is empty). The in-process lock
	/// is what keeps two writers from clobbering each other.</summary>
	internal static CachedLocalRow Update(Func<CachedLocalRow, CachedLocalRow> change)
	{
		ArgumentNullException.ThrowIfNull(change);
		// The lock only orders threads in this process; another process writing the same file is
		// not held off.
		lock (Gate)
		{
			var row = change(Read());
			Write(row);
			return row;
		}
	}

	private static CachedLocalRow Read()
	{
		try
		{
			if (!File.Exists(Path))
				return CachedLocalRow.Empty;
			// Parsing the whole file means a truncated or malformed file surfaces as JsonException
			// and reads as Empty, and a non-object root such as an array or number also reads as
			// Empty.
			var root = JsonNode.Parse(File.ReadAllText(Path)) as JsonObject;
			if (root == null)
				return CachedLocalRow.Empty;
			var grant = LocalModelWire.Read(root[GrantKey]);
			// A rounds value that is not a number, or one out of long range, throws
			// FormatException or InvalidOperationException; both are caught here.
			var rounds = root[RoundsKey] is JsonValue roundsNode ? roundsNode.GetValue<long>() : 0L;
			var receipt = (root[ReceiptKey] as JsonValue)?.GetValue<string>();
			// A missing or non-array "queued" reads as no reports, and non-object entries inside
			// it are dropped.
			var queued = root[QueuedKey] as JsonArray ?? [];
			// Detached copies, so the returned row shares nothing with the file's tree.
			return new(grant,
				rounds,
				receipt,
				queued.OfType<JsonObject>().Select(report => report.DeepClone().AsObject()).ToArray(),
				(root[OwnerKey] as JsonValue)?.GetValue<string>());
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or FormatException or InvalidOperationException)
		{
			Logger.Warn($"LocalRowStore: the cached local row could not be read ({ex.Message}).");
			return CachedLocalRow.Empty;
		}
	}

	private static void Write(CachedLocalRow cached)
	{
		try
		{
			// An empty row deletes the file even when Rounds, Receipt or Owner are set, so those
			// values are not kept once no grant and no report remain.
			if (cached.IsEmpty)
			{
				if (File.Exists(Path))
					File.Delete(Path);
				return;
			}
			var root = new JsonObject
			{
				[RoundsKey] = cached.Rounds,
				[ReceiptKey] = cached.Receipt,
				[OwnerKey] = cached.Owner,
				[QueuedKey] = new JsonArray(cached.Queued.TakeLast(MostQueuedReportsKept)
					.Select(report => (JsonNode)report.DeepClone().AsObject()).ToArray()),
			};
			// With no grant the key is left out rather than written as null, and Read then takes
			// the grant from an absent node.
			if (cached.Grant is { } grant)
				root[GrantKey] = LocalModelWire.Write(grant);
			// The roaming folder may not exist on a first run, so it is created before writing.
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
			File.WriteAllText(Path, root.ToJsonString());
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			Logger.Warn($"LocalRowStore: the local row could not be cached ({ex.Message}).");
		}
	}
}
