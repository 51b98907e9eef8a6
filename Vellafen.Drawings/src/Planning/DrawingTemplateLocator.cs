using System.Text.RegularExpressions;
using Vellafen.Drawings.Contracts;
using Vellafen.Shared;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Named, owned addresses for the template stores.
/// SOLIDWORKS still receives ordinary paths at the NewDocument/SetupSheet border.
/// </summary>
public sealed class DrawingTemplateLocator
{
	public const string StandardHarvestFolderName = "by-standard";

	public const string BuiltInTemplateName = "VELLAFEN Template";

	public sealed class LocatedTemplates
	{
		public string? CustomerTemplatePath { get; init; }
		public string? GenericTemplatePath { get; init; }
	}

	public static string DefaultTemplatesDirectory =>
		VellafenFolders.Current.Roaming(TemplatesFolder);

	public static string StandardHarvestRoot(string? templatesDirectory = null)
		=> Path.Combine(string.IsNullOrWhiteSpace(templatesDirectory) ? DefaultTemplatesDirectory : templatesDirectory!, StandardHarvestFolderName);

	public static string StandardHarvestDirectory(string standardId, string? templatesDirectory = null)
		=> Path.Combine(StandardHarvestRoot(templatesDirectory), standardId);

	/// <summary>
	/// A standard id becomes a directory under the templates folder, so its
	/// spelling carries a path. Accepted: dashes, underscores, ASCII letters, and
	/// digits — the shapes a standard name actually takes — and nothing that
	/// can climb out of the store or name a tree.
	/// </summary>
	public static bool IsSafeStandardId(string? standardId)
	{
		// Ids longer than 128 characters are refused, as are null, empty and whitespace-only ids;
		// a dot or slash fails the character check, so no id can form "..".
		if (string.IsNullOrWhiteSpace(standardId) || standardId!.Length > 128) return false;
		foreach (var c in standardId)
			if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '_')) return false;
		return true;
	}
	private readonly Func<string, bool> _directoryExists;
	private readonly Func<string, string[]> _listFiles;
	private const string TemplatesFolder = "Templates";

	public DrawingTemplateLocator(
		Func<string, bool>? directoryExists = null,
		Func<string, string[]>? listFiles = null)
	{
		// The file-system delegates can be swapped so selection can be driven without a real
		// folder.
		_directoryExists = directoryExists ?? Directory.Exists;
		_listFiles = listFiles ?? (dir =>
		{
			// An unreadable folder lists as empty, so Locate returns no templates instead of
			// throwing.
			try { return Directory.GetFiles(dir); } catch { return Array.Empty<string>(); }
		});
	}

	/// <summary>
	/// Selects the customer/generic template pair. Drawings of an assembly are
	/// read from templates tagged as assembly sheets, so on an assembly the
	/// tagged set is searched first and only when that yields nothing do the
	/// untagged templates become the candidate set.
	/// </summary>
	public LocatedTemplates Locate(string? directory = null, string? archetype = null)
	{
		var dir = string.IsNullOrWhiteSpace(directory) ? DefaultTemplatesDirectory : directory!;
		if (!_directoryExists(dir)) return new LocatedTemplates();
		var wantsAssembly = string.Equals(archetype, "assembly", StringComparison.OrdinalIgnoreCase);
		var available = ListDrwdots(dir);
		var tagged = available.Where(IsAssemblyTagged).ToList();
		var untagged = available.Where(f => !IsAssemblyTagged(f)).ToList();
		// Only an assembly may use tagged files; a part never does, even when untagged files are
		// absent.
		var candidates = wantsAssembly ? tagged.Count > 0 ? tagged : untagged : untagged;
		// Files are sorted by name, so among several "customer" files the alphabetically first one
		// wins.
		string? customer = candidates.FirstOrDefault(f => Path.GetFileName(f).StartsWith("customer", StringComparison.OrdinalIgnoreCase));
		// A shipped template outranks any other generic candidate, and the customer file can never
		// double as the generic one.
		var genericShipped = candidates.FirstOrDefault(f =>
			f != customer && ShippedDrawingTemplate.IsItsFile(f));
		var generic = genericShipped ??
			candidates.FirstOrDefault(f =>
				f != customer && !IsHarvestedFile(f));
		return new LocatedTemplates { CustomerTemplatePath = customer, GenericTemplatePath = generic };
	}

	/// <summary>
	/// The .drwdot candidates in a directory: a flat file listing, never a
	/// recursion. The templates folder's standard-harvest store nests the
	/// provenance-marked copies of every standard's sheets off its root, and
	/// those provenance-marked copies must never compete
	/// for top-level selection as if they were ordinary user templates.
	/// </summary>
	private List<string> ListDrwdots(string directory) =>
		_listFiles(directory)
			.Where(f => string.Equals(Path.GetExtension(f), ".drwdot", StringComparison.OrdinalIgnoreCase))
			.OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase)
			.ToList();

	internal static bool IsHarvestedFile(string path) =>
		Path.GetFileName(path).StartsWith("harvested", StringComparison.OrdinalIgnoreCase);

	private static bool IsAssemblyTagged(string path) =>
		AssemblyTag.IsMatch(Path.GetFileNameWithoutExtension(path));
	/// <summary>
	/// The tag must stand alone: "asm_sheet" and "my-assembly" match, while "plasma" does not,
	/// because letters on either side block it.
	/// </summary>
	private static readonly Regex AssemblyTag =
		new(@"(^|[^a-z])(assembly|asm)([^a-z]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
