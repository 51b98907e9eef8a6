using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Vellafen.Shared;

/// <summary>
/// Page count of PDF bytes, read from the file itself.
///
/// Latin-1 re-encoding keeps every byte, so matching sees exactly what was on the disk.
/// Streams are flate-decoded and searched as well, because a page tree written into an object
/// stream would otherwise come back empty.
///
/// A document whose pages cannot be read is budgeted by bytes instead
/// (<see cref="DocumentSizeEstimate.PagesCounted"/>).
/// </summary>
public static class PdfPageCount
{
    /// <summary>
    /// The page tree's /Count is searched within 600 characters on either side of each /Type /Pages
    /// match.
    /// </summary>
    const int PageTreeWindowChars = 600;
    /// <summary>
    /// At most 64 object streams are inflated, which bounds the work on a large file.
    /// </summary>
    const int MaxObjectStreams = 64;
    const int MaxInflatedBytes = 16 * 1024 * 1024;

    /// <summary>
    /// The linearization dictionary states the page count directly, so it is tried first; /N must
    /// appear within 400 non-'&gt;' characters after /Linearized.
    /// </summary>
    static readonly Regex LinearizedPageCount = new(@"/Linearized[^>]{0,400}?/N\s+(\d+)",
        RegexOptions.Compiled | RegexOptions.Singleline);
    static readonly Regex PageTreeNode = new(@"/Type\s*/Pages\b", RegexOptions.Compiled);
    static readonly Regex DictionaryCount = new(@"/Count\s+(\d+)", RegexOptions.Compiled);
    /// <summary>
    /// The lookahead keeps "/Pages" from counting as a leaf page.
    /// </summary>
    static readonly Regex LeafPage = new(@"/Type\s*/Page(?![a-zA-Z])", RegexOptions.Compiled);
    static readonly Regex ObjectStreamHeader = new(@"/Type\s*/ObjStm", RegexOptions.Compiled);

    /// <summary>
    /// True when a page count could be read. False means "unknown" and the caller must fall back
    /// to sizing by bytes — a document with no determinable pages is never assumed tiny.
    /// </summary>
    public static bool TryCount(byte[] pdf, out int pages)
    {
        pages = 0;
        if (pdf == null || pdf.Length == 0) return false;

        var text = Encoding.Latin1.GetString(pdf);
        var linearized = LinearizedPageCount.Match(text);
        // A count of zero falls through to the other methods rather than being reported.
        if (linearized.Success && NumberTokens.TryReadCount(linearized.Groups[1].Value, out var n) && n > 0)
        {
            pages = n;
            return true;
        }

        int visible = CountIn(text);
        if (visible > 0)
        {
            pages = visible;
            return true;
        }

        int inStreams = CountInObjectStreams(pdf, text);
        if (inStreams > 0)
        {
            pages = inStreams;
            return true;
        }
        return false;
    }

    static int CountIn(string text)
    {
        int declared = MaxPageTreeCount(text);
        // The root's /Count is the largest among the tree nodes, so the maximum is taken; leaf
        // counting serves only when no /Count is found.
        if (declared > 0) return declared;
        // Counting leaves can overcount when a page object appears in more than one revision.
        return LeafPage.Matches(text).Count;
    }

    static int MaxPageTreeCount(string text)
    {
        int best = 0;
        foreach (Match root in PageTreeNode.Matches(text))
        {
            // The window is clipped to the text bounds, and /Count may fall on either side of
            // /Type.
            int from = Math.Max(0, root.Index - PageTreeWindowChars);
            int to = Math.Min(text.Length, root.Index + PageTreeWindowChars);
            foreach (Match m in DictionaryCount.Matches(text[from..to]))
                if (NumberTokens.TryReadCount(m.Groups[1].Value, out var n) && n > best) best = n;
        }
        return best;
    }

    static int CountInObjectStreams(byte[] pdf, string text)
    {
        int best = 0;
        int considered = 0;
        foreach (Match dict in ObjectStreamHeader.Matches(text))
        {
            // Matches past the first 64 are skipped.
            if (considered++ >= MaxObjectStreams) break;
            var inflated = TryInflateStreamAfter(pdf, text, dict.Index);
            if (inflated == null) continue;
            int found = CountIn(inflated);
            if (found > best) best = found;
        }
        return best;
    }

    /// <summary>Flate-decodes the stream body following a dictionary, or null when there is none.</summary>
    static string? TryInflateStreamAfter(byte[] pdf, string text, int dictionaryIndex)
    {
        int start = text.IndexOf("stream", dictionaryIndex, StringComparison.Ordinal);
        if (start < 0) return null;
        int bodyStart = start + "stream".Length;
        // The EOL after the "stream" keyword may be CRLF or LF; both are skipped so the body
        // starts at the compressed data.
        if (bodyStart < text.Length && text[bodyStart] == '\r') bodyStart++;
        if (bodyStart < text.Length && text[bodyStart] == '\n') bodyStart++;
        int end = text.IndexOf("endstream", bodyStart, StringComparison.Ordinal);
        // With no endstream, or an empty body, there is nothing to inflate.
        if (end <= bodyStart) return null;
        // Latin-1 maps each byte to one char, so text indices are byte offsets into pdf.
        return Inflate(pdf, bodyStart, end - bodyStart);
    }

    static string? Inflate(byte[] pdf, int offset, int length)
    {
        // PDF streams are zlib-wrapped deflate; some writers emit raw deflate instead. Try both.
        foreach (bool zlib in new[] { true, false })
        {
            try
            {
                using var source = new MemoryStream(pdf, offset, length, writable: false);
                using Stream inflater = zlib
                    ? new ZLibStream(source, CompressionMode.Decompress)
                    : new DeflateStream(source, CompressionMode.Decompress);
                using var output = new MemoryStream();
                var buffer = new byte[81920];
                int read;
                while ((read = inflater.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // A stream that inflates beyond the cap is treated as unreadable.
                    if (output.Length + read > MaxInflatedBytes) return null;
                    output.Write(buffer, 0, read);
                }
                // Empty output from the zlib attempt falls through to the raw deflate attempt.
                if (output.Length > 0) return Encoding.Latin1.GetString(output.ToArray());
            }
            catch (InvalidDataException) { /* not this flavour of deflate */ }
            catch (NotSupportedException) { /* unsupported filter parameters */ }
        }
        return null;
    }
}
