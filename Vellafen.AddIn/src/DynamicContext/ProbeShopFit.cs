/*
 * Checks whether the open part can be made by the user's described shop and returns the answer as
 * a JSON string. Review runs its guards in a fixed order: part document, IPartDoc interface, shop
 * capability, pull direction, then solid bodies. The first guard that fails returns a JSON object
 * with an error field instead of a verdict. Once every guard passes, the bodies go through the
 * manufacturability analysis, and that report plus the bodies' overall extents feed
 * ShopFit.Evaluate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.Base;
using Vellafen.FeatureEngine.Context.Manufacturability;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Shop-fit check for dynamic_context: parses the user's shop capability, runs the
/// manufacturability review on the part's solid bodies and reports what the shop can make.
/// </summary>
internal static class ProbeShopFit
{
    internal static string Review(IModelDoc2 doc, IReadOnlyDictionary<string, object?> input)
    {
        var docType = doc.GetType();
        const int partDocument = (int)swDocumentTypes_e.swDocPART;
        // The type code is checked before the cast so a non-part document gets an error naming the
        // type it actually is.
        if (docType != partDocument)
        {
            return JsonSerializer.Serialize(new
            {
                error = ProbeErrors.RequiresDocumentType("dfm_shop_fit", docType,
                    swDocumentTypes_e.swDocPART)
            });
        }
        if (doc is not IPartDoc partDoc)
        {
            return JsonSerializer.Serialize(new
            {
                error = ProbeErrors.InterfaceUnavailable("IPartDoc", swDocumentTypes_e.swDocPART)
            });
        }

        // The capability text may come under either the shopCapability or the capability key.
        var reading = ShopCapabilityRead.Parse(
            ToolInputReader.GetFirstString(input, "shopCapability", "capability"));
        if (reading.Refused)
        {
            return JsonSerializer.Serialize(new { error = reading.Refusal });
        }

        if (!ProbeDfmReview.TryReadPullDirection(input, out var direction, out var directionError))
        {
            return JsonSerializer.Serialize(new { error = directionError });
        }

        // Passing false to GetBodies2 includes hidden solid bodies as well as visible ones; both a
        // null result and an empty array end here.
        if ((partDoc.GetBodies2((int)swBodyType_e.swSolidBody, false) as object[]) is not
            { Length: > 0 } rawBodies)
        {
            return JsonSerializer.Serialize(new
            {
                error = "This part has no solid body, so there is nothing to check against your shop.",
                detail = "GetBodies2 returns null for an empty part. Build or open a part with a solid body first."
            });
        }

        // Entries that are not IBody2 are dropped, so the list can be shorter than rawBodies.
        var bodies = rawBodies.OfType<IBody2>().ToList();
        var report = ManufacturabilityAnalyzer.Analyze(doc, bodies, direction, DraftRule.DefaultRequiredDraftDeg);
        var fit = ShopFit.Evaluate(report, reading.Capability, ExtentsMm(bodies));
        return JsonSerializer.Serialize(new
        {
            verdict = fit.Verdict,
            blockerCount = fit.Findings.Count(finding => finding.Severity == "Blocker"),
            unverifiedCount = fit.Findings.Count(finding =>
                finding.Severity == "Unverified"),
            findings = fit.Findings.Select(finding => new
            {
                id = finding.Id, severity = finding.Severity,
                requirement = finding.Requirement, measured = finding.Measured
            }).ToList(),
            machines = fit.MachineFits.Select(machine => new
            {
                machine = machine.Machine, fits = machine.Fits, detail = machine.Detail
            }).ToList(),
            stockAssumption = fit.StockAssumption,
            facesRead = report.Bodies.Sum(body => body.FacesRead),
            facesTrimmed = report.FacesTrimmed,
            caveat = report.Caveat
        });
    }

    /// <summary>
    /// Returns the X, Y and Z sizes in millimetres of one box enclosing every body. For example,
    /// bodies spanning X from 0 to 0.05 m and from 0.02 to 0.12 m give an X size of 0.12 m, or 120
    /// mm.
    /// </summary>
    private static double[]? ExtentsMm(IReadOnlyList<IBody2> bodies)
    {
        var min = double.MaxValue; var minY = double.MaxValue; var minZ = double.MaxValue;
        var max = double.MinValue; var maxY = double.MinValue; var maxZ = double.MinValue;
        var have = false;
        foreach (var body in bodies)
        {
            // GetBodyBox gives minimum X, Y, Z followed by maximum X, Y, Z; a body with no box or
            // a short array is skipped.
            if (body.GetBodyBox() is not double[] box || box.Length < 6)
            {
                continue;
            }
            have = true;
            min = Math.Min(min, box[0]); minY = Math.Min(minY, box[1]); minZ = Math.Min(minZ, box[2]);
            max = Math.Max(max, box[3]); maxY = Math.Max(maxY, box[4]); maxZ = Math.Max(maxZ, box[5]);
        }
        // Returns null when no body had a usable box, so the sentinel values are never turned into
        // sizes.
        if (!have)
        {
            return null;
        }
        return
        [
            UnitConvert.MetersToMm(max - min),
            UnitConvert.MetersToMm(maxY - minY),
            UnitConvert.MetersToMm(maxZ - minZ)
        ];
    }
}
