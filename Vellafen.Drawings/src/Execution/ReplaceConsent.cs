using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Whether one replacing save has been <i>asked</i> about.
/// </summary>
/// <remarks>
/// One answer covers exactly one drawing and its file: the
/// <see cref="ProvenDrawing.Path"/> meant and the
/// <see cref="ProvenDrawing.Sha256"/> asked about. The hash keeps the
/// consent from transferring to any other file.
/// </remarks>
public sealed class ReplaceConsent
{
    /// <summary>
    /// Pairs asked about; matching is by path and hash together, so a path asked under one hash
    /// gives no consent for another.
    /// </summary>
    private readonly IReadOnlyList<(string Path, string Sha256)> _asked;

    /// <summary>
    /// The list is taken as given; the factories copy their input with ToList, so later changes to
    /// the caller's sequence do not alter the consent.
    /// </summary>
    private ReplaceConsent(IReadOnlyList<(string Path, string Sha256)> asked) => _asked = asked;

    /// <summary>
    /// Consent to replace the files behind the <em>asked</em> (path, sha256)
    /// questions, and nothing about any other pair. No hash, and no consent:
    /// that is the whole point.
    /// </summary>
    public static ReplaceConsent To(IEnumerable<(string Path, string Sha256)> asked)
        => new(asked?.ToList() ?? throw new ArgumentNullException(nameof(asked)));

    /// <summary>
    /// Shorthand for consent to exactly one drawing's path and current hash; a null drawing throws
    /// before its fields are read.
    /// </summary>
    public static ReplaceConsent To(ProvenDrawing drawing) => To([(
        (drawing ?? throw new ArgumentNullException(nameof(drawing))).Path,
        drawing.Sha256)]);

    /// <summary>
    /// Whether <paramref name="drawing"/> is one this consent was asked for,
    /// matched by path and by hash.
    /// </summary>
    public bool Covers(ProvenDrawing drawing)
        => _asked.Any(asked =>
               DocumentPath.Same(asked.Path, drawing.Path)
            && string.Equals(asked.Sha256, drawing.Sha256, StringComparison.OrdinalIgnoreCase));

    /// <summary>No consent: the guard's own verdict must decide alone.</summary>
    public static ReplaceConsent None { get; } = new([]);
}
