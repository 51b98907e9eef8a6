using System.Drawing;

namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities.Screenshots;

/// <summary>
///     The outcome of one <c>IModelDoc2.SaveAs</c> export.
/// </summary>
/// <remarks>
///     <para>
///         <c>SaveAs</c> does NOT raise an error for an export the active view cannot be taken from - it returns
///         <c>False</c> and writes nothing. An image therefore only counts as delivered when <see cref="Saved" /> is
///         <c>True</c>.
///     </para>
///     <para>
///         <see cref="Written" /> is the size of the file left on disk, which can be larger than
///         <paramref name="Requested" /> on a HiDPI display.
///     </para>
/// </remarks>
internal readonly record struct ExportedImage(bool Saved, Size Requested, Size Written, string Path) {
    /// <summary>
    ///     Whether the image came out at the pixel size it was asked for.
    /// </summary>
    internal bool ResolutionHonoured => Saved && Written == Requested;

    /// <summary>
    ///     One line saying what was asked for and what was delivered.
    /// </summary>
    internal string Describe() =>
        Saved
            ? ResolutionHonoured
                ? $"{Path} written at {Written.Width}x{Written.Height}"
                : $"{Path} was requested at {Requested.Width}x{Requested.Height} and written at {Written.Width}x{Written.Height}"
            : $"{Path} was not written";

    /// <summary>
    ///     The export failed - nothing is on disk, and the resolution cannot be read from one.
    /// </summary>
    internal static ExportedImage NotWritten(string path, Size requested) => new(false, requested, Size.Empty, path);
}
