using System;
using System.IO;
using System.Linq;
using Vellafen.Drawings.Contracts;

namespace Vellafen.AddIn.Core.Drawings;

/// <remarks>
/// Two consecutive learns over the same package share one key, so the second joins the run the first is already in
/// rather than reading the same references a second time.
/// </remarks>
internal sealed record LearnRunKey(string StandardId, string References, bool Keep)
{
    public static LearnRunKey Of(ReferenceDrawingPackage package)
    {
        ArgumentNullException.ThrowIfNull(package);
        // The standard id is in the key, so the same files under two standards never share a run.
        var standard = package.StandardId;

        // The same package under a second name must join the run it is already in — naming which is the whole point
        // of this key — so its files are read where it lies, rather than under a folder the name invents.
        var identity = DrawingStandardAttachmentIdentity.Create(package)
            ?? string.Join(ReferenceSeparator, package.Files.Select(file => file.LocalPath ?? file.FileName)
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase));
        // Keep is part of the key, so a learn asking to keep files does not join one that does
        // not.
        return new LearnRunKey(standard, identity, package.Files.Any(file => file.Keep));
    }

    /// <summary>
    /// Between the references' paths when the package has no attachment identity.
    /// </summary>
    private const string ReferenceSeparator = "\n";
}
