using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Which drafting standard family a drawing is written in, as the user picked it: a
/// roaming setting, so the same choice turns up again every time the program is started.
/// </summary>
internal sealed class PickedDrawingDefaults
{
    private readonly FileInfo _file;

    internal PickedDrawingDefaults(VellafenFolders folders)
    {
        // The file lives in the roaming folder, so the pick follows the user across machines that
        // share that profile.
        _file = new FileInfo((folders ?? throw new ArgumentNullException(nameof(folders))).Roaming("drawing-defaults.txt"));
    }

    // The setting in the current user's roaming folder.
    public static PickedDrawingDefaults ForThisUser() =>
        new(VellafenFolders.Current);

    /// <summary>
    /// The picked family, or ASME when none was picked or the stored one is not known.
    /// </summary>
    public string Family => StandardFamilies.Canonical(Stored()) ?? "asme";

    /// <summary>
    /// Only a family that Canonical recognises is saved, and it is saved in canonical form; an
    /// unknown family saves nothing and returns false.
    /// </summary>
    public bool Pick(string family)
    {
        var canonical = StandardFamilies.Canonical(family);
        if (canonical is null)
            return false;
        try
        {
            // The roaming folder may not exist yet on first use.
            _file.Directory?.Create();
            File.WriteAllText(_file.FullName, canonical);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and reported as false rather than thrown, so a read-only
            // folder does not stop drawing.
            Logger.Warn($"[Drawings] the picked drawing defaults could not be saved: {ex.Message}");
            return false;
        }
    }

    private string? Stored()
    {
        try
        {
            // The stored text is trimmed, so trailing whitespace or a newline in the file still
            // reads as the family.
            return File.Exists(_file.FullName) ? File.ReadAllText(_file.FullName).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logger.Warn($"[Drawings] the picked drawing defaults could not be read: {ex.Message}");
            return null;
        }
    }
}
