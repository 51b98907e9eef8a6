using System;
using System.IO;
using System.Runtime.InteropServices;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;

namespace Vellafen.Drawings.Execution;

/// <summary>
/// Reads what SolidWorks has already recorded about one assembly component's origin —
/// the classification signals the <see cref="ManufacturedPartClassifier"/> weighs.
/// </summary>
public static class AssemblyPartOriginReader
{
    /// <summary>
    /// The two conventional Toolbox roots, probed last: <c>C:\SOLIDWORKS Data\browser</c>
    /// and its parent.
    /// </summary>
    private const string ConventionalToolboxBrowser = @"C:\SOLIDWORKS Data\browser";
    private const string ConventionalToolboxData = @"C:\SOLIDWORKS Data";

    /// <summary>
    /// The Toolbox root the part path prefix check runs against, or null when no candidate
    /// exists — in which case the prefix check finds nothing and the part is ruled on the
    /// remaining signals. The candidates are tried in order: <c>VELLAFEN_TOOLBOX_DIR</c>, the
    /// user's Toolbox location preference, the machine-wide <c>SOLIDWORKS_TOOLBOX</c>
    /// variable, then the conventional roots; the first existing directory wins.
    /// </summary>
    public static string ResolveToolboxRoot(ISldWorks swApp)
    {
        // The registered/installed roots strictly before the conventional probe; the
        // conventional roots remain a backstop for a host with no registered root at all.
        string[] candidates =
        {
            Environment.GetEnvironmentVariable("VELLAFEN_TOOLBOX_DIR"),
            ToolboxPreference(swApp),
            // The machine-wide SOLIDWORKS_TOOLBOX variable, probed ahead of the
            // conventional constants.
            Environment.GetEnvironmentVariable("SOLIDWORKS_TOOLBOX"),
            ConventionalToolboxBrowser,
            ConventionalToolboxData,
        };

        // Blank entries, such as unset environment variables, are skipped, as are paths that do
        // not exist on this machine.
        foreach (string? candidate in candidates)
            if (!string.IsNullOrWhiteSpace(candidate) && Directory.Exists(candidate))
                return candidate;

        // With no root, the prefix check matches nothing and the library-path shape check still
        // applies.
        return null;
    }

    /// <summary>
    /// Reads the signals for one component. The component's loaded model is used first;
    /// when it has none, a document already open in the session under <paramref name="path"/>
    /// is used instead. The Toolbox location check runs on the path alone.
    /// </summary>
    public static PartOriginSignals Read(
        ISldWorks swApp,
        IComponent2 comp,
        string path,
        string toolboxRoot)
    {
        // A null path becomes empty so the Toolbox prefix checks below always get a string; an
        // empty path also skips the open-document lookup.
        path ??= "";

        int? toolboxPartType = null;
        string purchased = null;
        string makeOrBuy = null;
        string description = null;

        // A null component yields no model at all, so only the path-based Toolbox signal is
        // filled; the session lookup is a fallback only when the component has no loaded model.
        IModelDoc2 model = comp != null
            ? ComponentModel(comp) ?? OpenDocument(swApp, path)
            : null;
        if (model != null)
        {
            toolboxPartType = ToolboxPartType(model);
            ReadProps(model, out purchased, out makeOrBuy, out description);
        }

        // Either test is enough: a path under the resolved root, or one shaped like a Toolbox
        // library path when the root is null or elsewhere.
        bool inToolboxRoot = ManufacturedPartClassifier.IsUnderToolboxRoot(path, toolboxRoot) ||
                             ManufacturedPartClassifier.LooksLikeToolboxLibraryPath(path);

        return new PartOriginSignals(
            path,
            toolboxPartType,
            inToolboxRoot,
            purchased,
            makeOrBuy,
            description);
    }

    /// <summary>
    /// The component's description: its custom properties in the file's own view ("")
    /// and then in the model's ACTIVE configuration, in the same Description-alias
    /// vocabulary the classifier reads. Null when the component has no loaded model.
    /// </summary>
    public static string DescriptionOf(IComponent2 comp)
    {
        IModelDoc2 model = ComponentModel(comp);
        if (model == null)
            return null;
        // The file's own view is checked first; the active configuration is read only when it
        // holds no description and the configuration has a non-empty name.
        return DescriptionIn(PropertyManager(model, "")) ??
               (ActiveConfigurationName(model) is { Length: > 0 } configuration
                ? DescriptionIn(PropertyManager(model, configuration))
                : null);
    }

    private static string DescriptionIn(CustomPropertyManager mgr) =>
        mgr == null ? null : FirstProp(mgr, DescriptionPropNames);
    private static IModelDoc2 ComponentModel(IComponent2 comp)
    {
        // A component whose model cannot be fetched is treated the same as one with no loaded
        // model.
        try { return comp.GetModelDoc2() as IModelDoc2; }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// The document the session already has open under <paramref name="path"/>, or null
    /// when none is open (<c>GetModelDoc2</c> returns null for a component whose model is
    /// not loaded).
    /// </summary>
    private static IModelDoc2 OpenDocument(ISldWorks swApp, string path)
    {
        if (swApp == null || string.IsNullOrWhiteSpace(path))
            return null;
        try { return swApp.GetOpenDocumentByName(path) as IModelDoc2; }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// The model document's Toolbox part type, or null when the document has no extension
    /// or the call fails.
    /// </summary>
    private static int? ToolboxPartType(IModelDoc2 model)
    {
        try { return model.Extension?.ToolboxPartType; }
        catch (COMException) { return null; }
    }

    /// <summary>
    /// Extracts the procurement-intent properties SolidWorks recorded for the document — in
    /// the file's own view ("") and then, for any field still missing, in its ACTIVE
    /// configuration. Description uses a small alias set — <c>Description</c>,
    /// <c>DESCRIPTION</c> and <c>Desc</c> — and the first hit per field wins.
    /// </summary>
    private static void ReadProps(IModelDoc2 model, out string purchased, out string makeOrBuy, out string description)
    {
        purchased = makeOrBuy = description = null;
        ReadInto(PropertyManager(model, ""), ref purchased, ref makeOrBuy, ref description);
        // The active configuration is read only when some field is still null; values found in the
        // file's own view always win over configuration values.
        if (purchased != null && makeOrBuy != null && description != null)
            return;
        string configuration = ActiveConfigurationName(model);
        // A blank configuration name would address the file's own view again, so it is skipped
        // rather than read twice.
        if (string.IsNullOrWhiteSpace(configuration))
            return;
        ReadInto(PropertyManager(model, configuration), ref purchased, ref makeOrBuy, ref description);
    }

    private static CustomPropertyManager PropertyManager(IModelDoc2 model, string configuration)
    {
        try { return model.Extension?.CustomPropertyManager[configuration]; }
        catch (COMException) { return null; }
    }

    private static string ActiveConfigurationName(IModelDoc2 model)
    {
        try { return model.ConfigurationManager?.ActiveConfiguration?.Name; }
        catch (COMException) { return null; }
    }

    private static void ReadInto(CustomPropertyManager mgr, ref string purchased, ref string makeOrBuy, ref string description)
    {
        if (mgr == null)
            return;
        // The null-coalescing assignments keep any value already found, so a later property
        // manager only fills gaps.
        purchased ??= FirstProp(mgr, PurchasedPropNames);
        makeOrBuy ??= FirstProp(mgr, MakeOrBuyPropNames);
        description ??= FirstProp(mgr, DescriptionPropNames);
    }

    /// <summary>First non-blank value among property name aliases.</summary>
    private static string FirstProp(CustomPropertyManager mgr, string[] names)
    {
        // Alias order sets precedence: an earlier name with a non-blank value hides every later
        // one.
        foreach (string name in names)
        {
            string value = PropValue(mgr, name);
            if (value != null)
                return value;
        }
        return null;
    }

    private static string PropValue(CustomPropertyManager mgr, string name)
    {
        try
        {
            mgr.Get3(name, false, out string val, out string resolved);
            // The resolved value is preferred so a property written as an expression yields its
            // evaluated text; the raw text is the fallback when resolution is blank.
            string value = !string.IsNullOrWhiteSpace(resolved) ? resolved : val;
            // Whitespace-only values count as absent, so the next alias in the list is tried.
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
        catch (COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// The user's Toolbox location preference (string user preference 52), or null when
    /// there is no application or the call fails.
    /// </summary>
    private static string ToolboxPreference(ISldWorks swApp)
    {
        if (swApp == null)
            return null;
        // 52 is passed as the raw preference index; a failing call leaves the next candidate to
        // decide.
        try { return swApp.GetUserPreferenceStringValue(52); }
        catch (COMException) { return null; }
    }

    // SolidWorks property aliases across versions and Toolbox writers.
    private static readonly string[] PurchasedPropNames =
        { "Purchased", "IsPurchased", "PurchasedPart", "BoughtOut", "Bought Out" };

    /// <summary>
    /// Several spellings of the same field are tried, since different writers record it under
    /// different names.
    /// </summary>
    private static readonly string[] MakeOrBuyPropNames =
        { "MakeOrBuy", "Make or Buy", "Make/Buy", "ProcurementType", "BOM Type", "BomType" };

    private static readonly string[] DescriptionPropNames = { "Description", "DESCRIPTION", "Desc" };
}
