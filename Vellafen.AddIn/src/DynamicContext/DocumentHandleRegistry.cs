namespace Vellafen.AddIn.Core.DynamicContext;

// The pointer-keyed native document identities of one transport, resolved under one lock: the keys,
// each handle's display name and its corroborating path move as one unit, so two resolutions racing
// on the same pointer can never leave one pointer holding two handles.
internal sealed class DocumentHandleRegistry
{
    private readonly object _lock = new();
    private readonly Dictionary<IntPtr, DocHandle> _handles = new();

    internal readonly record struct Resolution(DocHandle Handle, bool Minted, bool PointerWasReused);

    // One probe's standing in: the handle this native pointer keys across probes, and why. A handle
    // whose pointer is found holding a different document than the one it was minted for is
    // replaced rather than renamed onto the stranger, and the moment is reported.
    internal Resolution Resolve(IntPtr key, string liveTitle, string livePath)
    {
        lock (_lock)
        {
            // existing stays null when the key is absent, so a first sighting falls through to
            // minting with reused false.
            var reused = _handles.TryGetValue(key, out var existing)
                && DocumentHandleIdentity.PointerWasReused(existing.FilePath, existing.DisplayName, livePath, liveTitle);
            if (!reused && existing != null)
            {
                existing.DisplayName = liveTitle;
                // A blank live path never erases a known path, so later probes can still
                // corroborate by path.
                if (!string.IsNullOrEmpty(livePath)) existing.FilePath = livePath;
                return new Resolution(existing, Minted: false, PointerWasReused: false);
            }

            // A reused pointer gets a fresh Guid instead of renaming the old handle, so earlier
            // references to that handle never silently point at the new document.
            var handle = new DocHandle(Guid.NewGuid(), liveTitle, livePath);
            // Assignment overwrites the replaced handle under the same key, so each pointer keeps
            // exactly one handle.
            _handles[key] = handle;
            return new Resolution(handle, Minted: true, PointerWasReused: reused);
        }
    }

    // SaveAs's destination: the live object at the source's key holds the destination document, so its
    // handle moves there and keeps pointing at the same document under its new name. Null when the key
    // has no handle.
    internal DocHandle AdoptSavedIdentity(IntPtr key, string liveTitle, string livePath)
    {
        lock (_lock)
        {
            if (!_handles.TryGetValue(key, out var handle)) return null;
            handle.DisplayName = liveTitle;
            // As in Resolve, an empty destination path keeps the stored one.
            if (!string.IsNullOrEmpty(livePath)) handle.FilePath = livePath;
            return handle;
        }
    }

    // A close streamed for this document: drop the handle that owns it. Returns it for the log, or null.
    internal DocHandle RemoveClosed(string fileName)
    {
        lock (_lock)
        {
            // A match by full path first, then by display name or path ending.
            foreach (var pair in _handles)
            {
                var path = pair.Value.FilePath;
                if (path is { Length: > 0 } && string.Equals(path, fileName, StringComparison.OrdinalIgnoreCase))
                    return Remove(pair.Key);
            }
            foreach (var pair in _handles)
            {
                var path = pair.Value.FilePath;
                var match = string.Equals(pair.Value.DisplayName, fileName, StringComparison.OrdinalIgnoreCase)
                    || path is { Length: > 0 } && path.Length > fileName.Length
                        && path.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)
                        && path[path.Length - fileName.Length - 1] is '\\' or '/';
                if (match) return Remove(pair.Key);
            }
            return null;
        }
    }

    // Drop every handle whose pointer is not among the given live ones.
    internal IReadOnlyList<DocHandle> PruneTo(IReadOnlySet<IntPtr> liveKeys)
    {
        lock (_lock)
        {
            var removed = new List<DocHandle>();
            // The keys are copied first because removing during enumeration of the dictionary
            // itself would throw.
            foreach (var key in new List<IntPtr>(_handles.Keys))
            {
                if (liveKeys.Contains(key)) continue;
                var handle = Remove(key);
                if (handle != null) removed.Add(handle);
            }
            return removed;
        }
    }

    internal IReadOnlyList<DocHandle> Snapshot()
    {
        // A copy is returned so callers can iterate outside the lock.
        lock (_lock) return new List<DocHandle>(_handles.Values);
    }

    internal void Clear()
    {
        lock (_lock) _handles.Clear();
    }

    private DocHandle Remove(IntPtr key) => _handles.Remove(key, out var handle) ? handle : null;
}
