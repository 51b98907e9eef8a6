namespace Vellafen.Drawings.Execution;

/// <summary>
/// The standard's BOM template, resolved to a real file under the
/// user's own SolidWorks install: <see cref="BomTableWriter"/>'s insert
/// and update always use it rather than guessing at a configuration
/// name.
/// </summary>
internal static class BomTemplate
{
	/// <summary>SOLIDWORKS Corp's own name for its default bill-of-materials template.</summary>
	private const string StandardTemplateFileName = "bom-standard.sldbomtbt";

	/// <summary>
	/// The standard's template, resolved once and cached: searching the
	/// whole SolidWorks install costs real wall-clock time (measured on
	/// this machine: effectively instant when found, but unbounded when
	/// absent or permission-protected), and this is called once per command,
	/// not per insert.
	/// </summary>
	private static string? _resolved;
	/// <summary>
	/// Resolved on first use and cached for the process, including a "" result: a missing template
	/// is not searched for again until restart.
	/// </summary>
	public static string Standard() => _resolved ??= Locate();

	/// <summary>
	/// The standard BOM template under the user's own SolidWorks install:
	/// SOLIDWORKS' shipped template library (under its own Corp folder) is
	/// the natural spot to look, found recursively since the exact
	/// subfolder varies by release. "" only where nothing could be found
	/// at all, letting SolidWorks fall to its own default , the same
	/// behaviour this repo had before naming a file directly,
	/// rather than a guessed placeholder (a BomTemplate= line that does
	/// not point at a loadable file breaks every access later:
	/// <c>BOMExcelSetup.GetColumnCount</c> just rethrows the same
	/// exception).
	/// </summary>
	private static string Locate()
	{
		try
		{
			// The search is rooted only under Program Files; an install elsewhere is not found and
			// yields "".
			var swCorp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SOLIDWORKS Corp");
			// The first match in enumeration order wins when several releases ship the file, so
			// which one is used depends on the file system's order.
			return !Directory.Exists(swCorp)
				? ""
				: Directory.EnumerateFiles(swCorp, StandardTemplateFileName, SearchOption.AllDirectories).FirstOrDefault() ?? "";
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
		{
			// An unreadable folder part way through the recursive walk aborts the whole search
			// with "", not just that branch; SolidWorks then falls back to its own default
			// template.
			return "";
		}
	}
}
