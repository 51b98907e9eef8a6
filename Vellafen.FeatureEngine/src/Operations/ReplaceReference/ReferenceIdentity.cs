using System;
using System.Collections.Generic;
using System.Linq;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Operations.ReplaceReference;

/// <summary>Says whether two observed references name the same model occurrence.</summary>
internal static class ReferenceIdentity
{
    /// <summary>
    /// One definition's read and a caller's resolution are different IDispatch instances that can
    /// still name the same occurrence, directly or through a feature's specific feature. Raw pointer
    /// equality alone would make an already-attached replacement look unresolved.
    /// </summary>
    internal static bool Same(object? observed, object? wanted)
    {
        if (observed == null || wanted == null) return false;

        // Example: a feature and its specific feature match either form of the other reference.
        foreach (object observedLevel in Levels(observed))
        foreach (object wantedLevel in Levels(wanted))
            if (SameObject(observedLevel, wantedLevel)) return true;

        return false;
    }

    /// <summary>
    /// True only when <paramref name="observed"/> names EXACTLY the entity set <paramref name="wanted"/>
    /// does — same length, and every wanted entity accounted for by a DISTINCT observed one under
    /// <see cref="Same"/>. A count comparison alone calls two different sets of equal size equal;
    /// the consumption below rejects a length match that names a different entity set.
    /// </summary>
    internal static bool SameSet(IReadOnlyList<object> observed, IReadOnlyList<object> wanted)
    {
        // Length is checked first; equal lengths then need a one-to-one match.
        if (observed == null || observed.Count != wanted.Count) return false;
        // A null wanted handle has no identity to match: null is never a match.
        if (wanted.Any(item => item == null)) return false;

        var stillWanted = wanted.ToList();
        using var seenEnumerator = observed.GetEnumerator();
        while (seenEnumerator.MoveNext())
        {
            object? seen = seenEnumerator.Current;
            // Each match removes the wanted item, so one wanted edge cannot account for two
            // observed ones.
            int at = stillWanted.FindIndex(item => Same(seen, item));
            if (at < 0) return false;
            stillWanted.RemoveAt(at);
        }
        return stillWanted.Count == 0;
    }

    private static IEnumerable<object> Levels(object reference)
    {
        yield return reference;

        if (reference is not IFeature feature)
        {
            yield break;
        }

        object? specific = null;
        // A failed read still yields the reference itself, so comparison continues at that level.
        try { specific = feature.GetSpecificFeature2(); }
        catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFeature.GetSpecificFeature2", ex); }
        if (specific != null)
        {
            yield return specific;
        }
    }

    private static bool SameObject(object observed, object wanted)
    {
        // Face identity first, then the application's own answer, then the COM identity.
        if (AskFace(observed, wanted) is { } fromFace) return fromFace;
        if (AskSolidWorks(observed, wanted) is { } fromSolidWorks) return fromSolidWorks;
        return SamePointer(observed, wanted);
    }

    private static bool? AskFace(object observed, object wanted)
    {
        if (observed is not IFace2 face || wanted is not IFace2) return null;
        try { return face.IsSame(wanted); }
        catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("IFace2.IsSame", ex); return null; }
    }

    private static bool? AskSolidWorks(object observed, object wanted)
    {
        var api = SwApplicationContext.Current;
        if (api is null) return null;
        try
        {
            switch (api.IsSame(observed, wanted))
            {
                case (int)swObjectEquality_e.swObjectSame: return true;
                case (int)swObjectEquality_e.swObjectNotSame: return false;
                // Any other equality result is undecided and falls through to COM identity.
                default: return null;
            }
        }
        catch (Exception ex) { ReplaceReferenceDiagnostics.Unread("ISldWorks.IsSame", ex); return null; }
    }

    private static bool SamePointer(object observed, object wanted)
    {
        using var identities = new ComIdentityScope();
        long wantedIdentity = identities.IdentityOf(wanted);
        // A zero identity never matches, so two references with no readable identity are not
        // called the same.
        return wantedIdentity != 0 && identities.IdentityOf(observed) == wantedIdentity;
    }
}
