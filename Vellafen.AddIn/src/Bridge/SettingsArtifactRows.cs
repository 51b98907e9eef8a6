using System.Linq;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Reference;
using Vellafen.Shared;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What a business's artifact listing needs from its drawing standard: which artifacts it can and
/// cannot learn, which have been learned already, and which ones are part models whose tree this
/// computer still holds from when they were committed.
/// </summary>
internal static class SettingsArtifactRows
{
    /// <summary>
    /// Adds the flags the settings page reads, to every artifact row the company listing returned.
    /// The page only shows what it is told.
    /// </summary>
    public static void Stamp(JObject payload, CompanyDrawingStandard? learned, IReadOnlySet<string> modelsOnThisComputer)
    {
        if (payload["artifacts"] is not JArray artifacts)
        {
            return;
        }

        foreach (var row in artifacts.OfType<JObject>())
        {
            // displayName stands in for a missing fileName; with neither, the kind checks receive
            // null.
            var fileName = row["fileName"]?.ToString() ?? row["displayName"]?.ToString();
            var learnable = DrawingReferenceKinds.IsLearnable(fileName);
            row["learnable"] = learnable;

            // The server carries no per-artifact scope - that is a property of a FILE - so it is
            // read here from the file name, next to the learnable check beside it.
            row["pairsWithADrawing"] = DrawingReferenceKinds.PairsWithADrawing(fileName);

            var fingerprint = row["fingerprint"]?.ToString();
            // Learned is only stamped when the manifest was read and the row has a fingerprint, so
            // the flag's absence means unknown rather than not learned.
            if (learnable && learned is not null && !string.IsNullOrEmpty(fingerprint))
            {
                row["learned"] = LearnedReferences.Holds(learned, fingerprint);
            }

            // A row whose type was left open gets no modelOnThisComputer flag even when its tree
            // is held here.
            if (LeftItsTypeOpen(row, learned, fingerprint))
            {
                row["typeLeftOpen"] = true;
                if (LearnedReferences.TypeWaitsToBeRead(learned, fingerprint))
                {
                    row["typeUnread"] = true;
                }
            }
            else
            {
                var artifactId = row["artifactId"]?.ToString();
                if (artifactId is not null && modelsOnThisComputer.Contains(artifactId))
                {
                    row["modelOnThisComputer"] = true;
                }
            }
        }
    }

    /// <summary>
    /// Marks the artifacts a manual Learn reads in the NEXT automatic pass, so the page says that
    /// rather than counting from the previous one.
    /// </summary>
    public static void StampReadInTheNextLearn(JObject payload, IReadOnlySet<string> artifactIds)
    {
        if (payload["artifacts"] is not JArray artifacts)
        {
            return;
        }

        foreach (var row in artifacts.OfType<JObject>())
        {
            var artifactId = row["artifactId"]?.ToString();
            if (artifactId is not null && artifactIds.Contains(artifactId))
            {
                row["awaitingReading"] = true;
            }
        }
    }

    /// <summary>
    /// What a manual learn reads next: the earlier references of the full listing, found through the
    /// models this computer holds for their drawings.
    /// </summary>
    public static IReadOnlySet<string> ReadInTheNextLearn(
        DrawnModelFinder models,
        string standardId,
        string listing,
        CompanyDrawingStandard? learned)
        => EarlierReferences.ReadInTheNextLearn(ListedArtifacts.Parse(listing), learned, drawing => models.OnThisComputer(standardId, drawing))
            .Select(reference => reference.Drawing.ArtifactId)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>
    /// True when this artifact is not typed as a part and the learned standard says its type was read.
    /// </summary>
    private static bool LeftItsTypeOpen(JObject artifact, CompanyDrawingStandard? learned, string? fingerprint)
    {
        var partType = artifact["partType"]?.ToString();

        // A row typed as a part gets a feature tree like any other artifact.
        if (RuleScopes.IsPartType(partType))
        {
            return false;
        }

        // With no learned manifest or no fingerprint this is decided by LearnedReferences, not
        // here.
        return LearnedReferences.TypeWasRead(learned, fingerprint);
    }

    /// <summary>
    /// The part-model reference artifacts whose tree THIS computer holds, in one walk of the
    /// project folders rather than one walk per artifact. They are tagged on the artifact row, so
    /// the settings page needs no project folder of its own.
    /// </summary>
    public static IReadOnlySet<string> ModelsOnThisComputer(DrawnModelFinder models, string standardId, string listing)
        => ListedArtifacts.Parse(listing)
            .Where(artifact => artifact.IsUntypedReference && models.OnThisComputer(standardId, artifact) is not null)
            .Select(artifact => artifact.ArtifactId)
            .ToHashSet(StringComparer.Ordinal).ToReadOnlySet();

    /// <summary>
    /// What this business has learned. Null when it cannot be read - the listing then carries
    /// no learned state rather than failing to show.
    /// </summary>
    public static async Task<CompanyDrawingStandard?> LearnedAsync(DrawingStandardClient client, string standardId)
    {
        try
        {
            return LearnedOf(await client.GetStandardAsync(standardId).ConfigureAwait(false));
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or TaskCanceledException)
        {
            // An unreadable manifest must not blank a listing that has already been read. Only
            // remote I/O is caught - an error in our own code must still surface rather than
            // silently show nothing.
            Logger.Warn($"[Settings] standard '{standardId}' could not be read, so its files are listed without saying which were learned: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The manifest a read of the business's standard ended with - null when it could not be read,
    /// so the listing carries no learned state rather than claiming nothing was learned.
    /// </summary>
    public static CompanyDrawingStandard? LearnedOf(DrawingStandardClient.ActiveStandardResult read)
    {
        // Forbidden is checked apart from readability, so a refused read is treated as unknown
        // rather than empty.
        if (!read.Reachable || !read.Readable || read.Forbidden)
        {
            return null;
        }

        // An empty read means nothing of this company's has been learned yet - an empty manifest,
        // not an unreadable one.
        return string.IsNullOrEmpty(read.Json) ? new CompanyDrawingStandard() : ActiveDrawingStandardCache.Parse(read.Json!);
    }
}
