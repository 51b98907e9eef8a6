using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.FeatureEngine.Context;

/// <summary>
/// Which document SolidWorks holds in front. <see cref="Keep"/> remembers the front document and
/// puts it back on dispose; <see cref="Bring"/> also brings another document forward first. A
/// failure is reported as text, never thrown: the caller decides whether it matters.
/// </summary>
public sealed class FrontDocument : IDisposable
{
    private readonly ISldWorks? _app;
    private readonly string? _previousTitle;
    private bool _released;

    private FrontDocument(ISldWorks? app, string? previousTitle, string? fault)
    {
        _app = app;
        _previousTitle = previousTitle;
        Fault = fault;
    }

    /// <summary>Why the document could not be brought forward, or null when it was.</summary>
    public string? Fault { get; }

    /// <summary>Remembers the document in front now, to put it back on dispose.</summary>
    public static FrontDocument Keep(ISldWorks? app) => new(app, TitleOf(ActiveOf(app)), null);

    /// <summary>Remembers the document in front now, then brings <paramref name="doc"/> forward.</summary>
    public static FrontDocument Bring(ISldWorks app, IModelDoc2 doc)
    {
        var previous = TitleOf(ActiveOf(app));
        return new FrontDocument(app, previous, BringForward(app, doc));
    }

    /// <summary>Brings the document forward; null when it is in front afterwards, else why not.</summary>
    public static string? BringForward(ISldWorks app, IModelDoc2 doc)
    {
        var title = TitleOf(doc);
        if (string.IsNullOrEmpty(title))
            return "the document has no readable title, so it could not be brought forward";
        if (string.Equals(TitleOf(ActiveOf(app)), title, StringComparison.OrdinalIgnoreCase))
            return null;
        return Activate(app, title!);
    }

    /// <summary>Brings the open document saved at <paramref name="path"/> forward; null on success.</summary>
    public static string? BringTheTurnsDocumentForward(ISldWorks app, string path)
    {
        IModelDoc2? doc;
        try { doc = app.GetOpenDocumentByName(path) as IModelDoc2; }
        catch (COMException ex) { return $"'{Path.GetFileName(path)}' could not be looked up ({ex.Message})"; }
        return doc is null
            ? $"'{Path.GetFileName(path)}' is not open, so it could not be brought forward"
            : BringForward(app, doc);
    }

    /// <summary>Puts the remembered document back in front; null when it is (or nothing was remembered), else why not.</summary>
    public string? Release()
    {
        if (_released) return null;
        _released = true;
        if (_app is null || string.IsNullOrEmpty(_previousTitle)) return null;
        if (string.Equals(TitleOf(ActiveOf(_app)), _previousTitle, StringComparison.OrdinalIgnoreCase)) return null;
        return Activate(_app, _previousTitle!);
    }

    public void Dispose() => Release();

    private static string? Activate(ISldWorks app, string title)
    {
        int errors = 0;
        try
        {
            var activated = app.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errors);
            return activated is null || errors != 0
                ? $"'{title}' could not be brought forward (activation error {errors})"
                : null;
        }
        catch (COMException ex)
        {
            return $"'{title}' could not be brought forward ({ex.Message})";
        }
    }

    private static IModelDoc2? ActiveOf(ISldWorks? app)
    {
        try { return app?.ActiveDoc as IModelDoc2; }
        catch (COMException) { return null; }
    }

    private static string? TitleOf(IModelDoc2? doc)
    {
        try { return doc?.GetTitle(); }
        catch (COMException) { return null; }
    }
}
