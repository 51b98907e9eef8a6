using Vellafen.FeatureEngine.Base;
using SolidWorks.Interop.sldworks;

namespace Vellafen.FeatureEngine.Context;

// Which document a run is building is chosen once - by activating it
// (`activate_document`, `open_model`) - and then every operation is applied
// to whatever document is active *when the operation runs*. So if the user -
// or another program - switches to a different document mid-run, the next
// operation would be applied to the wrong model. The run is pinned to its
// document here so that such a switch is reported instead.
//
// The pin is process-wide, like the rest of this state.
public static class RunDocumentBinding
{
    private static readonly object Gate = new();
    private static DocumentIdentity _pinned;
    private static string _pinnedLabel = "";

    /// <summary>
    /// On unless the environment key turns it off.
    /// </summary>
    private static bool Enabled()
        => FeatureEngineEnvKeys.IsEnabled("VELLAFEN_RUN_DOC_BINDING", true);

    public static bool IsBound { get { lock (Gate) return _pinned.IsKnown; } }

    public static string PinnedLabel { get { lock (Gate) return _pinnedLabel; } }

    public static void Bind(IModelDoc2 doc)
    {
        var identity = DocumentIdentityOf(doc);
        lock (Gate)
        {
            _pinned = identity;
            _pinnedLabel = LabelOf(doc);
        }
    }

    public static void BindToSavedFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Gate)
        {
            PinSavedFile(path);
        }
    }

    public static void FollowSave(DocumentIdentity savedFrom, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Gate)
        {
            // Only a save of the pinned document moves the pin; saving any other document leaves
            // it alone.
            if (!_pinned.IsKnown || !_pinned.Matches(savedFrom)) return;
            PinSavedFile(path);
        }
    }

    private static void PinSavedFile(string path)
    {
        // A null title makes the title key come from the file name of the saved path.
        var identity = RunDocumentBinding.IdentityFrom(null, path);
        _pinned = identity;
        _pinnedLabel = identity.TitleKey.Length > 0 ? identity.TitleKey : identity.Path;
    }

    public static void Clear()
    {
        lock (Gate)
        {
            _pinned = default;
            _pinnedLabel = "";
        }
    }

    // A report to put in front of the caller when the active document is no
    // longer the one the run is pinned to, or null when it is the same one.
    // Never blocks: the operation is never applied here - the caller reports
    // the mismatch and stops.
    public static string? DescribeMismatch(IModelDoc2? current)
    {
        // Disabled means every operation proceeds regardless of which document is active.
        if (!Enabled()) return null;

        DocumentIdentity pinned;
        string pinnedLabel;
        lock (Gate)
        {
            pinned = _pinned;
            pinnedLabel = _pinnedLabel;
        }

        // Unknown identities on either side yield no report rather than a false mismatch.
        if (!pinned.IsKnown) return null;                 // nothing bound yet

        var identity = DocumentIdentityOf(current);
        if (!identity.IsKnown) return null;               // no identity to compare to

        if (identity.Matches(pinned))
        {
            // Still the same document; when it has gained a path since the
            // pin was taken, follow it.
            if (string.IsNullOrEmpty(pinned.Path) && !string.IsNullOrEmpty(identity.Path))
                Bind(current!);
            return null;
        }

        var currentLabel = LabelOf(current);

        // Same name, different files: label both by path so they can be told apart.
        if (string.Equals(pinned.TitleKey, identity.TitleKey, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.IsNullOrEmpty(pinned.Path)) pinnedLabel = pinned.Path;
            if (!string.IsNullOrEmpty(identity.Path)) currentLabel = identity.Path;
        }

        return
            $"This run is operating on '{pinnedLabel}', but the active SolidWorks document is now " +
            $"'{currentLabel}'. The operation was NOT performed, because applying it here would modify a " +
            $"different model than the one this run has been building. " +
            $"Re-activate '{pinnedLabel}' and retry, or start a new request against '{currentLabel}'.";
    }

    // True/false when both documents' identities are known; null when either
    // identity is unknown (no path and no clean title), so the caller can fall
    // back to reference equality instead of guessing.
    public static bool? AreSameDocument(IModelDoc2? left, IModelDoc2? right)
    {
        // A null document is never the same as anything, including another null.
        if (left == null || right == null) return false;
        if (ReferenceEquals(left, right)) return true;

        var a = DocumentIdentityOf(left);
        var b = DocumentIdentityOf(right);
        // Null here means undecided, not different.
        if (!a.IsKnown || !b.IsKnown) return null;
        return a.Matches(b);
    }

    public static DocumentIdentity DocumentIdentityOf(IModelDoc2? doc)
    {
        if (doc == null) return default;

        string path = "";
        try
        {
            // Unsaved documents give an empty path, leaving the identity to rest on the title key.
            path = (doc.GetPathName() ?? "").Trim();
        }
        catch (Exception) { /* unsaved or unavailable */ }

        string title = "";
        try { title = (doc.GetTitle() ?? "").Trim(); }
        catch (Exception) { }

        return RunDocumentBinding.IdentityFrom(title, path);
    }

    public static DocumentIdentity IdentityFrom(string? title, string? path)
    {
        var p = (path ?? "").Trim();
        return new DocumentIdentity(p, TitleKeyOf(title?.Trim() ?? "", p));
    }

    // A string identity for a document that may be unsaved: its title key
    // when it has one, otherwise its path.
    public static string IdentityOf(IModelDoc2? doc)
    {
        var identity = DocumentIdentityOf(doc);
        // The title key is preferred so the value stays the same when an unsaved document later
        // gets a path.
        return !string.IsNullOrEmpty(identity.TitleKey) ? identity.TitleKey : identity.Path ?? "";
    }

    // A title key so "bracket" and "bracket.SLDPRT" read as the same document,
    // while "bracket" and "other" do not collide.
    private static string TitleKeyOf(string title, string path)
    {
        // Example: title "bracket.SLDPRT" gives key "bracket"; with no title, path
        // "C:\parts\bracket.SLDPRT" also gives "bracket".
        var key = title.Length > 0 ? title : path;
        if (key.Length == 0) return "";
        try
        {
            // Invalid path characters keep the title whole rather than dropping it.
            key = System.IO.Path.GetFileName(key);
        }
        catch (ArgumentException) { /* keep raw title */ }

        var ext = System.IO.Path.GetExtension(key);
        // Only native CAD extensions are stripped, so "plan.v2" keeps its ".v2".
        if (ext.Length > 0 && CadFileHandling.IsNativeDocumentExtension(ext))
            key = key[..^ext.Length];
        return key.Trim();
    }

    private static string LabelOf(IModelDoc2? doc)
    {
        if (doc == null) return "(no document)";
        try
        {
            var title = doc.GetTitle();
            if (!string.IsNullOrWhiteSpace(title)) return title;
        }
        catch (Exception) { /* fall through */ }
        return "(unnamed document)";
    }
}
