using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Operations.MaterialSet;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// The material catalogue put in front of the model before it asks anything, when the
/// question is about naming one.
/// <para>
/// A model tends to write a material name from memory, which SolidWorks then refuses.
/// What the model cannot assume, it should read once instead of spending a turn on the
/// refusal that reveals it.
/// </para>
/// <para>
/// Read from the live session through '<see cref="MaterialLibrary.Describe"/>'. Gated to
/// <c>set_material</c> in the routed set, so turns that never name a material do not carry
/// the catalogue.
/// </para>
/// </summary>
internal static class MaterialLibraryPromptSection
{
    /// <summary>Read from the live session; empty when the library cannot be read.</summary>
    internal static string Catalog()
    {
        try
        {
            // Any throw here becomes an empty string, which For treats as "no catalogue".
            return MaterialLibrary.Describe(SwApplicationContext.Current);
        }
        catch (Exception ex)
        {
            Logger.Warn($"[Agent] the machine material library could not be read for the prompt: {ex.Message}");
            return string.Empty;
        }
    }

    /// <summary>
    /// The catalogue, fenced with blank lines, when a routed tool is about to name a
    /// material — and empty otherwise, so a measurement turn or a document conversation
    /// never carries the chapter.
    /// </summary>
    internal static string For(IReadOnlyCollection<string> routedToolNames)
    {
        // Only the turns that offer set_material, which are the ones able to act on it,
        // carry the catalogue.
        if (routedToolNames == null ||
            !routedToolNames.Contains("set_material", StringComparer.OrdinalIgnoreCase))
            return string.Empty;

        // Read only after the routing check, so turns without set_material never touch the
        // library.
        string catalog = Catalog();
        // Logged rather than silent so a turn that left with no catalogue is
        // distinguishable from one whose model simply did not look at it.
        if (catalog.Length == 0)
        {
            // The block is dropped rather than sent empty, so the prompt never carries a header
            // with no entries.
            Logger.Warn(
                "[Agent] set_material is routed but this machine's material library read back empty, so "
                + "the prompt carries no MATERIAL LIBRARY block. The model will be "
                + "naming materials blind until a set_material failure tells it the "
                + "real entries.");
            return string.Empty;
        }
        // Blank lines on both sides keep the catalogue apart from whatever sections it is joined
        // to.
        return "\n\n" + catalog + "\n";
    }
}
