/*
 * Turns set_material's JSON input into a MaterialSetSpec, accepting several alias keys for each
 * field and mapping informal material names to library names. Parse walks the root properties in
 * document order and keeps the first usable value for each field. It rejects input with no
 * material name, then resolves that name through AliasToSwName and falls back to a default
 * database. Separate helpers recognise aluminium designations that carry a temper and build a hint
 * naming the two closest listed grades when the requested name has no alias.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Vellafen.Shared;
using Vellafen.FeatureEngine.Contracts;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Serialization;
using Vellafen.FeatureEngine.Operations.Shared;

namespace Vellafen.FeatureEngine.Operations.MaterialSet;

/// <summary>
/// MaterialName holds the resolved library name, while RequestedName keeps the user's trimmed text
/// so the two can be compared or reported.
/// </summary>
public sealed record MaterialSetSpec : IComponentScopedSpec
{
    public string MaterialName { get; init; } = string.Empty;
    public string RequestedName { get; init; } = string.Empty;
    public string Database { get; init; } = "solidworks materials.sldmat";
    public string ConfigName { get; init; } = string.Empty;
    public string? ComponentPath { get; init; }
}

public static class MaterialSetInputNormalizer
{
    /// <summary>
    /// Matching ignores case, so "Material" and "MATERIAL_NAME" both count. Generic keys such as
    /// "name" and "type" are also read as the material.
    /// </summary>
    private static readonly HashSet<string> MaterialNameKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "materialName", "material_name", "material", "mat", "name",
        "materialType", "material_type", "type",
        "matName", "mat_name",
        "targetMaterial", "target_material",
        "newMaterial", "new_material",
    };

    private static readonly HashSet<string> DatabaseKeys = new(StringComparer.OrdinalIgnoreCase)
    {
        "database", "db", "materialDatabase", "material_database", "databaseName",
        "database_name", "library", "matLib", "sldmat",
    };

    /// <summary>
    /// Configuration keys come from the shared alias set rather than a local list.
    /// </summary>
    private static readonly IReadOnlySet<string> ConfigNameKeys = InputAliases.ConfigurationName;

    public static (MaterialSetSpec? Spec, OperationResult? Error) Parse(string inputJson)
    {
        // Blank or whitespace-only input is rejected before any JSON parsing, with an example call
        // in the hint.
        if (string.IsNullOrWhiteSpace(inputJson))
        {
            return (null, OperationResult.PreconditionFailed(
                "set_material received empty input. Required field: materialName " +
                "(e.g. materialName='6061-T6 (SS)').",
                "Example: set_material(materialName='Alloy Steel')"));
        }

        // A parse failure is returned as it was produced by ToolInputDocument, with no spec.
        if (!ToolInputDocument.TryParse(inputJson, "set_material", out var doc, out var parseError))
            return (null, parseError);

        using (doc)
        {
            var root = doc.RootElement;
            string? materialName = null;
            string? database = null;
            string? configName = null;
            string? componentPath = null;

            // Each field is claimed by the first matching key whose value reads as an identifier.
            // The material and database branches also require a non-blank value, and a matching
            // key with a blank value still continues to the next property.
            foreach (var prop in root.EnumerateObject())
            {
                var key = prop.Name;
                // Once materialName is set, later material keys fall through to the other branches
                // instead of overwriting it. For example, {"name":"steel","material":"ABS"} keeps
                // "steel".
                if (materialName is null && MaterialNameKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var m) && !string.IsNullOrWhiteSpace(m))
                    {
                        materialName = m.Trim();
                    }
                    continue;
                }
                if (database is null && DatabaseKeys.Contains(key))
                {
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var d) && !string.IsNullOrWhiteSpace(d))
                    {
                        database = d.Trim();
                    }
                    continue;
                }
                if (configName is null && ConfigNameKeys.Contains(key))
                {
                    // Unlike the material and database branches, a blank config value is accepted
                    // and trimmed to "". Because that is not null, any later config key is then
                    // ignored.
                    if (JsonScalarReader.TryReadIdentifier(prop.Value, out var c))
                    {
                        configName = c.Trim();
                    }
                    continue;
                }
                // If Read yields null, componentPath stays null and a later component key can
                // still supply it.
                if (componentPath is null && ComponentPathReader.IsKey(key))
                {
                    componentPath = ComponentPathReader.Read(prop.Value);
                }
            }

            if (string.IsNullOrWhiteSpace(materialName))
            {
                return (null, OperationResult.PreconditionFailed(
                    "set_material requires materialName (the material to assign). " +
                    "Example: materialName='6061-T6 (SS)' for Aluminum 6061-T6, " +
                    "materialName='Alloy Steel' for generic steel, materialName='ABS' for ABS plastic.",
                    "Retry with materialName='<material>'."));
            }

            // The non-null assertion holds because the whitespace check above returned for null.
            var resolvedMaterialName = ResolveAlias(materialName!);
            // The default applies only when no database key gave a non-blank value.
            var resolvedDatabase = string.IsNullOrWhiteSpace(database) ? "solidworks materials.sldmat" : database!;

            return (new MaterialSetSpec
            {
                MaterialName = resolvedMaterialName,
                RequestedName = materialName!,
                Database = resolvedDatabase,
                ConfigName = configName ?? string.Empty,
                ComponentPath = componentPath,
            }, null);
        }
    }

    /// <summary>
    /// The lookup key is the lowercased, whitespace-collapsed input. A name with no alias is
    /// returned trimmed but with its original case, e.g. "  Aluminum   6061 " becomes "6061-T6
    /// (SS)", while "Custom Alloy" stays "Custom Alloy".
    /// </summary>
    internal static string ResolveAlias(string userInput)
    {
        var key = NormalizeKey(userInput);
        return AliasToSwName.TryGetValue(key, out var canonical) ? canonical : userInput.Trim();
    }

    /// <summary>
    /// Only runs of whitespace are collapsed; hyphens are left alone, so "6061-t6" and "6061 t6"
    /// each need their own alias entry.
    /// </summary>
    private static string NormalizeKey(string s) =>
        Regex.Replace(s.Trim().ToLowerInvariant(), @"\s+", " ");

    // Common SW library materials.
    private static readonly Dictionary<string, string> AliasToSwName = new(StringComparer.OrdinalIgnoreCase)
    {
        // Aluminium alloys
        ["aluminum 6061-t6"] = "6061-T6 (SS)",
        ["aluminium 6061-t6"] = "6061-T6 (SS)",
        ["al 6061-t6"] = "6061-T6 (SS)",
        ["al-6061-t6"] = "6061-T6 (SS)",
        ["6061-t6"] = "6061-T6 (SS)",
        ["6061 t6"] = "6061-T6 (SS)",
        ["al 6061"] = "6061-T6 (SS)",
        ["aluminum 6061"] = "6061-T6 (SS)",
        ["aluminium 6061"] = "6061-T6 (SS)",
        ["6061"] = "6061-T6 (SS)",

        ["aluminum 7075"] = "7075-T6 (SN)",
        ["aluminium 7075"] = "7075-T6 (SN)",
        ["7075-t6"] = "7075-T6 (SN)",
        ["7075 t6"] = "7075-T6 (SN)",
        ["7075"] = "7075-T6 (SN)",

        ["aluminum 2024"] = "2024-T4",
        ["aluminium 2024"] = "2024-T4",
        ["2024-t4"] = "2024-T4",
        ["2024 t4"] = "2024-T4",
        ["2024"] = "2024-T4",

        ["aluminum 5052"] = "5052-H32",
        ["aluminium 5052"] = "5052-H32",
        ["5052"] = "5052-H32",

        ["aluminum 1060"] = "1060 Alloy",
        ["aluminium 1060"] = "1060 Alloy",
        ["1060 alloy"] = "1060 Alloy",

        ["aluminum alloy"] = "6061-T6 (SS)",
        ["aluminium alloy"] = "6061-T6 (SS)",
        ["aluminum"] = "6061-T6 (SS)",
        ["aluminium"] = "6061-T6 (SS)",
        ["al"] = "6061-T6 (SS)",

        // Steels
        ["alloy steel"] = "Alloy Steel",
        ["steel alloy"] = "Alloy Steel",
        ["steel"] = "Alloy Steel",
        ["carbon steel"] = "Plain Carbon Steel",
        ["plain carbon steel"] = "Plain Carbon Steel",
        ["mild steel"] = "Plain Carbon Steel",
        ["aisi 1020"] = "AISI 1020",
        ["1020 steel"] = "AISI 1020",
        ["aisi 1045"] = "AISI 1045",
        ["1045 steel"] = "AISI 1045",
        ["aisi 1035"] = "AISI 1035",
        ["1035 steel"] = "AISI 1035",
        ["cast alloy steel"] = "Cast Alloy Steel",
        ["cast steel"] = "Cast Alloy Steel",
        // Stainless
        ["stainless steel"] = "AISI 304",
        ["stainless"] = "AISI 304",
        ["aisi 304"] = "AISI 304",
        ["304 stainless"] = "AISI 304",
        ["aisi 316"] = "AISI 316L",
        ["316 stainless"] = "AISI 316L",
        ["aisi 316l"] = "AISI 316L",
        ["ferritic stainless"] = "Stainless Steel (Ferritic)",
        ["austenitic stainless"] = "Stainless Steel (Austenitic)",

        // Tool steels
        ["tool steel"] = "AISI A2 Tool Steel",

        // Plastics
        ["abs plastic"] = "ABS",
        ["abs"] = "ABS",
        ["acrylonitrile butadiene styrene"] = "ABS",
        ["abs pc"] = "ABS PC",
        ["abs polycarbonate"] = "ABS PC",
        ["polycarbonate abs"] = "ABS PC",
        ["pc abs"] = "ABS PC",
        ["polycarbonate"] = "PC",
        ["pc"] = "PC",
        ["nylon"] = "PA (Nylon 6)",
        ["nylon 6"] = "PA (Nylon 6)",
        ["pa nylon 6"] = "PA (Nylon 6)",
        ["pa6"] = "PA (Nylon 6)",
        ["polyamide"] = "PA (Nylon 6)",
        ["nylon 6/6"] = "PA (Nylon 6/6)",
        ["pa 6/6"] = "PA (Nylon 6/6)",
        ["polyethylene"] = "PE",
        ["pe"] = "PE",
        ["hdpe"] = "PE",
        ["ldpe"] = "PE",
        ["polypropylene"] = "PP",
        ["pp"] = "PP",
        ["polypropylene plastic"] = "PP",
        ["acetal"] = "POM",
        ["pom"] = "POM",
        ["delrin"] = "POM",
        ["ptfe"] = "PTFE",
        ["teflon"] = "PTFE",
        ["pvc"] = "PVC Rigid",
        ["pvc rigid"] = "PVC Rigid",
        ["polystyrene"] = "PS",
        ["ps"] = "PS",
        ["peek"] = "PEEK",

        // Copper family
        ["copper"] = "Copper",
        ["cu"] = "Copper",
        ["copper alloy"] = "Copper Alloy",
        ["brass"] = "Brass",
        ["bronze"] = "Bronze",
        ["beryllium copper"] = "Beryllium Copper",

        // Cast iron / ductile
        ["cast iron"] = "Cast Iron",
        ["gray cast iron"] = "Gray Cast Iron",
        ["grey cast iron"] = "Gray Cast Iron",
        ["ductile iron"] = "Ductile Iron",
        ["malleable iron"] = "Malleable Cast Iron",

        // Titanium
        ["titanium alloy"] = "Titanium Alloy",
        ["titanium"] = "Titanium Alloy",
        ["ti"] = "Titanium Alloy",
        ["ti-6al-4v"] = "Titanium Alloy",

        // Nickel
        ["nickel alloy"] = "Nickel Alloy",
        ["nickel"] = "Nickel",
        ["inconel"] = "Nickel Alloy",

        // Magnesium
        ["magnesium alloy"] = "Magnesium Alloy",
        ["magnesium"] = "Magnesium Alloy",
        ["mg"] = "Magnesium Alloy",

        // Ceramics / glass
        ["glass"] = "Glass",
        ["ceramic"] = "Ceramics Porcelain",
        ["silica"] = "Silicon",
    };

    /// <summary>
    /// Parses an aluminium alloy designation: the four-digit alloy number and
    /// whether a temper code (T6, H32, O, W, F…) follows it.
    /// </summary>
    internal static bool TryParseAluminiumAlloy(string name, out int alloyNumber, out bool hasTemper)
    {
        // The outputs are reset first, so every false return leaves alloyNumber at 0 and hasTemper
        // false.
        alloyNumber = 0;
        hasTemper = false;
        if (string.IsNullOrWhiteSpace(name)) return false;
        var m = AluminiumAlloyPattern.Match(name);
        if (!m.Success) return false;
        // If the captured four digits cannot be read as a number, the name is treated as not an
        // alloy.
        if (!NumberTokens.TryReadCount(m.Groups[1].Value, out alloyNumber)) return false;
        // The temper counts only when the optional second group matched, e.g. "7075-T73" gives
        // 7075 with a temper, and plain "6061" gives none.
        hasTemper = m.Groups[2].Success;
        return true;
    }

    // Canonical library entry for each aluminium grade.
    private static readonly (int Grade, string Canonical)[] AluminiumGrades =
    {
        (6061, "6061-T6 (SS)"),
        (7075, "7075-T6 (SN)"),
        (2024, "2024-T4"),
        (5052, "5052-H32"),
        (1060, "1060 Alloy"),
    };

    /// <summary>
    /// Sorts a copy of AluminiumGrades by distance from alloyNumber, breaking ties by the lower
    /// grade, and takes up to count names. For 6082 the distances are 21 to 6061, 993 to 7075 and
    /// 1030 to 5052, so asking for two returns 6061-T6 (SS) and 7075-T6 (SN).
    /// </summary>
    internal static IReadOnlyList<string> NearestAluminiumGrades(int alloyNumber, int count)
    {
        var ranked = new List<(int Grade, string Canonical)>(AluminiumGrades);
        ranked.Sort((a, b) =>
        {
            var da = Math.Abs(a.Grade - alloyNumber);
            var db = Math.Abs(b.Grade - alloyNumber);
            return da != db ? da.CompareTo(db) : a.Grade.CompareTo(b.Grade);
        });
        var result = new List<string>(count);
        for (var i = 0; i < count && i < ranked.Count; i++)
            result.Add(ranked[i].Canonical);
        return result;
    }

    /// <summary>
    /// Returns an empty string unless the name parses as an aluminium alloy with a temper and has
    /// no alias entry. For example, "6082-T6" gets a hint naming 6061-T6 (SS) and 7075-T6 (SN),
    /// while "6061-T6" (which has an alias) and "6082" (which has no temper) get nothing.
    /// </summary>
    internal static string BuildUnlistedAlloyHint(string requestedName)
    {
        if (string.IsNullOrWhiteSpace(requestedName)) return string.Empty;
        if (!TryParseAluminiumAlloy(requestedName, out var alloyNumber, out var hasTemper)) return string.Empty;
        if (!hasTemper) return string.Empty;
        if (AliasToSwName.ContainsKey(NormalizeKey(requestedName))) return string.Empty;
        var nearest = NearestAluminiumGrades(alloyNumber, 2);
        if (nearest.Count == 0) return string.Empty;
        return $"{requestedName.Trim()} is not in this library. " +
               $"Nearest available: {string.Join(", ", nearest)}. " +
               $"Retry set_material with one of those exact names, or tell the user to add " +
               $"{requestedName.Trim()} to the SolidWorks material library. ";
    }

    /// <summary>
    /// The pattern is anchored only at the start: a first digit from 1 to 8, then three more
    /// digits. An optional hyphen or space separator follows, then a temper letter T, H, O, W or F
    /// with a required digit. Because that digit is required, "6061-O" parses with hasTemper false.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex AluminiumAlloyPattern =
        new(@"^\s*([1-8]\d{3})(?:\s*[- ]\s*([THOWF]\d[\w./]*))?",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);
}
