/*
 * Classifies a document ModelFile by its format into one of three deliveries: base64 PDF, UTF-8
 * text wrapped in begin/end markers, or a note telling the model the file never reached it.
 * TryClassify resolves the format through AttachmentMediaTypes, then branches on its delivery kind
 * and builds the text with the InlineText and UndeliveredNote helpers. PdfFileName stands apart
 * and adds a .pdf suffix when it is missing.
 */
using System;
using System.Text;

namespace Vellafen.Shared
{
    // Turns a document file into what the model receives: a PDF block, an inline
    // text block, or a note that the file could not be delivered.
    internal static class DocumentBlockPayload
    {
        public const string PdfMediaType = "application/pdf";
        private const int MaxInlineTextChars = 200000;
        private const string PdfExtension = ".pdf";

        public enum Delivery
        {
            Pdf = 0,
            InlineText = 1,
            Undeliverable = 2,
        }

        /// <summary>
        /// Fields a kind does not use are empty strings, and a Pdf payload also carries the
        /// undelivered note in Text.
        /// </summary>
        public readonly record struct Payload(Delivery Kind, string MediaType, string Base64, string Text, string FileName);

        public static bool TryClassify(ModelFile document, out Payload payload)
        {
            payload = default;
            // Returns false only for a null or non-document file, so every document gets true with
            // some payload, even when its format is unknown.
            if (document == null || document.Kind != ModelFileKind.Document)
                return false;

            var bytes = document.Bytes;
            var format = document.Format;
            var name = string.IsNullOrWhiteSpace(document.Name) ? "document" : document.Name;

            if (!AttachmentMediaTypes.TryFromFormat(format, out var media))
            {
                payload = new Payload(Delivery.Undeliverable, "", "", UndeliveredNote(name, format), name);
                return true;
            }

            // Only the inline text block uses this extended name, while all three payloads keep
            // the bare name in FileName.
            var namedWithExtension = AttachmentMediaTypes.WithExtension(name, media);
            switch (media.Delivery)
            {
                case AttachmentDelivery.Pdf:
                    payload = new Payload(Delivery.Pdf, PdfMediaType, Convert.ToBase64String(bytes), UndeliveredNote(name, media.Format), name);
                    break;
                case AttachmentDelivery.InlineText:
                    payload = new Payload(Delivery.InlineText, "", "", InlineText(namedWithExtension, bytes), name);
                    break;
                // Any other delivery, such as DocumentBlock or Image, is reported as
                // undeliverable.
                default:
                    payload = new Payload(Delivery.Undeliverable, "", "", UndeliveredNote(name, media.Format), name);
                    break;
            }
            return true;
        }

        public static string PdfFileName(string name)
        {
            // For example, " report " gives "report.pdf", "Scan.PDF" is kept as is, and a blank
            // name gives "document.pdf".
            var trimmed = string.IsNullOrWhiteSpace(name) ? "document" : name.Trim();
            return trimmed.EndsWith(PdfExtension, StringComparison.OrdinalIgnoreCase)
                ? trimmed
                : trimmed + PdfExtension;
        }

        private static string InlineText(string fileName, byte[] raw)
        {
            var text = Encoding.UTF8.GetString(raw);
            // The cap counts chars of the decoded text, not bytes, so a 250000-char file keeps its
            // first 200000 chars and gets the marker.
            var truncated = text.Length > MaxInlineTextChars;
            if (truncated)
                text = text.Substring(0, MaxInlineTextChars);

            var marker = truncated ? $"\n[…attachment truncated at {MaxInlineTextChars} characters…]" : "";
            return $"[begin attachment \"{fileName}\"]\n{text}{marker}\n[end attachment]";
        }

        public static string UndeliveredNote(string name, string format)
        {
            // A blank format adds no extension, so name "notes" stays "notes", while format "xlsx"
            // gives "notes.xlsx".
            var extension = string.IsNullOrWhiteSpace(format) ? "" : "." + format;
            return "[attachment \"" + name + extension + "\" was attached, but its contents were not delivered to you on this route, so you have not seen the file. Do not describe or infer what is in it; tell the user it did not reach you and ask them to paste the relevant text or attach it as a plain text, Markdown, CSV or HTML file.]";
        }
    }
}
