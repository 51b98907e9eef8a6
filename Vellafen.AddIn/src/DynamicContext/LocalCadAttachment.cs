using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// One CAD file on this machine, as the user attached it to the conversation — the
/// attach-equivalent of "here is the file, work from it".
///
/// Native format on purpose. A SolidWorks file can be handed to <c>open_document</c> and
/// read feature for feature; a render of it cannot.
/// </summary>
/// <param name="FileName">The name as the user queued it — what they will call it.</param>
/// <param name="LocalPath">An absolute path this process can read right now.</param>
/// <param name="HasPreviewImage">
/// Whether the host also sent a rendered image of this file to the model.
/// </param>
public sealed record LocalCadAttachment(string FileName, string LocalPath, bool HasPreviewImage);

/// <summary>
/// What an attached CAD file becomes in the transcript — and the rule about which reading
/// of it is the exact one.
///
/// <para>The same part can reach the model as two <i>representations</i>, and they are not
/// interchangeable:</para>
/// <list type="bullet">
/// <item><b>the file</b>, read through the modelling tools — exact;</item>
/// <item><b>a render of that file</b>, an image in the conversation — a preview only,
///   never a source for a dimension.</item>
/// </list>
///
/// Pure on purpose — no IO, no SolidWorks — so the wording, which is the whole point, is
/// a fixed string and not something a reasoner restates differently each run.
/// </summary>
internal static class LocalCadAttachmentNote
{
    /// <summary>
    /// The transcript block for <paramref name="files"/>, or <c>null</c> when there are none —
    /// so a turn without attachments is byte-for-byte what it was, and costs nothing.
    /// </summary>
    public static string? Compose(IReadOnlyList<LocalCadAttachment> files)
    {
        // Returning null rather than an empty header keeps a turn with no attachments free of any
        // added text.
        if (files.Count == 0)
        {
            return null;
        }

        // The clause after the path is derived from the file's format, so this message states
        // what open_document will do with each file.
        var lines = files.Select(file =>
            $"- {file.FileName} -> {file.LocalPath}" +
            (file.HasPreviewImage ? " (a rendered image of this file is attached above)" : "") +
            $" — {LoadClause(file.LocalPath)}");

        // The closing guidance is identical for every file. Only each line's load clause varies by
        // format, so the model gets per-file behaviour while the fixed rules stay fixed.
        return
            "[CAD FILES ON THIS MACHINE]\n" +
            string.Join("\n", lines) + "\n" +
            "These are real files on disk, not pictures. Once one is loaded, read it with " +
            "list_features, get_mass_properties, get_body_topology, get_bom (assemblies) and get_feature_dimensions, and treat it as the " +
            "exact reference. If open_document is not in your tool list, do not pretend to load " +
            "anything: say the file has to be opened in SolidWorks first, and answer only what " +
            "an attached preview supports. A preview image is a preview only — never take a " +
            "dimension off it once the file itself is loaded, and say so if loading fails.";
    }

    /// <summary>
    /// What <c>open_document</c> will do with a file at this path, said to the model in the
    /// same breath as where the file is.
    /// </summary>
    private static string LoadClause(string localPath) => CadFileHandling.For(localPath) switch
    {
        CadFileLoad.OpenNative =>
            "open_document opens it in SolidWorks.",

        CadFileLoad.ImportToPartSketch =>
            // A sketch, not a finished body, and unfiltered: every layer in the file lands in
            // the one sketch, so the model is told before it tries to build on it.
            "open_document imports its 2D geometry into a new part as a sketch you can extrude. " +
            "The import is UNFILTERED: every layer in the file lands in ONE sketch, so a DXF saved " +
            "out of a drawing arrives as all of its views plus the border, title block and dimension " +
            "lines together — not as one profile. Pass importUnits when the file is not in " +
            "millimetres, and read sketchExtentMeasured before building on it: it says whether the " +
            "size was measured exactly, is only a lower bound, or could not be measured at all.",

        _ =>
            // Said in full rather than "cannot be loaded" alone, so the model does not go on
            // to use a file name it cannot do anything with.
            "SolidWorks cannot load this format through your tools — do not call open_document " +
            "on it. Say so plainly, and ask for the same part as a SolidWorks file, a DXF/DWG, " +
            "or a PDF or image of the print.",
    };
}
