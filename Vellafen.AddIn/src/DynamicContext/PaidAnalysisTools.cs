using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Runs a per-document analysis for the paid batch layer.
///
/// Both the single per-document tools and a batch route through <see cref="Analyse"/>, so
/// the same document yields the same result whichever way it is reached.
/// </summary>
internal static class PaidAnalysisTools
{
    /// <summary>
    /// Run the analysis the per-document tool of the same name would have run.
    /// </summary>
    internal static string Run(
        string toolName,
        IModelDoc2 doc,
        IReadOnlyDictionary<string, object> input,
        ISldWorks swApp,
        ProbeDocumentReads reads,
        InPlaceSave inPlace,
        ILogger logger)
    {
        // The document graph needs the application, the in-place save and a logger, which Analyse
        // does not take, so it is routed here before Analyse.
        return toolName switch
        {
            "list_document_graph" => new ProbeDocumentGraph(swApp, inPlace, logger).Graph(doc, input),
            _ => Analyse(toolName, doc, input, reads),
        };
    }

    /// <summary>
    /// Run the document-free analysis the matching probe tool would have run.
    /// </summary>
    /// <remarks>
    /// An unknown name is answered with the probe layer's unknown-tool result.
    /// </remarks>
    internal static string RunWithoutADocument(
        string toolName,
        IReadOnlyDictionary<string, object> input,
        ISldWorks swApp,
        ProbeDocumentReads reads,
        ILogger logger)
    {
        // Unlike Analyse, an unknown name here returns an error string instead of throwing.
        return toolName switch
        {
            "run_local_batch" => new ProbeLocalBatch(swApp, reads, logger).Run(input),
            _ => ProbeErrors.UnknownTool(toolName),
        };
    }

    internal static string Analyse(
        string toolName,
        IModelDoc2 doc,
        IReadOnlyDictionary<string, object> input,
        ProbeDocumentReads reads)
    {
        // Each name answered here must match the per-document tool of the same name, since the
        // message below ties this list to LocalBatch.Operations.
        return toolName switch
        {
            // Manufacturability review against the open document.
            "dfm_review" => ProbeDfmReview.Review(doc, input),

            // Whether this design fits a shop's machines, tooling and margins.
            "dfm_shop_fit" => ProbeShopFit.Review(doc, input),

            // Quote estimation from the document's mass properties and bounding box.
            "estimate_cost" => ProbeEstimateCost.Estimate(
                reads.GetMassProperties(doc),
                reads.GetBoundingBox(doc),
                input),

            // Model-QA audit against the open document.
            "model_qa_audit" => ProbeModelQaAudit.Audit(doc, input),

            // Reads what is already saved in the document.
            "get_custom_properties" => reads.GetCustomProperties(doc),

            var unknown => throw new ArgumentOutOfRangeException(
                nameof(toolName),
                unknown,
                "is not one of the per-document analyses a batch can run. LocalBatch.Operations is the list, " +
                "and every name in it must be answered here or a batch over it would throw once per document."),
        };
    }
}
