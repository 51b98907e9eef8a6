/*
 * Audits the active part for the facts a modeling standard is written about and returns one JSON
 * string with facts, findings and a note. Audit checks the unit and material itself. It then
 * passes the shared findings list to AuditProperties and AuditFeatures, which add to it while
 * building their part of the facts; AuditSketch runs inside the feature walk. Each read is wrapped
 * on its own, so one failure becomes an Unverified finding and the rest still runs. The outer
 * catch turns anything else into an error JSON rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.AddIn.Utils;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Utilities;
using Vellafen.FeatureEngine.Context;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// model_qa_audit: the facts a modeling standard is written about (units, assigned material, custom
/// properties, the feature and sketch inventory with suppressed state), and findings for the
/// predicates the product can measure without the customer's rules. A read that fails is an
/// Unverified finding, never a pass.
/// </summary>
internal static class ProbeModelQaAudit
{
    /// <summary>
    /// Caps how many user features are listed. Features past the cap are still counted in total and
    /// set truncated.
    /// </summary>
    private const int MaxFeatures = 800;
    /// <summary>
    /// Caps the listed sketches. It shares the truncated flag with features, so the flag alone does
    /// not say which list was cut.
    /// </summary>
    private const int MaxSketches = 250;
    /// <summary>
    /// The type name for which the walk runs AuditSketch.
    /// </summary>
    private const string SketchType = "ProfileFeature";

    // A name that is a word (or hyphenated words) followed by a counter: "Sketch3", "Boss-Extrude1".
    private static readonly Regex DefaultName = new(@"^[A-Za-z]+(?:-[A-Za-z]+)*\d+$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Severity is free text; this file uses Blocker, Major, Minor and Unverified.
    /// </summary>
    private sealed record Finding(string Id, string Severity, string Requirement, string Measured, string Evidence);

    internal static string Audit(IModelDoc2 doc, IReadOnlyDictionary<string, object> input)
    {
        try
        {
            // Only parts are audited, because the material is read through IPartDoc. Any other
            // document gets an error object with no facts.
            if (doc is not IPartDoc part)
                return JsonSerializer.Serialize(new { error = "model_qa_audit audits a PART document; the active document is not a part." });

            var findings = new List<Finding>();

            var unit = DocumentUnitSystem.ReadLengthUnit(doc);
            if (unit is null)
                findings.Add(new Finding("units.unread", "Unverified", "The document's length unit is known",
                    "unreadable", "the document's length unit could not be read"));

            string? material = null;
            try
            {
                // The active configuration's name is passed when it can be read; otherwise an
                // empty string is passed.
                var configuration = doc.ConfigurationManager?.ActiveConfiguration?.Name ?? "";
                material = part.GetMaterialPropertyName2(configuration, out _);
                // A blank material name is a Blocker finding. facts.material is then null rather
                // than blank.
                if (string.IsNullOrWhiteSpace(material))
                    findings.Add(new Finding("material.unassigned", "Blocker", "The part has a material assigned",
                        "none", "no material is assigned to the active configuration"));
            }
            catch (Exception ex)
            {
                findings.Add(new Finding("material.unread", "Unverified", "The part has a material assigned",
                    "unreadable", "the material could not be read: " + ex.Message));
            }

            // requiredProperties is the only input read. Without it no property findings arise,
            // and only the property count is reported.
            var properties = AuditProperties(doc, ToolInputReader.GetFirstString(input, "requiredProperties"), findings);
            var inventory = AuditFeatures(doc, findings);

            return JsonSerializer.Serialize(new
            {
                facts = new
                {
                    lengthUnit = unit?.ToString(),
                    material = string.IsNullOrWhiteSpace(material) ? null : material,
                    customProperties = properties,
                    features = inventory,
                },
                findings = findings.Select(f => new
                {
                    id = f.Id,
                    severity = f.Severity,
                    requirement = f.Requirement,
                    measured = f.Measured,
                    evidence = f.Evidence,
                }).ToList(),
                note = "Only the predicates measurable without your modeling rules are judged here; judge your rules against these facts yourself. An Unverified finding is a read that failed, never a pass.",
            });
        }
        catch (Exception ex)
        {
            Logger.Warn("[Probe] model_qa_audit failed: " + ex.Message);
            return JsonSerializer.Serialize(new { error = "model_qa_audit failed: " + ex.Message });
        }
    }

    private static object AuditProperties(IModelDoc2 doc, string? requiredList, List<Finding> findings)
    {
        // Names are split on commas or semicolons, trimmed and deduplicated ignoring case. So
        // "PartNo; Rev,partno" gives PartNo and Rev.
        var required = (requiredList ?? "")
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(name => name.Trim())
            .Where(name => name.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        ICustomPropertyManager? manager;
        try
        {
            manager = doc.Extension?.get_CustomPropertyManager("");
        }
        catch (Exception ex)
        {
            manager = null;
            Logger.Debug("[Probe] model_qa_audit: custom properties unreadable: " + ex.Message);
        }
        // Without a manager, each required name is Unverified rather than absent. The returned
        // object then has no present list.
        if (manager is null)
        {
            foreach (var name in required)
                findings.Add(new Finding("property.unread", "Unverified", $"Custom property '{name}' is present",
                    "unreadable", "the document's custom properties could not be read"));
            return new { count = (int?)null, required };
        }

        var present = new List<string>();
        foreach (var name in required)
        {
            bool resolved;
            string value = "", resolvedValue = "";
            try
            {
                resolved = manager.Get4(name, false, out value, out resolvedValue);
            }
            catch (Exception ex)
            {
                findings.Add(new Finding("property.unread", "Unverified", $"Custom property '{name}' is present",
                    "unreadable", ex.Message));
                continue;
            }
            // The resolved value is preferred, and the raw value is used when it is empty. A
            // property counts as present only when Get4 returned true and that text is not blank.
            var text = string.IsNullOrEmpty(resolvedValue) ? value : resolvedValue;
            if (resolved && !string.IsNullOrWhiteSpace(text))
                present.Add(name);
            else
                findings.Add(new Finding("property.absent", "Major", $"Custom property '{name}' is present",
                    "absent", $"the file-level custom property '{name}' is missing or empty"));
        }

        int? count = null;
        // Failing to read the total property count leaves it null and adds no finding.
        try { count = manager.Count; } catch (Exception) { /* the count stays unread */ }
        return new { count, required, present };
    }

    private static object AuditFeatures(IModelDoc2 doc, List<Finding> findings)
    {
        var features = new List<object>();
        var sketches = new List<object>();
        var total = 0;
        var truncated = false;
        IFeature? feature;
        try
        {
            feature = doc.FirstFeature() as IFeature;
        }
        catch (Exception ex)
        {
            findings.Add(new Finding("features.unread", "Unverified", "The feature tree is readable",
                "unreadable", "the feature tree could not be walked: " + ex.Message));
            // A tree that cannot be entered reports total as null, so an unread tree is not
            // mistaken for an empty one.
            return new { total = (int?)null, truncated = false, list = features, sketches };
        }

        while (feature is not null)
        {
            // Every feature is counted here, including folders, unread features and those past the
            // cap.
            total++;
            // If the name or type cannot be read, both stay empty. An empty type fails
            // IsUserFeature, so that feature is counted but not listed.
            string name = "", type = "";
            try
            {
                name = feature.Name ?? "";
                type = feature.GetTypeName2() ?? "";
            }
            catch (Exception ex)
            {
                findings.Add(new Finding("feature.unread", "Unverified", "Every feature is readable", "unreadable", ex.Message));
            }

            if (features.Count >= MaxFeatures)
            {
                truncated = true;
            }
            else if (IsUserFeature(type))
            {
                // Suppression is reported only when the helper returns true. Null means unknown
                // and adds no finding.
                bool? suppressed = ComInteropHelpers.TryFeatureIsSuppressedThisConfiguration(feature);
                features.Add(new { name, type, suppressed });
                if (suppressed == true)
                    findings.Add(new Finding("feature.suppressed", "Minor", "No feature is left suppressed",
                        "suppressed", $"'{name}' ({type}) is suppressed"));
                // DefaultName matches names like "Boss-Extrude1" or "Sketch3". It does not match
                // "Boss-Extrude1 Rear" or a name without a trailing counter.
                if (DefaultName.IsMatch(name))
                    findings.Add(new Finding("feature.defaultName", "Minor", "Features carry meaningful names",
                        name, $"'{name}' still carries the name SolidWorks gave it"));
                if (string.Equals(type, SketchType, StringComparison.OrdinalIgnoreCase))
                    AuditSketch(feature, name, sketches, findings, ref truncated);
            }

            try
            {
                // A failure while moving to the next feature ends the walk but keeps everything
                // gathered so far. The finding states how many features were reached.
                feature = feature.GetNextFeature() as IFeature;
            }
            catch (Exception ex)
            {
                findings.Add(new Finding("features.unread", "Unverified", "The feature tree is readable",
                    "partly read", "the walk stopped after " + total + " feature(s): " + ex.Message));
                break;
            }
        }

        return new { total, truncated, list = features, sketches };
    }

    private static void AuditSketch(IFeature feature, string name, List<object> sketches, List<Finding> findings, ref bool truncated)
    {
        // Past 250 listed sketches, the rest are neither listed nor checked.
        if (sketches.Count >= MaxSketches)
        {
            truncated = true;
            return;
        }
        try
        {
            // A sketch feature whose specific feature is not an ISketch is skipped with no
            // finding.
            if (feature.GetSpecificFeature2() is not ISketch sketch)
                return;
            var status = sketch.GetConstrainedStatus();
            var fullyDefined = status == (int)swConstrainedStatus_e.swFullyConstrained;
            // The status is named from swConstrainedStatus_e when the value is defined, and
            // written as its number otherwise.
            sketches.Add(new { name, status = Enum.IsDefined(typeof(swConstrainedStatus_e), status) ? ((swConstrainedStatus_e)status).ToString() : status.ToString(), fullyDefined });
            // Any status other than fully constrained is a Major finding, including one the enum
            // does not define.
            if (!fullyDefined)
                findings.Add(new Finding("sketch.underDefined", "Major", "Every sketch is fully defined",
                    "not fully defined", $"sketch '{name}' is not fully defined"));
        }
        catch (Exception ex)
        {
            findings.Add(new Finding("sketch.unread", "Unverified", "Every sketch is fully defined", "unreadable",
                $"sketch '{name}' could not be read: {ex.Message}"));
        }
    }

    // Folders and the origin hold no modeling of their own.
    private static bool IsUserFeature(string type) =>
        type.Length > 0
        && !type.EndsWith("Folder", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(type, "OriginProfileFeature", StringComparison.OrdinalIgnoreCase)
        && !string.Equals(type, "DetailCabinet", StringComparison.OrdinalIgnoreCase);
}
