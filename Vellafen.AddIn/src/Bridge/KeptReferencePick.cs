using Vellafen.AddIn.Core.Drawings;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>What the add time picker kept from earlier picks and therefore still has. Only an answer that kept files carries them to the next pick, and only while the standard is the one they were kept against.</summary>
internal sealed class KeptReferencePick
{
    private readonly object _gate = new();
    private (string StandardId, IReadOnlyList<string> Files)? _kept;

    /// <summary>This pick's files joined behind the kept ones that still exist, or just them when the kept ones belong to another standard or were not asked for. The kept files are given up either way.</summary>
    public IReadOnlyList<string> JoinedTo(string standardId, IReadOnlyList<string> picked, bool pickAgain, PickedFiles files)
    {
        ArgumentNullException.ThrowIfNull(picked);
        ArgumentNullException.ThrowIfNull(files);

        lock (_gate)
        {
            // Kept files carry over only when a pick-again was asked for and they were held
            // against this same standard. Otherwise the join starts from nothing.
            var kept = pickAgain && _kept is { } remembered && remembered.StandardId == standardId ? remembered.Files : [];
            // The memory is cleared on every call, even when it was not used, so kept files are
            // offered at most once.
            _kept = null;
            // Kept files that no longer exist are dropped. They come before the new picks, and
            // duplicates between the two are not removed.
            return kept.Where(files.Exists).Concat(picked).ToList();
        }
    }

    /// <summary>Exactly the files the picker's answer kept for a pick again, so earlier picks and the next one arrive as one set. A pick that kept nothing holds nothing.</summary>
    public void Hold(string standardId, StandardReferencePick pick)
    {
        ArgumentNullException.ThrowIfNull(pick);

        lock (_gate)
        {
            // An empty or absent kept list clears the memory instead of storing an empty entry.
            _kept = pick.KeptForPickAgain is { Count: > 0 } kept ? (standardId, kept) : null;
        }
    }
}
