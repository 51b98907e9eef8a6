namespace Vellafen.AddIn.Utils;

/// <summary>
/// Clears the add-in's temporary files that nothing uses any more, on connect and on disconnect.
/// </summary>
public static class TempArtifactCleaner
{
    /// <summary>Removes attachment copies nothing acted on; never throws, so connect and unload go on.</summary>
    public static void Clean()
    {
        try
        {
            AttachmentCopies.RemoveUntouched();
        }
        catch (Exception ex)
        {
            Logger.Warn($"[TempArtifactCleaner] temporary files were left in place: {ex.Message}");
        }
    }
}
