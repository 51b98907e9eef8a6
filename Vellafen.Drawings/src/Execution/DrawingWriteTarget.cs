using System.IO;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.FeatureEngine.Context;
using Vellafen.Shared;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Where a drawing is written. Each kind is a different kind of file to put down, recorded
/// differently and guarded by different rules, so every place a drawing is written is decided here.
/// </summary>
public abstract class DrawingWriteTarget
{
    /// <summary>
    /// The private constructor limits subclasses to the nested kinds below, so no other kind of
    /// target can exist.
    /// </summary>
    private DrawingWriteTarget(string path) => Path = path;

    /// <summary>Where the bytes actually land.</summary>
    public string Path { get; }

    /// <summary>
    /// A drawing a build has generated from a model, delivered at one of the model's generated
    /// drawing names. It replaces only a drawing proven to be VELLAFEN's at that name; any other
    /// drawing there is passed over for the next name.
    /// </summary>
    public sealed class Generated : DrawingWriteTarget
    {
        private Generated(string path, string modelPath, ProvenDrawing? replacing)
            : base(path) { ModelPath = modelPath; Replacing = replacing; }

        /// <summary>The model the drawing is generated from.</summary>
        public string ModelPath { get; }

        /// <summary>The proven drawing replaced here, if any.</summary>
        public ProvenDrawing? Replacing { get; }

        /// <summary>
        /// The first generated-drawing name for a model, taking the configuration shown in the name
        /// into account when there is one.
        /// </summary>
        internal static DrawingWriteTarget.Generated FirstFor(string modelPath, string? configurationInTheName = null) =>
            new(VellafenDrawingNames.First(VellafenDrawingNames.ForConfiguration(modelPath, configurationInTheName)), modelPath,
                replacing: null);

        /// <summary>The next generated-drawing name, or null when the model has used up every one of them.</summary>
        internal DrawingWriteTarget.Generated? Next()
        {
            // VellafenDrawingNames.Next returns null once the name family is used up, which ends the
            // search for a slot.
            var next = VellafenDrawingNames.Next(Path);
            // A following slot never carries the proven drawing; only Over sets one, and only for
            // its own path.
            return next is null ? null : new DrawingWriteTarget.Generated(next, ModelPath, replacing: null);
        }

        /// <summary>This slot, set to replace a proven drawing at the same path.</summary>
        internal DrawingWriteTarget.Generated Over(ProvenDrawing drawing)
        {
            // Prevents a slot from claiming to replace a drawing at some other path, which would
            // let ReplacesItsOwnDrawing write over an unproven file.
            if (!DocumentPath.Same(drawing.Path, Path))
                throw new ArgumentException($"'{drawing.Path}' is not the drawing at '{Path}', so writing there cannot replace it", nameof(drawing));
            return new DrawingWriteTarget.Generated(Path, ModelPath, drawing);
        }
    }

    /// <summary>
    /// A drawing open in SolidWorks that VELLAFEN wrote, saved over its own file. Only
    /// <see cref="For"/> makes one, and only for a drawing VELLAFEN made.
    /// </summary>
    public sealed class InPlace : DrawingWriteTarget
    {
        private InPlace(string path, WrittenAs writtenAs) : base(path) => WrittenAs = writtenAs;

        /// <summary>Whether the drawing was written by a batch or is an edited copy, as its stamp says.</summary>
        internal WrittenAs WrittenAs { get; }

        public static DrawingWriteTarget.InPlace? For(IModelDoc2 openDrawing)
        {
            // Every InPlace is for a drawing VELLAFEN made; Save and StartEdit depend on a null
            // result here for other drawings.
            if (!DrawingAuthorship.MadeByVellafen(openDrawing)) return null;
            var stamp = DrawingAuthorship.StampOf(openDrawing);
            return new DrawingWriteTarget.InPlace(
                openDrawing.GetPathName(),
                GeneratedDrawingMarker.IsCopyStamp(stamp) ? WrittenAs.EditedCopy : WrittenAs.Batch);
        }
    }

    /// <summary>
    /// A copy of a drawing VELLAFEN did not write, made so that it can be edited, at a name claimed
    /// beside the original.
    /// </summary>
    public sealed class EditCopy : DrawingWriteTarget
    {
        private readonly DrawingNameClaim _claim;

        private EditCopy(DrawingNameClaim claim, string original) : base(claim.Path)
            => (_claim, Original) = (claim, original);

        /// <summary>The drawing the copy is made from, left as it stood.</summary>
        public string Original { get; }

        /// <summary>Whether nothing has been written at the claimed name since it was claimed.</summary>
        internal bool StillUnwritten => _claim.StillEmpty;

        /// <summary>The first free VELLAFEN name beside the original that is not open and can be
        /// claimed, or null when there is none. A drawing VELLAFEN made is never copied.</summary>
        internal static DrawingWriteTarget.EditCopy? Beside(ISldWorks swApp, IModelDoc2 original)
        {
            // Copying a VELLAFEN drawing would fork a drawing that is meant to be edited in place.
            if (DrawingAuthorship.MadeByVellafen(original))
                throw new ArgumentException("a drawing VELLAFEN made is edited in place, never copied", nameof(original));

            var originalPath = original.GetPathName();
            // Lazy evaluation: names are claimed one at a time and the search stops at the first
            // claim that succeeds, so no spare claims are left behind.
            return VellafenDrawingNames.Family(originalPath)
                .Where(slot => OpenDocument.At(swApp, slot) is null)
                .Select(slot =>
                {
                    var claim = DrawingNameClaim.Take(slot);
                    return claim is null ? null : new DrawingWriteTarget.EditCopy(claim, originalPath);
                })
                .FirstOrDefault(claimed => claimed is not null);
        }

        /// <summary>Releases the claimed name; returns a notice when releasing it left something behind.</summary>
        internal string? Released() => _claim.Released();
    }

    /// <summary>
    /// A path under VELLAFEN's own records folder, used for drawings that are never delivered.
    /// </summary>
    public sealed class Scratch : DrawingWriteTarget
    {
        private Scratch(string path) : base(path) { }

        /// <summary>A drawing at <paramref name="path"/> inside <paramref name="records"/>.</summary>
        public static DrawingWriteTarget.Scratch In(Vellafen.Drawings.Execution.Journal.DrawingRecords records, string path)
        {
            ArgumentNullException.ThrowIfNull(records);
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("a scratch drawing is named by a path", nameof(path));

            var full = System.IO.Path.GetFullPath(path);
            // A trailing separator is added so that a sibling folder whose name starts with the
            // root, such as Root2 beside Root, does not count as inside it.
            var owner = System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(records.Root)) + System.IO.Path.DirectorySeparatorChar;
            if (!full.StartsWith(owner, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(
                    $"'{path}' is not under VELLAFEN's own records folder '{records.Root}', so it is not a scratch drawing",
                    nameof(path));

            // The full path is kept so that later writes do not depend on the current directory.
            return new DrawingWriteTarget.Scratch(full);
        }
    }
}
