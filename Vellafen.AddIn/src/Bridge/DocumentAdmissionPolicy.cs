using System.Globalization;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// What one conversation may still admit as a document, measured in the
/// target model's own tokens.
/// </summary>
public readonly record struct DocumentAdmissionPolicy(int ContextWindowTokens, bool ReadsPdf, bool ReadsImages)
{
    /// <summary>The policy of the named model, as the model catalog reports it.</summary>
    public static DocumentAdmissionPolicy For(string? modelId)
        => new(
            ModelCatalog.UsableContextTokensFor(modelId),
            ModelCatalog.ReadsPdfDocuments(modelId),
            ModelCatalog.ReadsImages(modelId));

    /// <summary>The widest window, for callers that attach no document.</summary>
    public static DocumentAdmissionPolicy Widest => new(1000000, ReadsPdf: true, ReadsImages: true);

    /// <summary>
    /// Every budget is derived from the context window alone, so two models with the same window
    /// admit exactly the same documents.
    /// </summary>
    public long BudgetTokens => DocumentTokenBudget.BudgetTokensFor(ContextWindowTokens);

    public int BudgetPages => DocumentTokenBudget.BudgetPagesFor(ContextWindowTokens);

    public long BudgetBytes => DocumentTokenBudget.BudgetBytesFor(ContextWindowTokens);

    public DocumentAdmission Evaluate(FileAttachment? attachment)
        => DocumentTokenBudget.Evaluate(
            attachment?.FileName, attachment?.ContentType, DecodeOrEmpty(attachment?.Data),
            ContextWindowTokens, ReadsPdf, ReadsImages);

    /// <summary>The same gate for bytes that never passed through a message.</summary>
    public DocumentAdmission Evaluate(string? fileName, string? contentType, byte[]? bytes)
        => DocumentTokenBudget.Evaluate(fileName, contentType, bytes, ContextWindowTokens, ReadsPdf, ReadsImages);

    /// <summary>
    /// Missing or malformed base64 becomes an empty array rather than an exception, so a corrupt
    /// attachment is still measured and given a verdict instead of failing the whole request.
    /// </summary>
    private static byte[] DecodeOrEmpty(string? base64)
    {
        if (string.IsNullOrEmpty(base64)) return [];
        try
        {
            return Base64Utils.FromSafeBase64(base64);
        }
        catch (FormatException)
        {
            return [];
        }
    }

    /// <summary>
    /// A sentence about one inadmissible document, for text the user reads.
    /// </summary>
    public static string Describe(DocumentAdmission admission) => admission.Verdict switch
    {
        DocumentAdmissionVerdict.ExceedsModelContext =>
            $"{Measured(admission.Estimate)} against a per-turn budget of {Count(admission.BudgetTokens)} tokens " +
            $"({admission.BudgetPages} pages)",
        DocumentAdmissionVerdict.RouteCannotReadDocument => "the selected model has no PDF document input",
        _ => "admitted"
    };

    /// <summary>
    /// The story for the model, one note per inadmissible document: it never
    /// received the document, and its own answer is the only account the user
    /// sees.
    /// </summary>
    public static string ModelFacingNote(DocumentAdmission admission)
    {
        // Only RouteCannotReadDocument gets the no-PDF wording; every other verdict that reaches
        // here is worded as a size overrun.
        string why = admission.Verdict == DocumentAdmissionVerdict.RouteCannotReadDocument
            ? "the model selected for this turn takes no PDF document input, so its pages were never sent. Tell the user " +
                "the file did not reach you, name it, and ask them to paste the relevant text or attach it as plain " +
                "text, Markdown, CSV or HTML."
            : $"it measures {Measured(admission.Estimate)}, over the {Count(admission.BudgetTokens)}-token " +
                $"(about {admission.BudgetPages}-page) budget one document may take in a turn on this model. " +
                "Tell the user the file did not reach you, name it, give that limit, and suggest attaching the " +
                "relevant pages or splitting the file.";
        // The note stands in the model's context in place of the file, and tells it not to invent
        // the contents it never received.
        return $"[attachment \"{admission.FileName}\" was NOT delivered to you: {why} " +
               "Do not describe or infer its contents.]";
    }

    private static string Measured(DocumentSizeEstimate estimate)
        => estimate.PagesCounted
            ? $"{estimate.Pages} pages (about {Count(estimate.Tokens)} tokens)"
            : "about " + Count(estimate.Tokens) + " tokens";

    /// <summary>
    /// Invariant culture keeps the grouping separator a comma whatever the user's locale, so
    /// 1234567 always reads "1,234,567".
    /// </summary>
    private static string Count(long value)
        => value.ToString("N0", CultureInfo.InvariantCulture);
}
