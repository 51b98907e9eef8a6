using System;

namespace Vellafen.Shared
{
    // The size-based model-context gate for uploaded files.
    //
    // The model's context window is fixed, so a fixed byte count is the wrong
    // guardrail: a dense PDF tokenizes to far more than a text file of the same
    // length. The budget is in tokens instead.
    //
    //   TokensPerPdfPage        — the charge per page when a PDF's page count can be read.
    //   TokensPerThousandDocumentBytes — the byte-based estimate for document blocks and
    //       for PDFs whose page count cannot be read.
    //   MaxInlineTextChars — the inline text cap; a larger text file is delivered as its
    //       first 200 000 characters with a truncation marker.
    //   CharsPerInlineTextToken — characters per token for text delivered inline.
    //
    // The caller passes its model context window. Thirty percent of that window is
    // reserved, capped at 300k tokens; the rest is the document budget.
    public static class DocumentTokenBudget
    {
        public const int TokensPerPdfPage = 3450;
        public const int TokensPerThousandDocumentBytes = 480;
        public const int MaxInlineTextChars = 200000;
        public const int CharsPerInlineTextToken = 4;
        public const int ReservedContextTokens = 300000;
        public const double ReservedContextFraction = 0.3;
        public const int DefaultContextWindowTokens = 1000000;
        public const double SessionCarryFraction = 0.6;

        /// <summary>
        /// Thirty percent of the window, never more than 300 000 tokens. A 1 000 000-token window
        /// reserves min(300 000, 300 000) = 300 000; a 200 000-token window reserves 60 000.
        /// </summary>
        public static long ReservedTokensFor(int contextWindowTokens)
        {
            return Math.Min(
                ReservedContextTokens,
                (long)(contextWindowTokens * ReservedContextFraction));
        }

        /// <summary>
        /// Clamped at zero, so callers never see a negative budget. A 1 000 000-token window leaves
        /// 700 000 tokens; a 200 000-token window leaves 140 000.
        /// </summary>
        public static long BudgetTokensFor(int contextWindowTokens)
        {
            return Math.Max(0, contextWindowTokens - ReservedTokensFor(contextWindowTokens));
        }

        // How many tokens of admitted documents a conversation compaction carries:
        // a share of the non-reserved document budget.
        public static long SessionCarryBudgetTokensFor(int contextWindowTokens)
        {
            // Sixty percent of the document budget: 700 000 tokens becomes 420 000 for a 1 000
            // 000-token window.
            return (long)(BudgetTokensFor(contextWindowTokens) * SessionCarryFraction);
        }

        /// <summary>
        /// Integer division rounds down, so a partial page never counts. 700 000 / 3450 gives 202
        /// pages.
        /// </summary>
        public static int BudgetPagesFor(int contextWindowTokens)
        {
            return (int)(BudgetTokensFor(contextWindowTokens) / TokensPerPdfPage);
        }

        public static long BudgetBytesFor(int contextWindowTokens)
        {
            // The inverse of the 480-tokens-per-kilobyte rate: 700 000 tokens * 1000 / 480 gives 1
            // 458 333 bytes.
            return BudgetTokensFor(contextWindowTokens) * 1000 / TokensPerThousandDocumentBytes;
        }

        // Estimated content-block tokens for one attachment. PDF: the page count
        // seeds TokensPerPdfPage per page; a PDF whose page count cannot be read
        // estimates from bytes. Inline text costs its length, capped at
        // MaxInlineTextChars, over CharsPerInlineTextToken. Unknown media is an empty estimate.
        public static DocumentSizeEstimate Estimate(AttachmentDelivery delivery, byte[] bytes)
        {
            // A null byte array is treated as zero length, so the estimate is zero rather than an
            // exception.
            var length = bytes != null ? bytes.Length : 0L;
            switch (delivery)
            {
                case AttachmentDelivery.Pdf:
                    return EstimatePdf(bytes, length);
                case AttachmentDelivery.InlineText:
                    // Bytes stand in for characters here, so multi-byte UTF-8 text is counted by
                    // its byte length. A 10 000-byte file estimates to 2 500 tokens.
                    return new DocumentSizeEstimate(Math.Min(length, MaxInlineTextChars) / CharsPerInlineTextToken, 0, false);
                case AttachmentDelivery.DocumentBlock:
                    // Integer math truncates: a 2 000-byte block estimates to 960 tokens, and
                    // anything under 3 bytes estimates to 0.
                    return new DocumentSizeEstimate(length * TokensPerThousandDocumentBytes / 1000, 0, false);
                default:
                    // Images and unknown delivery kinds fall here, so they always pass the token
                    // check.
                    return new DocumentSizeEstimate(0, 0, false);
            }
        }

        private static DocumentSizeEstimate EstimatePdf(byte[] bytes, long length)
        {
            if (PdfPageCount.TryCount(bytes, out int pages))
            {
                // The long cast keeps a very large page count from overflowing int when it is
                // multiplied by 3450.
                return new DocumentSizeEstimate((long)pages * TokensPerPdfPage, pages, true);
            }
            return new DocumentSizeEstimate(length * TokensPerThousandDocumentBytes / 1000, 0, false);
        }

        public static DocumentAdmission Evaluate(
            string fileName,
            string contentType,
            byte[] bytes,
            int contextWindowTokens,
            bool routeReadsPdf,
            bool routeReadsImages = true)
        {
            var display = string.IsNullOrWhiteSpace(fileName) ? "attachment" : fileName;
            var budget = BudgetTokensFor(contextWindowTokens);
            var pages = BudgetPagesFor(contextWindowTokens);

            // A type that cannot be resolved is admitted with an empty estimate rather than
            // refused.
            if (!AttachmentMediaTypes.TryResolve(contentType, fileName, out var media))
                return new DocumentAdmission(DocumentAdmissionVerdict.Admitted, display, default, budget, pages);

            var est = Estimate(media.Delivery, bytes);
            // The route check runs before the size check, so a PDF on a route that cannot read
            // PDFs reports RouteCannotReadDocument even when it is also too large.
            if ((media.Delivery == AttachmentDelivery.Pdf && !routeReadsPdf)
                || (media.Delivery == AttachmentDelivery.Image && !routeReadsImages))
                return new DocumentAdmission(DocumentAdmissionVerdict.RouteCannotReadDocument, display, est, budget, pages);
            // Strictly greater: an estimate equal to the budget is still admitted.
            if (est.Tokens > budget)
                return new DocumentAdmission(DocumentAdmissionVerdict.ExceedsModelContext, display, est, budget, pages);
            return new DocumentAdmission(DocumentAdmissionVerdict.Admitted, display, est, budget, pages);
        }
    }
}
