using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// When the model's CONTENT last changed, to compare against when its file was written.
/// </summary>
public static class DiskCopyFreshness
{
    /// <summary>
    /// The newest <c>DateModified</c> among the model's features, or null when none could be read.
    /// </summary>
    public static DateTime? NewestFeatureModificationUtc(IModelDoc2 doc)
    {
        // Null stays the result when no feature stamp could be parsed.
        DateTime? newest = null;
        Int32 examined = 0;

        try
        {
            IFeature? feature = doc.FirstFeature() as IFeature;
            // The cap of 4000 features keeps a very long or looping feature list from running
            // without end.
            while (feature is not null && examined < MaxFeaturesRead)
            {
                examined++;
                if (TryReadModificationUtc(feature) is DateTime modified)
                {
                    // Keeps the later of the held and the new stamp; with stamps 10:00 and 09:00
                    // it keeps 10:00.
                    newest = newest is { } held && held >= modified ? held : modified;
                }
                feature = feature.GetNextFeature() as IFeature;
            }
        }
        catch (Exception)
        {
            // A walk that failed part-way keeps the newest stamp read so far.
        }

        return newest;
    }

    /// <summary>
    /// Slack allowed when comparing feature modification stamps with file times.
    /// </summary>
    public static readonly TimeSpan SaveClockTolerance = TimeSpan.FromSeconds(2);

    private static DateTime? TryReadModificationUtc(IFeature feature)
    {
        try
        {
            String? stamp = feature.DateModified;
            // A null stamp is passed on and turned into null by the parser, not by a thrown
            // exception.
            return ParseModificationUtc(stamp!);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Upper bound on the features read in one walk.
    /// </summary>
    public const Int32 MaxFeaturesRead = 4000;

    /// <summary>
    /// The modification stamp arrives as TEXT; it is parsed with the current, installed UI and
    /// invariant cultures in turn, and null when none of them reads it.
    /// </summary>
    private static DateTime? ParseModificationUtc(String? stamp)
    {
        // A blank stamp gives null without trying any culture.
        if (String.IsNullOrWhiteSpace(stamp))
            return null;

        // The first culture that parses the stamp wins, so an ambiguous day/month stamp takes the
        // reading of the local date format it was written in.
        foreach (var culture in ParsingCultures())
        {
            // A stamp with no offset is taken as local time and converted to UTC.
            if (DateTime.TryParse(
                    stamp,
                    culture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal
                        | System.Globalization.DateTimeStyles.AssumeLocal,
                    out DateTime modified))
            {
                return modified;
            }
        }

        return null;
    }

    private static IEnumerable<System.Globalization.CultureInfo> ParsingCultures()
    {
        // The current culture is tried first, then the installed UI culture, then the invariant
        // culture.
        yield return System.Globalization.CultureInfo.CurrentCulture;
        yield return System.Globalization.CultureInfo.InstalledUICulture;
        yield return System.Globalization.CultureInfo.InvariantCulture;
    }
}
