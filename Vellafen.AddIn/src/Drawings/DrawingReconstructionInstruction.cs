using System.Text;
using Vellafen.Drawings.Reference;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// Turns a drawing into a working instruction for the drawing — the prompt the
/// chat receives when a user says "build the model this drawing describes".
///
/// Kept apart from <see cref="DrawingReconstructionDigest"/>: that one
/// translates what is on the sheet, this one tells the model what to <em>do</em>
/// with it. Works for any part.
/// </summary>
public static class DrawingReconstructionInstruction
{
    public const string Fallback = "Build the solid this drawing describes.";

    public static string Compose(string userRequest, string digest, DrawingReconstructionInput source)
    {
        var builder = new StringBuilder();
        builder.AppendLine(string.IsNullOrWhiteSpace(userRequest) ? Fallback : userRequest.Trim());
        builder.AppendLine();
        builder.AppendLine(Contract(source));
        if (source == DrawingReconstructionInput.PictureOnly) return builder.ToString();

        builder.AppendLine();
        builder.Append(digest);
        return builder.ToString();
    }

    private static string Contract(DrawingReconstructionInput source) =>
        "BUILDING FROM A DRAWING\r\n" +
        "The views below are projections of ONE solid. Resolve the geometry across them before you build: a\r\n" +
        "circle in one view is a hole, a boss or a fillet depending on what the other views show at the same\r\n" +
        "position, and a dimension seen in one view constrains the same feature everywhere.\r\n" +
        "\r\n" +
        "1. Work out the overall envelope first, from the dimensions that state the outside sizes. Say what\r\n" +
        "   you concluded and which dimension each figure came from.\r\n" +
        "2. Then order the features the way a modeller would: the base profile and its extrusion or\r\n" +
        "   revolution, then cuts, then holes, then dress-up (fillets, chamfers). Name the plane each sketch\r\n" +
        "   sits on and why that plane.\r\n" +
        "3. Every size you place must trace to a dimension, a note, or an explicit inference you have stated.\r\n" +
        "   Never invent a number to make a sketch close — if a size is genuinely absent, say which one and\r\n" +
        "   what you assumed.\r\n" +
        "4. Build with create_new_document, then the sketch and feature tools. The drawing document stays\r\n" +
        "   open; do not edit it.\r\n" +
        "5. When the solid is built, measure it and compare the result against the drawing's stated overall\r\n" +
        "   dimensions. Report the comparison, including anything that does not match." + SourceLine(source);

    /// <summary>
    /// What the instruction tells the model about its sources. The API read
    /// carries values and labels; with the sheet image attached, shapes come
    /// from the image; with a picture only, every value is read off the
    /// picture; with no image, the API read is all there is.
    /// </summary>
    private static string SourceLine(DrawingReconstructionInput source) => source switch
    {
        DrawingReconstructionInput.SheetAndPicture =>
            "\n6. The sheet image is attached. Read shapes, hole patterns and view alignment from it — the API\n" +
            "   read below carries values and labels, not geometry.",
        DrawingReconstructionInput.PictureOnly =>
            "\n6. The attached picture is the ONLY source: this drawing is not a SolidWorks document, so there\n" +
            "   is no API read below and no dimension list to check yourself against. Read every value off\n" +
            "   the picture, quote it as you use it, and name any figure you cannot make out instead of\n" +
            "   guessing at it.",
        _ =>
            "\n6. No sheet image could be captured, so the API read below is all you have. Say plainly which\n" +
            "   shapes you could not confirm."
    };
}

/// <summary>
/// What the program read from a drawing before handing the request to the
/// chat: the text digest always, and the rendered sheet when one could be
/// captured. The chat uses whichever it is given, so a missing image is never
/// fatal — the user just gets the text-only path over the same real data.
/// </summary>
public sealed record DrawingReconstructionSource(string DrawingPath, string Digest, byte[]? SheetPng)
{
    public bool HasSheetImage => SheetPng is { Length: > 0 };
}

/// <summary>
/// Reads a drawing into a <see cref="DrawingReconstructionSource"/>.
///
/// The structure is read straight from the live SolidWorks document via
/// <see cref="DrawingStructureReader"/> — the same data the drawing tools use
/// — and the sheet is captured through the drawing subsystem's PNG path.
/// </summary>
public sealed class DrawingReconstructionSubsystem
{
    private readonly SolidWorks.Interop.sldworks.ISldWorks _swApp;
    private readonly Vellafen.AddIn.Utils.ISolidWorksThreadDispatcher _solidWorksThread;
    private readonly IDrawingSubsystem _drawingSubsystem;

    public DrawingReconstructionSubsystem(SolidWorks.Interop.sldworks.ISldWorks swApp, System.ComponentModel.ISynchronizeInvoke uiInvoke, IDrawingSubsystem drawingSubsystem)
    {
        _swApp = swApp ?? throw new ArgumentNullException(nameof(swApp));
        _solidWorksThread = Vellafen.AddIn.Utils.SolidWorksThreadDispatcher.For(uiInvoke);
        _drawingSubsystem = drawingSubsystem ?? throw new ArgumentNullException(nameof(drawingSubsystem));
    }

    public async Task<DrawingReconstructionSource> ReadAsync(
        string drawingPath, Action<Vellafen.AddIn.Core.Bridge.LocalizedText>? onStep = null, CancellationToken cancellationToken = default)
    {
        onStep?.Invoke(DrawingSteps.ReadingSheetContents);
        var structure = RunOnUi(() => new DrawingStructureReader().ReadIfOpen(_swApp, drawingPath))
            ?? throw new InvalidOperationException(DrawingTargetReplies.NotOpen(drawingPath));

        onStep?.Invoke(DrawingSteps.CapturingSheet);
        byte[]? sheetPng = null;
        try { sheetPng = await _drawingSubsystem.CaptureSheetPngAsync(drawingPath, cancellationToken).ConfigureAwait(false); }
        catch (Exception ex) { Vellafen.AddIn.Utils.Logger.Warn("[DrawReconstruct] sheet capture failed: " + ex.GetType().Name + ": " + ex.Message); }

        return new DrawingReconstructionSource(drawingPath, DrawingReconstructionDigest.Render(structure), sheetPng);
    }

    private T RunOnUi<T>(Func<T> work) => DrawingHostCall.Run(_solidWorksThread, work);
}
