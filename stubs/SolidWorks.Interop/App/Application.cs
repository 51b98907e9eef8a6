// Stand-in for SolidWorks (the host CAD system, not rebuilt): a plain in-memory application, not the real one.
// The application's record: its open documents, the active one, user preferences and task panes.
using System.Drawing;
using System.Windows.Forms;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks.StandIn;

/// <summary>
/// Keeps the open documents in memory, with an active one that opening, activating and closing
/// move, and raises ActiveDocChangeNotify when it changes. Preferences and recent paths sit in
/// plain collections, and each task pane is a control docked into a single form.
/// </summary>
public sealed class Application : StandInObject
{
    private readonly List<Document> _documents = new();
    private readonly Dictionary<int, object> _preferences = new()
    {
        // The default drawing template an installation records (the file itself is not read: a new document is empty).
        [(int)swUserPreferenceStringValue_e.swDefaultTemplateDrawing] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates", "Drawing.drwdot"),
    };
    private Form? _window;
    private Document? _active;
    private int _untitled;
    private readonly List<string> _recent = new();

    protected override string[] Kinds => ["SldWorks", "ISldWorks"];

    public Form Window => _window ??= new Form { Text = "SolidWorks (stand-in)", Width = 1200, Height = 800 };

    /// <summary>
    /// Always true in this stub, whereas SolidWorks reports whether its startup has finished.
    /// </summary>
    public bool StartupProcessCompleted => true;

    /// <summary>
    /// A fixed revision string here; SolidWorks returns the revision of the running installation.
    /// </summary>
    public string RevisionNumber() => "33.1.0";

    public string GetExecutablePath() => AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>The material database files: the stand-in's own small library (classifications of materials with an
    /// elastic modulus EX and a density DENS, SI units), written to the temp folder when asked for.</summary>
    public string[] GetMaterialDatabases()
    {
        // Each call rewrites this temp file with a built-in library, whereas SolidWorks returns
        // the material database files set in its options.
        var path = Path.Combine(Path.GetTempPath(), "sw-stand-in-materials.sldmat");
        static string Material(string name, string ex, string dens) =>
            $"<material name=\"{name}\"><physicalproperties><EX value=\"{ex}\"/><DENS value=\"{dens}\"/></physicalproperties></material>";
        File.WriteAllText(path, "<?xml version=\"1.0\" encoding=\"utf-8\"?><materials>"
            + "<classification name=\"Steel\">" + Material("Plain Carbon Steel", "2.1e11", "7800") + Material("AISI 1020", "2.0e11", "7900")
            + Material("AISI 304", "1.9e11", "8000") + "</classification>"
            + "<classification name=\"Aluminium Alloys\">" + Material("6061 Alloy", "6.9e10", "2700") + "</classification>"
            + "<classification name=\"Plastics\">" + Material("ABS", "2.0e9", "1020") + "</classification>"
            + "</materials>");
        return [path];
    }

    public IReadOnlyList<Document> Documents => _documents;

    // ---- documents ----

    public Document? ActiveDoc => _active;

    public Document? IActiveDoc2 => _active;

    public List<Document> GetDocuments() => _documents.ToList();

    public Document? GetFirstDocument() => _documents.FirstOrDefault();

    public int GetDocumentCount() => _documents.Count;

    public Document? GetOpenDocumentByName(string path) => Find(path);

    /// <summary>
    /// The template file is never read, and paper size, width and height are ignored, unlike
    /// SolidWorks, which builds the new document from the template.
    /// </summary>
    public Document? NewDocument(string template, int paperSize, int width, int height)
    {
        var ext = Path.GetExtension(template ?? "").ToLowerInvariant();
        var name = Path.GetFileName(template ?? "").ToLowerInvariant();
        var type = ext == ".asmdot" || name.Contains("assem") ? swDocumentTypes_e.swDocASSEMBLY
            : ext == ".drwdot" || name.Contains("draw") ? swDocumentTypes_e.swDocDRAWING
            : swDocumentTypes_e.swDocPART;
        var prefix = type switch
        {
            swDocumentTypes_e.swDocASSEMBLY => "Assem",
            swDocumentTypes_e.swDocDRAWING => "Draw",
            _ => "Part",
        };
        return Add(new Document(this, type, "", prefix + ++_untitled));
    }

    /// <summary>A new document; a drawing's first sheet takes the width and height (metres) when they are given.</summary>
    public Document? INewDocument2(string template, int paperSize, double width, double height)
    {
        var doc = NewDocument(template, paperSize, 0, 0);
        if (doc?.Sheets.FirstOrDefault() is { } sheet && width > 0 && height > 0) (sheet.Width, sheet.Height) = (width, height);
        return doc;
    }

    /// <summary>The files opened or saved, most recent first.</summary>
    public List<string> GetRecentFiles() => _recent.ToList();

    internal void Used(string path)
    {
        _recent.Remove(path);
        _recent.Insert(0, path);
    }

    public void ExitApp()
    {
        foreach (var doc in _documents.ToList()) CloseDoc(doc.GetTitle());
        _window?.Close();
    }

    /// <summary>
    /// The type, options and configuration arguments are ignored; the document type comes from the
    /// file extension alone.
    /// </summary>
    public Document? OpenDoc6(string path, int type, int options, string configuration, ref int errors, ref int warnings)
    {
        errors = 0;
        warnings = 0;
        var open = Find(path);
        if (open != null) return Activate(open);
        var kind = TypeOfPath(path);
        if (kind == swDocumentTypes_e.swDocNONE || !File.Exists(path))
        {
            errors = (int)(kind == swDocumentTypes_e.swDocNONE ? swFileLoadError_e.swInvalidFileTypeError : swFileLoadError_e.swFileNotFoundError);
            return null;
        }
        var doc = new Document(this, kind, Path.GetFullPath(path), Path.GetFileName(path));
        doc.Load(path);
        Used(doc.GetPathName());
        return Add(doc);
    }

    /// <summary>The model files a document shows or holds, as name and path pairs: a drawing's views' models, an
    /// assembly's components' models (with <paramref name="traverse"/>, theirs in turn). Read from the open document or
    /// from its file; null for a file that is neither.</summary>
    public string[]? GetDocumentDependencies2(string path, bool traverse, bool search, bool readOnlyInfo)
    {
        var found = new List<string>();
        void Walk(string at)
        {
            var doc = Find(at);
            if (doc == null && File.Exists(at) && TypeOfPath(at) is var kind && kind != swDocumentTypes_e.swDocNONE)
            {
                doc = new Document(this, kind, Path.GetFullPath(at), Path.GetFileName(at));
                doc.Load(at);
            }
            var models = (doc?.Sheets.SelectMany(s => s.Views).Select(v => v.GetReferencedModelName()) ?? [])
                .Concat(doc?.Components.Select(c => c.GetPathName()) ?? []);
            foreach (var model in models.Where(m => m.Length > 0).Select(Path.GetFullPath))
            {
                if (found.Contains(model, StringComparer.OrdinalIgnoreCase)) continue;
                found.Add(model);
                if (traverse) Walk(model);
            }
        }
        if (Find(path) == null && !File.Exists(path)) return null;
        Walk(path);
        return found.SelectMany(model => new[] { Path.GetFileName(model), model }).ToArray();
    }

    /// <summary>A model an assembly references: the open one, or loaded from its file (or empty) without being activated.</summary>
    internal Document? Reference(string path)
    {
        var open = Find(path);
        if (open != null) return open;
        var kind = TypeOfPath(path);
        if (kind == swDocumentTypes_e.swDocNONE) return null;
        var doc = new Document(this, kind, Path.GetFullPath(path), Path.GetFileName(path));
        if (File.Exists(path)) doc.Load(path);
        _documents.Add(doc);
        return doc;
    }

    /// <summary>
    /// Only native files open here, through OpenDoc6, while SolidWorks uses this call to import
    /// files of other CAD formats.
    /// </summary>
    public Document? LoadFile4(string path, string options, object importData, ref int errors)
    {
        var warnings = 0;
        return OpenDoc6(path, 0, 0, "", ref errors, ref warnings);
    }

    public Document? ActivateDoc3(string name, bool silent, int options, ref int errors)
    {
        errors = 0;
        var doc = Find(name);
        if (doc == null)
        {
            errors = 1;
            return null;
        }
        return Activate(doc);
    }

    public Document? ActivateDoc2(string name, bool silent, ref int errors) => ActivateDoc3(name, silent, 0, ref errors);

    public Document? IActivateDoc3(string name, bool silent, ref int errors) => ActivateDoc3(name, silent, 0, ref errors);

    public void CloseDoc(string name)
    {
        var doc = Find(name);
        if (doc == null) return;
        _documents.Remove(doc);
        doc.Closed();
        Raise("FileCloseNotify", doc.GetPathName() is { Length: > 0 } p ? p : doc.GetTitle(), 0);
        if (_active == doc)
        {
            _active = _documents.LastOrDefault();
            Raise("ActiveDocChangeNotify");
        }
    }

    /// <summary>
    /// includeUnsaved is ignored and every document closes, whereas SolidWorks leaves modified
    /// documents open when it is false.
    /// </summary>
    public void CloseAllDocuments(bool includeUnsaved)
    {
        foreach (var doc in _documents.ToList()) CloseDoc(doc.GetTitle());
    }

    public int IsSame(object a, object b) => ReferenceEquals(RecordOf(a) ?? a, RecordOf(b) ?? b)
        ? (int)swObjectEquality_e.swObjectSame
        : (int)swObjectEquality_e.swObjectNotSame;

    public MathUtility GetMathUtility() => new();

    private Document Add(Document doc)
    {
        _documents.Add(doc);
        return Activate(doc);
    }

    private Document Activate(Document doc)
    {
        if (_active == doc) return doc;
        _active = doc;
        Raise("ActiveDocChangeNotify");
        return doc;
    }

    private Document? Find(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        return _documents.FirstOrDefault(d => string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase))
            ?? _documents.FirstOrDefault(d => d.GetPathName().Length > 0 && SamePath(d.GetPathName(), name))
            ?? _documents.FirstOrDefault(d => string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(d.GetTitle()), name, StringComparison.OrdinalIgnoreCase));
    }

    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static swDocumentTypes_e TypeOfPath(string path) => Path.GetExtension(path ?? "").ToLowerInvariant() switch
    {
        ".sldprt" or ".prtdot" => swDocumentTypes_e.swDocPART,
        ".sldasm" or ".asmdot" => swDocumentTypes_e.swDocASSEMBLY,
        ".slddrw" or ".drwdot" => swDocumentTypes_e.swDocDRAWING,
        _ => swDocumentTypes_e.swDocNONE,
    };

    // ---- user preferences: what is set reads back; what was never set answers a neutral value ----

    public bool GetUserPreferenceToggle(int key) => _preferences.TryGetValue(key, out var v) && v is bool b && b;

    public bool SetUserPreferenceToggle(int key, bool value) => Set(key, value);

    public int GetUserPreferenceIntegerValue(int key) => _preferences.TryGetValue(key, out var v) && v is int i ? i : 0;

    public bool SetUserPreferenceIntegerValue(int key, int value) => Set(key, value);

    public double GetUserPreferenceDoubleValue(int key) => _preferences.TryGetValue(key, out var v) && v is double d ? d : 0;

    public bool SetUserPreferenceDoubleValue(int key, double value) => Set(key, value);

    public string GetUserPreferenceStringValue(int key) => _preferences.TryGetValue(key, out var v) && v is string s ? s : "";

    public bool SetUserPreferenceStringValue(int key, string value) => Set(key, value);

    private bool Set(int key, object value)
    {
        _preferences[key] = value;
        return true;
    }

    // ---- task panes ----

    public TaskPane CreateTaskPaneView(Control control, string title, string tooltip, Image? icon)
    {
        // The tooltip and icon are ignored.
        var pane = new TaskPane(this, control, title);
        control.Dock = DockStyle.Right;
        control.Width = Math.Max(control.Width, 420);
        Window.Controls.Add(control);
        return pane;
    }

    internal void Removed(TaskPane pane) => Window.Controls.Remove(pane.Control);
}

/// <summary>A pane in the application's task pane area, showing one control.</summary>
public sealed class TaskPane(Application app, Control control, string title) : StandInObject
{
    protected override string[] Kinds => ["ITaskPaneView", "TaskpaneView"];

    public Control Control => control;

    public string Title => title;

    public bool IsActive { get; private set; }

    public void Activate()
    {
        IsActive = true;
        control.BringToFront();
        Raise("Activated");
    }

    public void Remove()
    {
        IsActive = false;
        app.Removed(this);
    }
}
