using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Static SolidWorks VBA API reference injected via the <c>solidworks_api_reference</c>
/// pattern — valid regardless of which document or view is open.
/// </summary>
public static class VbaApiReference
{
    /// <summary>
    /// Also listed in PatternNames, so the reference is offered under the same vocabulary as the
    /// sketch patterns.
    /// </summary>
    public const string PatternName = "solidworks_api_reference";

    /// <summary>
    /// Lazy defers the file reads to first use and runs Load at most once, so a failure text is
    /// cached for the process lifetime.
    /// </summary>
    private static readonly Lazy<string> Reference =
        new(Load);

    public static string Text => Reference.Value;

    // The pattern-name vocabulary, including this reference's own pattern.
    public static readonly IReadOnlyList<string> PatternNames =
    [
        "sketch_basics",
        "sketch_hole",
        "sketch_hole_edit",
        "sketch_hole_resize",
        "sketch_hole_scaling",
        "sketch_rib",
        PatternName
    ];

    /// <summary>
    /// Built once at type initialisation; later changes to the list contents are not reflected.
    /// </summary>
    public static readonly string PatternNameList = string.Join(", ", PatternNames);

    private static string Load()
    {
        try
        {
            // Templates are resolved next to the executing assembly, so they must be deployed
            // under Core/Registry/Templates beside it.
            var dir = Path.Combine(
                Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty,
                "Core", "Registry", "Templates");
            var sb = new StringBuilder();
            // Section headings stay even when a file is missing, so the model still sees which
            // half is absent.
            sb.Append("### VbaRules").Append('\n');
            sb.Append(Read(Path.Combine(dir, "VbaRules.md"), "VbaRules.md")).Append('\n');
            sb.Append('\n');
            sb.Append("### VbaCore").Append('\n');
            sb.Append(Read(Path.Combine(dir, "VbaCore.md"), "VbaCore.md")).Append('\n');
            // Trim drops the trailing newline appended after the last section.
            return sb.ToString().Trim();
        }
        catch (Exception ex)
        {
            // Any read or path error yields a fixed placeholder rather than throwing into prompt
            // assembly.
            Logger.Error("[Agent] Failed to load the SolidWorks VBA API reference", ex);
            return "SolidWorks VBA API reference unavailable.";
        }
    }

    private static string Read(string path, string label)
    {
        if (File.Exists(path))
        {
            return File.ReadAllText(path).Trim();
        }
        Logger.Warn($"[Agent] SolidWorks VBA API reference file missing: {path}");
        // A missing file becomes a short note inside the reference instead of failing the whole
        // load.
        return $"{label} not found.";
    }
}

/// <summary>
/// The descriptions of <c>emit_solidworks_macro</c> and its <c>vba</c> argument.
/// </summary>
public static class VbaHostContract
{
    /// <summary>
    /// The tool <b>description</b>. Mechanics and the live consequence only.
    /// </summary>
    public const string ForToolDescription =
        "The macro RUNS on this call and the result you get back is the real one: " 
        + "feature-count delta, new rebuild errors, and the host's mutation receipt. " 
        + "A failed macro is rolled back automatically and you may rewrite and call again, " 
        + "or batch it with native tools in the same round.";

    /// <summary>Description of the <c>vba</c> argument.</summary>
    /// <remarks>
    /// The forbidden-API list here is derived, not hand-kept in prose: it restates the
    /// blocklist from <see cref="VbaSecurityScanner"/>, and a second copy would drift the
    /// moment a pattern is added — leaving this description confidently telling the model
    /// a member is legal while the scanner rejects it at the gate.
    /// </remarks>
    public static readonly string ForVbaProperty =
        """
        Complete VBA module body. The host compiles it with NO references, so: LATE BINDING ONLY — declare every SolidWorks object As Object (never As SldWorks.SldWorks, never As IModelDoc2) and write enum values as their numeric literal (0 not swDocPART). Start from Set swApp = Application.SldWorks. One parameterless entry Sub, never named Main — the host wraps its own Main. Lengths in METRES, angles in RADIANS. Signal failure with Err.Raise vbObjectError + 1, "where", "what went wrong" so the host can report and roll back. BLOCKED and refused before execution: 
        """ + VbaSecurityScanner.ForbiddenSummary + """
        . Send "" ONLY when retrying after a metadata-only rejection said your VBA was kept.
        """;
}

/// <summary>
/// Recognition plus the remedy message for a foreground macro that reaches a feature the
/// native tools already cover.
/// </summary>
internal static class VbaNativeRoutingGuard
{
    /// <summary>
    /// Appended to the remedy for tools that add material.
    /// </summary>
    private const string RequestedGeometryOnly =
        "Build ONLY the geometry the user asked for: if this macro was grafting " +
        "scaffolding — an extra wall, a cut, a fixture body — so that a LATER feature " +
        "would build, that graft is not authorized natively either. Report the measured " +
        "obstacle instead of adding material nobody requested.";

    /// <summary>
    /// Matched against lower-cased macro text, so the marker must be written in lower case.
    /// </summary>
    private const string VaryInstanceArgument = "varyinstance";

    /// <summary>
    /// Only this exact spelling without spaces is seen; "uniform := false" would still count as
    /// uniform scaling.
    /// </summary>
    private const string NonUniformScaleArgument = "uniform:=false";

    private const string AddMateMarker = "addmate";

    /// <summary>
    /// Every native tool that a marker below routes the model to, plus create_sketch.
    /// </summary>
    public static IReadOnlyCollection<string> CoveredNativeToolNames =>
        [.. FeatureFamilyMarkers.Select(f => f.Tool).Append("create_sketch").Distinct(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// True when the macro opens a sketch and draws profile entities into it, without
    /// creating a new document.
    /// </summary>
    public static bool LooksLikeNewSketchProfile(string? vba)
    {
        // Null, empty and whitespace-only macros are never treated as sketch profiles.
        if (string.IsNullOrWhiteSpace(vba))
        {
            return false;
        }

        // All markers are lower case; matching runs on a lower-cased copy so VBA casing does not
        // matter.
        var lower = vba.ToLowerInvariant();
        if (!ContainsSketchOpen(lower))
        {
            return false;
        }

        // A macro that creates a new document is building a whole file, not just a profile in the
        // open one.
        if (lower.Contains("newdocument") || lower.Contains("filenewdefault"))
        {
            return false;
        }

        // Substring checks, so createline also matches names such as CreateLine2.
        return lower.Contains("createline") ||
               lower.Contains("createcircle") ||
               lower.Contains("createcornerrectangle") ||
               lower.Contains("createcenterrectangle") ||
               lower.Contains("create3pointrectangle") ||
               lower.Contains("createarc") ||
               lower.Contains("createrectangle") ||
               lower.Contains("createpoint") ||
               lower.Contains("createspline") ||
               lower.Contains("createellipse");
    }

    /// <summary>
    /// The native tool whose feature family the macro matches, or null.
    /// </summary>
    public static string? MatchNativeFeatureFamily(string? vba)
    {
        // Null or blank input never matches a family.
        if (string.IsNullOrWhiteSpace(vba))
        {
            return null;
        }

        var lower = vba.ToLowerInvariant();
        // The first matching family wins, so list order decides when a macro names members of
        // several families.
        foreach (var family in FeatureFamilyMarkers)
        {
            if (Matches(in family, lower))
            {
                return family.Tool;
            }
        }

        return null;
    }

    private static bool Matches(in FeatureFamily family, string v) =>
        family.Markers.Any(m => v.Contains(m)) &&
        (family.Qualifier is null || family.Qualifier(v));

    /// <summary>
    /// True when the macro names an API member that a capability boundary routes to VBA,
    /// i.e. something no native tool covers.
    /// </summary>
    public static bool ReachesSomethingNativeCannot(string? vba)
    {
        if (string.IsNullOrWhiteSpace(vba))
        {
            return false;
        }

        var lower = vba.ToLowerInvariant();
        // Ordinal comparison is enough because both sides are already lower case.
        return UncoveredApiMembers.Value.Any(member =>
            lower.Contains(member, StringComparison.Ordinal));
    }

    /// <summary>
    /// The remedy message for one recognised native-able write, or null when the macro
    /// should run. Only tools in <paramref name="routedToolNames"/> (when given) are
    /// offered.
    /// </summary>
    public static string? BuildRejectionMessage(string? vba, IReadOnlyCollection<string>? routedToolNames = null)
    {
        // With no routed list every tool counts as callable; otherwise names compare
        // case-insensitively.
        bool IsCallable(string tool) =>
            routedToolNames is null || routedToolNames.Any(n => string.Equals(n, tool, StringComparison.OrdinalIgnoreCase));

        // Shape before family markers: a sketch PROFILE redirects to
        // create_sketch ONLY when that alternative is actually callable.
        if (LooksLikeNewSketchProfile(vba) && IsCallable("create_sketch") && !ReachesSomethingNativeCannot(vba))
        {
            return "This macro draws a new sketch profile. Use create_sketch " +
                "(plane, facePid, or faceSelector + entities: rectangle/circle/line/arc/...) " +
                "instead of emit_solidworks_macro. Consume it with create_boss_extrude " +
                "or create_cut_extrude in the same round. " + RequestedGeometryOnly;
        }

        // Reached with null vba only when the sketch check failed; the null guard in the loop then
        // makes the result null.
        var lower = vba?.ToLowerInvariant();
        foreach (var family in FeatureFamilyMarkers)
        {
            // A family whose tool is not routed is skipped, letting a later family that is routed
            // supply the message.
            if (lower is not null && Matches(in family, lower) && IsCallable(family.Tool))
            {
                return family.Message;
            }
        }

        return null;
    }

    /// <summary>
    /// Any "true" anywhere in the text satisfies the second test; it need not be an argument to
    /// InsertSketch.
    /// </summary>
    private static bool ContainsSketchOpen(string v) =>
        v.Contains("insertsketch") && v.Contains("true");

    /// <summary>
    /// A VaryInstance argument takes the linear pattern outside the native tool, so the macro keeps
    /// its path.
    /// </summary>
    private static bool MacroPatternsAtOnePitch(string v) => !v.Contains(VaryInstanceArgument);

    private static bool MacroScalesUniformly(string v) => !v.Contains(NonUniformScaleArgument);

    /// <summary>
    /// Either of these explode routes is enough to keep the macro off the native exploded-view
    /// tool.
    /// </summary>
    private static bool MacroDoesNotReachTheUncoveredExplodeRoutes(string v) =>
        !v.Contains("insertexplodelinesketch", StringComparison.Ordinal) &&
        !v.Contains("addradialexplodestep", StringComparison.Ordinal);

    /// <summary>
    /// True when an <c>AddMate</c> invocation names a mate type the native
    /// <c>add_mate</c> tool can produce. Anything else keeps its macro path with no nudge.
    /// </summary>
    private static bool MacroAddsNativelySupportedMate(string v)
    {
        // Every AddMate call is examined; one natively supported mate type is enough to route the
        // whole macro.
        for (var markerIndex = v.IndexOf(AddMateMarker, StringComparison.Ordinal);
             markerIndex >= 0;
             markerIndex = v.IndexOf(AddMateMarker, markerIndex + AddMateMarker.Length,
                 StringComparison.Ordinal))
        {
            // Parsing starts just past the marker, so in "addmate5(" the version digit 5 is
            // skipped before the argument.
            if (TryReadMateTypeArgument(v, markerIndex + AddMateMarker.Length, out var mateType)
                && NativeMateTypes.Contains(mateType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Parses the first argument after an <c>AddMate</c> marker: a bare numeric literal
    /// (<c>5</c>, <c>5.0</c>, <c>5)</c>), an enum constant (<c>swMateRACK_PINION</c>), or
    /// the late-bound form <c>swMateType_e.swMateRACK_PINION</c>. A version suffix
    /// (<c>AddMate5</c>), spaces or tabs, and one opening parenthesis are skipped; an
    /// expression or any other spelling parses as nothing, which the caller treats as
    /// "not routable".
    /// </summary>
    private static bool TryReadMateTypeArgument(string v, int afterMarker, out int mateType)
    {
        mateType = 0;
        var i = afterMarker;
        // These digits are the version suffix; an argument digit directly after the marker would
        // be lost, but such a name does not parse anyway.
        while (i < v.Length && char.IsDigit(v[i]))
        {
            i++;
        }

        while (i < v.Length && (v[i] == ' ' || v[i] == '\t'))
        {
            i++;
        }

        if (i < v.Length && v[i] == '(')
        {
            i++;
            while (i < v.Length && (v[i] == ' ' || v[i] == '\t'))
            {
                i++;
            }
        }

        var start = i;
        // The token stops at a comma, closing parenthesis or line end, so "(5, a, b" yields "5".
        while (i < v.Length && v[i] != ',' && v[i] != ')' && v[i] != '\r' && v[i] != '\n')
        {
            i++;
        }

        // Trim drops spaces before the comma, as in "addmate3 5 , x".
        var token = v[start..i].Trim();
        if (token.Length == 0)
        {
            return false;
        }

        // Keeps only the text after the last dot, so swmatetype_e.swmaterack_pinion becomes
        // swmaterack_pinion.
        var dot = token.LastIndexOf('.');
        if (dot >= 0)
        {
            token = token[(dot + 1)..];
        }

        // A decimal literal such as 5.0 was already cut at its dot, leaving "0", so that spelling
        // is read as 0.
        if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out mateType))
        {
            return true;
        }

        // Case-insensitive because the whole macro was lower-cased before scanning.
        if (Enum.TryParse<swMateType_e>(token, ignoreCase: true, out var parsed))
        {
            mateType = (int)parsed;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Tools whose remedy also carries <see cref="RequestedGeometryOnly"/>.
    /// </summary>
    private static readonly IReadOnlySet<string> MaterialAddingTools =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "create_boss_extrude",
            "create_cut_extrude",
            "create_hole_wizard",
            "create_rib",
            "create_revolve_boss",
            "create_sweep",
            "create_loft",
        }.ToReadOnlySet();

    /// <summary>
    /// Raw integers, so a literal and an enum name for the same mate compare equal.
    /// </summary>
    private static readonly IReadOnlySet<int> NativeMateTypes =
        MateTypeVocabulary.All.Select(d => (int)d.SwType).ToHashSet().ToReadOnlySet();

    /// <summary>
    /// Used in the add_mate description so the message lists exactly the mate types the tool
    /// accepts.
    /// </summary>
    private static readonly string NativeMateTypeNames = string.Join("/", MateTypeVocabulary.WireNames);

    private static readonly IReadOnlyList<FeatureFamily> FeatureFamilyMarkers = new FeatureFamily[]
    {
        new("create_boss_extrude", "creates a boss/extrude feature",
            ["featureextrusion"]),
        new("create_cut_extrude", "creates a cut-extrude feature",
            ["featurecut"]),
        new("create_hole_wizard", "creates a hole (wizard/simple)",
            ["holewizard", "simplehole"]),
        new("create_fillet", "adds a fillet feature",
            ["featurefillet"]),
        new("create_chamfer", "adds a chamfer feature",
            ["featurechamfer"]),
        new("create_shell", "creates a shell feature",
            ["featureshell"]),
        new("create_draft", "adds a draft feature",
            ["multifacedraft", "insertmfdraft"]),
        new("create_rib", "creates a rib feature",
            ["insertrib"]),
        new("create_revolve_boss", "creates a revolve feature (or create_revolve_cut for a revolved cut)",
            ["featurerevolve"]),
        new("create_sweep", "creates a swept feature",
            ["protrusionswept"]),
        new("create_swept_cut", "creates a swept cut",
            ["insertcutswept"]),
        new("create_loft", "creates a lofted feature",
            ["protrusionblend"]),
        new("create_lofted_cut", "creates a lofted cut",
            ["insertcutblend"]),
        new("create_circular_pattern", "creates a circular pattern",
            ["featurecircularpattern"]),
        new("create_linear_pattern", "creates a linear pattern",
            ["featurelinearpattern"],
            MacroPatternsAtOnePitch),
        new("create_reference_plane", "creates a reference plane",
            ["insertrefplane"]),
        new("create_reference_axis", "creates a reference axis",
            ["insertaxis"]),
        new("create_helix", "creates a helix",
            ["inserthelix"]),
        new("combine_bodies", "combines bodies",
            ["insertcombinefeature"]),
        new("create_sheet_metal_base_flange", "creates a sheet-metal base flange",
            ["insertsheetmetalbaseflange"]),
        new("set_dimension", "writes a dimension value (or sketch_set_dimension for a sketch dimension)",
            ["setsystemvalue", "systemvalue =", "systemvalue="]),
        new("sketch_add_dimension", "adds a sketch dimension",
            ["adddimension2"]),
        new("set_custom_property", "writes a custom property",
            ["custompropertymanager"]),
        new("set_equation", "writes an equation or global variable",
            ["equationmgr"]),
        new("manage_configuration", "adds a configuration",
            ["addconfiguration"]),
        new("suppress_feature", "suppresses or unsuppresses a feature (or suppress_component for a component)",
            ["editsuppress", "editunsuppress"]),
        new("mirror_component", "mirrors an assembly component",
            ["mirrorcomponents", "swfmmirrorcomponent"]),
        new("create_component_pattern", "patterns assembly components",
            ["swfmlocallpattern", "swfmlocalcirpattern", "swfmlocalcurvepattern", "swfmderivedlpattern"]),
        new("sketch_fillet", "rounds a sketch corner",
            ["createfillet"]),
        new("sketch_chamfer", "bevels a sketch corner",
            ["createchamfer"]),
        new("sketch_offset_entities", "offsets sketch entities",
            ["sketchoffsetentities"]),
        new("sketch_convert_entities", "converts model edges into sketch entities",
            ["sketchuseedge"]),
        new("sketch_mirror_entities", "mirrors sketch entities",
            ["sketchmirror"]),
        new("sketch_trim_power", "trims sketch entities",
            ["sketchtrim"]),
        new("create_mirror_feature", "mirrors a feature",
            ["mirrorfeature"]),
        new("set_material", "assigns a material",
            ["setmaterialpropertyname"]),
        new("set_appearance", "sets a colour or transparency, on the document or on named solid bodies",
            ["materialpropertyvalues", "setmaterialpropertyvalues", "createrendermaterial"]),
        new("scale_part", "scales the part uniformly",
            ["insertscale"],
            MacroScalesUniformly),
        new("add_mate", $"adds an assembly mate ({NativeMateTypeNames})",
            ["addmate"],
            MacroAddsNativelySupportedMate),
        new("insert_component", "inserts an assembly component",
            ["addcomponent"]),
        new("replace_component", "replaces an assembly component",
            ["replacecomponent"]),
        new("create_exploded_view", "creates an assembly exploded view",
            ["createexplodedview", "autoexplode", "addexplodestep"],
            MacroDoesNotReachTheUncoveredExplodeRoutes)
    };

    /// <summary>
    /// Lower-case API member names taken from the VBA routes of the capability
    /// boundaries — members no native tool covers.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> UncoveredApiMembers = new(() =>
        CapabilityBoundaries.Build(true, true)
            .Select(b => b.VbaRoute)
            .Where(route => !string.IsNullOrEmpty(route))
            .SelectMany(route => Regex.Matches(route, @"\b(?:Insert|Feature|Add|Create|End|Pre|Post|Get)[A-Za-z0-9]{3,}")
                .Select(m => m.Value.ToLowerInvariant()))
            .Distinct(StringComparer.Ordinal)
            .ToList());

    /// <summary>
    /// One native tool, what it does, and the lower-case markers that route a macro to it;
    /// <see cref="Qualifier"/>, when set, must also accept the macro.
    /// </summary>
    private readonly record struct FeatureFamily(
        string Tool,
        string What,
        string[] Markers,
        Func<string, bool>? Qualifier = null)
    {
        /// <summary>
        /// Computed on each read instead of stored, so the record carries only the tool and its
        /// wording.
        /// </summary>
        public string Message => UseNative(Tool, What);
    }

    /// <summary>
    /// For create_fillet this reads "This macro adds a fillet feature via VBA. Use the native tool
    /// create_fillet …" with no material clause, since fillet is not in MaterialAddingTools.
    /// </summary>
    private static string UseNative(string tool, string what) =>
        $"This macro {what} via VBA. Use the native tool {tool} instead of emit_solidworks_macro. " +
        "Native tools are faster and more reliable; only emit_solidworks_macro when NO native tool covers the step." +
        (MaterialAddingTools.Contains(tool) ? " " + RequestedGeometryOnly : string.Empty);
}
