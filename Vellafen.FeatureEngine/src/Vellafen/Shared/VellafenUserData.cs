using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Vellafen.Shared
{
    /// <summary>
    /// Where Vellafen keeps per-user data, named once, together with how each location is treated
    /// when Vellafen is removed.
    ///
    /// <para>
    /// Content is the user's own work and is removed only when asked; everything else is removed
    /// on uninstall.
    /// </para>
    /// </summary>
    public static class VellafenUserData
    {
        /// <summary>The script that removes the per-user data.</summary>
        public const string RemoverScript = "Remove-VellafenUserData.ps1";

        /// <summary>Records of drawings Vellafen wrote through, under Local.</summary>
        public const string DrawingRecordsFolder = "drawing-records";

        /// <summary>Copies of reference files, under Temp.</summary>
        public const string ReferenceCopiesFolder = "reference-copies";

        /// <summary>Records of references, under Local.</summary>
        public const string ReferenceRecordsFolder = "reference-records";

        /// <summary>Drawing chat transcripts, under Temp.</summary>
        public const string DrawingChatFolder = "drawing-chat";

        /// <summary>The defaults a person set for new drawings, under Roaming.</summary>
        public const string DrawingDefaultsFile = "drawing-defaults.txt";

        /// <summary>Everything Vellafen writes per user.</summary>
        public static readonly IReadOnlyList<UserDataItem> All = new[]
        {
            // Roaming.
            new UserDataItem("session.dat",       UserDataRoot.Roaming, UserDataScope.Credential, IsDirectory: false),
            new UserDataItem("update-channel.txt", UserDataRoot.Roaming, UserDataScope.Cache,      IsDirectory: false),
            new UserDataItem("entity-cache",         UserDataRoot.Roaming, UserDataScope.Cache, IsDirectory: true),
            new UserDataItem("local-model.json",     UserDataRoot.Roaming, UserDataScope.Cache, IsDirectory: false),
            new UserDataItem("preferences.json",     UserDataRoot.Roaming, UserDataScope.Content, IsDirectory: false),
            new UserDataItem("chat-documents.json",  UserDataRoot.Roaming, UserDataScope.Content, IsDirectory: false),
            new UserDataItem("pending-chat-writes.json", UserDataRoot.Roaming, UserDataScope.Content, IsDirectory: false),
            new UserDataItem("keep-save-reminder.txt", UserDataRoot.Roaming, UserDataScope.Content, IsDirectory: false),
            new UserDataItem(DrawingDefaultsFile,    UserDataRoot.Roaming, UserDataScope.Content, IsDirectory: false),

            // Local.
            new UserDataItem("updates",              UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("webview2",             UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("logs",                 UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("spool",                UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("trace-dump",           UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("update-launcher",      UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("tools",                UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem("drafts",               UserDataRoot.Local,   UserDataScope.Content, IsDirectory: true),
            new UserDataItem(DrawingRecordsFolder,   UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem(ReferenceRecordsFolder, UserDataRoot.Local,   UserDataScope.Cache,   IsDirectory: true),

            // Temp.
            new UserDataItem("reports",              UserDataRoot.Temp,    UserDataScope.Content, IsDirectory: true),
            new UserDataItem("brief",                UserDataRoot.Temp,    UserDataScope.Content, IsDirectory: true),
            new UserDataItem("templates",            UserDataRoot.Temp,    UserDataScope.Content, IsDirectory: true),
            new UserDataItem("attachments",          UserDataRoot.Temp,    UserDataScope.Content, IsDirectory: true),
            new UserDataItem(ReferenceCopiesFolder,  UserDataRoot.Temp,  UserDataScope.Cache,   IsDirectory: true),
            new UserDataItem(DrawingChatFolder,      UserDataRoot.Temp,    UserDataScope.Cache,   IsDirectory: true),
        };

        /// <summary>What a normal uninstall removes: everything that is not the user's own content.</summary>
        public static IEnumerable<UserDataItem> RemovedOnUninstall =>
            All.Where(item => item.Scope != UserDataScope.Content);

        /// <summary>What is removed only when the person opts in: the user's own content.</summary>
        public static IEnumerable<UserDataItem> RemovedOnlyWhenAsked =>
            All.Where(item => item.Scope == UserDataScope.Content);
    }

    /// <summary>
    /// Pins the invariant culture on the calling thread for the duration of a block, so numbers
    /// written into JSON never pick up a comma decimal separator from the current culture.
    /// The previous culture is restored on dispose.
    /// </summary>
    public readonly struct InvariantWireCulture : IDisposable
    {
        // null means the culture was already invariant, so there is nothing to restore.
        private readonly System.Globalization.CultureInfo? _restore;

        /// <summary>
        /// A null restore marks the no-op case; Dispose then leaves the thread's culture alone.
        /// </summary>
        private InvariantWireCulture(System.Globalization.CultureInfo? restore) => _restore = restore;

        /// <summary>Pin invariant numeric formatting on the calling thread until disposed.</summary>
        public static InvariantWireCulture Enter()
        {
            // Only the current thread changes, so code that hops threads inside the block runs
            // under that thread's own culture.
            var thread = System.Threading.Thread.CurrentThread;
            // A reference check is enough here: when the thread already holds the shared invariant
            // instance, there is nothing to pin or restore.
            if (ReferenceEquals(thread.CurrentCulture, System.Globalization.CultureInfo.InvariantCulture))
            {
                // Nested Enter calls inside an outer pinned block come through here, so disposing
                // the inner one leaves the outer pin in place.
                return new InvariantWireCulture(null);
            }

            // The culture is captured before it is replaced; Dispose puts back exactly this
            // instance.
            var previous = thread.CurrentCulture;
            thread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
            return new InvariantWireCulture(previous);
        }

        /// <summary>
        /// Wraps a delegate so that each call runs with the invariant culture pinned.
        /// </summary>
        /// <typeparam name="T">Return type of the inner delegate.</typeparam>
        /// <param name="work">The payload producer to run with the invariant culture pinned.</param>
        /// <returns>A delegate that runs <paramref name="work"/> under the pinned culture every time it's called.</returns>
        public static Func<T> Wrap<T>(Func<T> work) =>
            () =>
            {
                // Enter runs on each call rather than once at wrap time, so a wrapped delegate
                // pins whichever thread invokes it.
                using var pinned = Enter();
                return work();
            };

        /// <summary>Restore the culture the thread had when <see cref="Enter"/> ran.</summary>
        public void Dispose()
        {
            // Dispose on a default-constructed value also takes this branch and does nothing.
            if (_restore is not null)
            {
                // Restoring writes the captured culture unconditionally, so any culture change
                // made inside the block is overwritten.
                System.Threading.Thread.CurrentThread.CurrentCulture = _restore;
            }
        }
    }

    /// <summary>SolidWorks and CAD exchange file extensions.</summary>
    public static class CadFileExtensions
    {
        // Native SolidWorks document formats, including the standard templates.
        public const string Part = ".sldprt";
        /// <summary>
        /// Every value here is lower-case with a leading dot, matching what Path.GetExtension
        /// returns for a lower-case name; comparisons elsewhere ignore case.
        /// </summary>
        public const string Assembly = ".sldasm";
        public const string Drawing = ".slddrw";
        public const string PartTemplate = ".prtdot";
        public const string AssemblyTemplate = ".asmdot";
        public const string DrawingTemplate = ".drwdot";
        public const string DrawingSheetFormat = ".slddrt";

        // Export/exchange formats.
        public const string Step = ".step";
        public const string StepShort = ".stp";
        public const string Iges = ".iges";
        public const string IgesShort = ".igs";
        public const string ParasolidText = ".x_t";
        public const string ParasolidBinary = ".x_b";
        public const string Acis = ".sat";
        public const string Dxf = ".dxf";
        public const string Dwg = ".dwg";
        /// <summary>
        /// PDF, STL and 3MF are declared here but left out of All, so IsCad is false for them; PDF
        /// is instead an accepted attachment format.
        /// </summary>
        public const string Pdf = ".pdf";
        public const string Stl = ".stl";
        public const string ThreeMf = ".3mf";

        /// <summary>The drawing family: drawings, drawing templates and sheet formats.</summary>
        public static readonly IReadOnlyList<string> DrawingFamily = new[] { Drawing, DrawingTemplate, DrawingSheetFormat };

        /// <summary>Everything treated as CAD. Lower-case, leading dot.</summary>
        public static readonly IReadOnlyList<string> All = new[]
        {
            Part, Assembly, Drawing, PartTemplate, AssemblyTemplate, DrawingTemplate, DrawingSheetFormat,
            Step, StepShort, Iges, IgesShort, ParasolidText, ParasolidBinary, Acis, Dxf, Dwg,
        };

        /// <summary>Mesh export formats.</summary>
        public static readonly IReadOnlyList<string> MeshExports = new[] { Stl, ThreeMf };
    }

    /// <summary>One format a chat can attach.</summary>
    public sealed record AttachmentMediaType(
        string Format,
        string MimeType,
        AttachmentDelivery Delivery,
        IReadOnlyList<string> Extensions,
        IReadOnlyList<string> AlternateMimeTypes)
    {
        /// <summary>The extension a generated file of this format is given.</summary>
        public string Extension => Extensions[0];

        /// <summary>The size class this format counts against.</summary>
        public AttachmentSizeClass SizeClass =>
            Delivery == AttachmentDelivery.Image ? AttachmentSizeClass.Image : AttachmentSizeClass.Document;

        /// <summary>The largest attachment of this format accepted.</summary>
        public long MaxBytes => AttachmentMediaTypes.MaxBytesFor(SizeClass);
    }

    /// <summary>
    /// Which formats a chat accepts, how large each may be, and how to recognise one by MIME type,
    /// file name or format name.
    ///
    /// <para>
    /// Limits are shown in megabytes but enforced in bytes.
    /// </para>
    /// </summary>
    public static class AttachmentMediaTypes
    {
        /// <summary>Decimal megabyte, as people quote sizes ("keep under 5 MB").</summary>
        public const long BytesPerMb = 1_000_000L;

        /// <summary>The byte ceiling for an image.</summary>
        public const long MaxImageBytes = 5_000_000L;

        /// <summary>The byte ceiling for a document.</summary>
        public const long MaxDocumentBytes = 4_500_000L;

        /// <summary>The byte ceiling for a CAD file attached as a file.</summary>
        public const long MaxCadBytes = 20_000_000L;

        /// <summary>How many files one turn may carry.</summary>
        public const int MaxAttachmentsPerTurn = 10;

        /// <summary>
        /// The largest total the attachments of one turn may have. Each file keeps its own
        /// size-class ceiling as well.
        /// </summary>
        public const long MaxTurnAttachmentBytes = 20_000_000L;

        /// <summary>
        /// Allowance for the non-attachment part of a request body, added to the encoded
        /// attachments in <see cref="MaxRequestBodyBytes"/>.
        /// </summary>
        public const long NonAttachmentBodyBytes = 4_000_000L;

        /// <summary>A decimal megabyte rendering, as the picker, the rejections and the refusals name sizes.</summary>
        public static string Megabytes(long bytes) =>
            (bytes / 1_000_000.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " MB";

        /// <summary>
        /// A size shown against a limit. When both round to the same figure, the size reads as
        /// "just over" the limit so a refusal does not look like the file fits.
        /// </summary>
        public static string MegabytesOver(long bytes, long limit)
        {
            // Both figures go through the same "0.##" rounding, so 5,000,001 bytes against a
            // 5,000,000 limit both read "5 MB" and the size is reported as "just over 5 MB".
            var size = Megabytes(bytes);
            // When the rounded figures differ the plain size is returned; 5,100,000 bytes reads
            // "5.1 MB".
            return size == Megabytes(limit) ? "just over " + Megabytes(limit) : size;
        }

        /// <summary>The byte ceiling for a size class.</summary>
        public static long MaxBytesFor(AttachmentSizeClass sizeClass) => sizeClass switch
        {
            AttachmentSizeClass.Image => MaxImageBytes,
            AttachmentSizeClass.Document => MaxDocumentBytes,
            AttachmentSizeClass.Cad => MaxCadBytes,
            _ => MaxDocumentBytes,
        };

        /// <summary>
        /// Base64 string length for a payload of <paramref name="bytes"/> raw bytes
        /// (<c>System.Convert.ToBase64String</c> inserts no line breaks): 4·ceil(n/3).
        /// </summary>
        public static long Base64Length(long bytes) => ((bytes + 2) / 3) * 4;

        /// <summary>
        /// Request-body cap: the Base64 length of <see cref="MaxTurnAttachmentBytes"/> plus
        /// <see cref="NonAttachmentBodyBytes"/>.
        /// </summary>
        public static long MaxRequestBodyBytes =>
            Base64Length(MaxTurnAttachmentBytes) + NonAttachmentBodyBytes;

        /// <summary>
        /// The accepted formats: raster images, PDF, plain text, Markdown, CSV and HTML, Word as
        /// .doc and .docx, and Excel as .xls and .xlsx.
        /// </summary>
        public static readonly IReadOnlyList<AttachmentMediaType> All = new[]
        {
            new AttachmentMediaType("png", "image/png", AttachmentDelivery.Image, new[] { ".png" }, Array.Empty<string>()),
            new AttachmentMediaType("jpeg", "image/jpeg", AttachmentDelivery.Image, new[] { ".jpg", ".jpeg" }, new[] { "image/jpg" }),
            new AttachmentMediaType("gif", "image/gif", AttachmentDelivery.Image, new[] { ".gif" }, Array.Empty<string>()),
            new AttachmentMediaType("webp", "image/webp", AttachmentDelivery.Image, new[] { ".webp" }, Array.Empty<string>()),

            new AttachmentMediaType("pdf", "application/pdf", AttachmentDelivery.Pdf, new[] { ".pdf" }, Array.Empty<string>()),

            new AttachmentMediaType("txt", "text/plain", AttachmentDelivery.InlineText, new[] { ".txt", ".log" }, Array.Empty<string>()),
            new AttachmentMediaType("md", "text/markdown", AttachmentDelivery.InlineText, new[] { ".md" }, Array.Empty<string>()),
            new AttachmentMediaType("csv", "text/csv", AttachmentDelivery.InlineText, new[] { ".csv" }, Array.Empty<string>()),
            new AttachmentMediaType("html", "text/html", AttachmentDelivery.InlineText, new[] { ".html", ".htm" }, Array.Empty<string>()),

            new AttachmentMediaType("doc", "application/msword", AttachmentDelivery.BinaryDocument, new[] { ".doc" }, Array.Empty<string>()),
            new AttachmentMediaType("docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", AttachmentDelivery.BinaryDocument, new[] { ".docx" }, Array.Empty<string>()),
            new AttachmentMediaType("xls", "application/vnd.ms-excel", AttachmentDelivery.BinaryDocument, new[] { ".xls" }, Array.Empty<string>()),
            new AttachmentMediaType("xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", AttachmentDelivery.BinaryDocument, new[] { ".xlsx" }, Array.Empty<string>()),
        };

        /// <summary>The drawing family's extensions, from <see cref="CadFileExtensions"/>.</summary>
        public static readonly IReadOnlyList<string> DrawingExtensions = CadFileExtensions.DrawingFamily;

        /// <summary>Every CAD extension, from <see cref="CadFileExtensions"/>.</summary>
        public static readonly IReadOnlyList<string> CadExtensions = CadFileExtensions.All;

        // MIME type → the format it names, across the formats and their alternate spellings.
        private static readonly IReadOnlyDictionary<string, AttachmentMediaType> ByMimeType = BuildByMimeType();

        // Extension → the format it names, for a file reported with no or the wrong MIME type.
        private static readonly IReadOnlyDictionary<string, AttachmentMediaType> ByExtension = BuildByExtension();

        // Format name → the format.
        private static readonly IReadOnlyDictionary<string, AttachmentMediaType> ByFormat =
            All.ToDictionary(m => m.Format, m => m, StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// These sets compare ignoring case, so ".SLDPRT" and ".sldprt" both count as CAD.
        /// </summary>
        private static readonly HashSet<string> CadExtensionSet = new(CadExtensions, StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> DrawingExtensionSet = new(DrawingExtensions, StringComparer.OrdinalIgnoreCase);

        /// <summary>The formats of one size class.</summary>
        public static IEnumerable<AttachmentMediaType> OfSizeClass(AttachmentSizeClass sizeClass) =>
            All.Where(m => m.SizeClass == sizeClass);

        /// <summary>The MIME types in one size class, every alternate included.</summary>
        public static IEnumerable<string> MimeTypesOfSizeClass(AttachmentSizeClass sizeClass) =>
            OfSizeClass(sizeClass).SelectMany(m => new[] { m.MimeType }.Concat(m.AlternateMimeTypes));

        /// <summary>Whether a MIME type names one of the accepted formats (parameters ignored, case-insensitive).</summary>
        public static bool TryFromMimeType(string? mimeType, out AttachmentMediaType media) =>
            ByMimeType.TryGetValue(NormalizeMimeType(mimeType), out media!);

        /// <summary>Whether a format name names one of the accepted formats (trimmed, case-insensitive).</summary>
        public static bool TryFromFormat(string? format, out AttachmentMediaType media) =>
            ByFormat.TryGetValue((format ?? string.Empty).Trim(), out media!);

        /// <summary>
        /// Whether a file name's extension names one of the accepted formats (case-insensitive),
        /// for files that arrive without a usable MIME type.
        /// </summary>
        public static bool TryFromFileName(string? fileName, out AttachmentMediaType media) =>
            ByExtension.TryGetValue(ExtensionOf(fileName), out media!);

        /// <summary>Resolves a format by MIME type first, then by file name.</summary>
        public static bool TryResolve(string? mimeType, string? fileName, out AttachmentMediaType media) =>
            TryFromMimeType(mimeType, out media) || TryFromFileName(fileName, out media);

        /// <summary>
        /// Only the final extension counts: "part.sldprt.bak" yields ".bak" and is not CAD.
        /// </summary>
        public static bool IsCad(string fileName) => CadExtensionSet.Contains(ExtensionOf(fileName));

        /// <summary>True for the drawing family alone — drawings, drawing templates and sheet formats.</summary>
        public static bool IsDrawing(string fileName) => DrawingExtensionSet.Contains(ExtensionOf(fileName));

        /// <summary>
        /// Accepted attachment formats win over CAD: a name that resolves by MIME type or extension
        /// takes that format's class, and the Cad class applies only to names that resolve to
        /// nothing. Anything else falls back to the document limit, 4.5 MB.
        /// </summary>
        public static AttachmentSizeClass SizeClassOf(string? mimeType, string? fileName) =>
            TryResolve(mimeType, fileName, out var media)
                ? media.SizeClass
                : IsCad(fileName!) ? AttachmentSizeClass.Cad : AttachmentSizeClass.Document;

        /// <summary>
        /// Parameters such as "; charset=utf-8" are dropped and both sides trimmed, so " text/plain
        /// ; charset=utf-8" becomes "text/plain". Null and blank input give an empty string, which
        /// no format maps to.
        /// </summary>
        public static string NormalizeMimeType(string? mimeType)
        {
            var value = (mimeType ?? string.Empty).Trim();
            var semicolon = value.IndexOf(';');
            return (semicolon < 0 ? value : value[..semicolon]).Trim();
        }

        /// <summary>
        /// Returns the last extension with its dot, or an empty string for null, blank or
        /// extension-less names.
        /// </summary>
        public static string ExtensionOf(string? fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return string.Empty;
            }

            // The ArgumentException branch turns a path that Path.GetExtension rejects into "no
            // extension" instead of an exception.
            try
            {
                return Path.GetExtension(fileName) ?? string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A file name carrying its format's extension — appended when none of the format's
        /// extensions ends the name; an empty name becomes "document" plus the extension.
        /// </summary>
        public static string WithExtension(string? fileName, AttachmentMediaType media)
        {
            // Trimming first means a whitespace-only name is treated as empty.
            var name = (fileName ?? string.Empty).Trim();
            if (name.Length == 0)
            {
                return "document" + media.Extension;
            }

            // Any of the format's extensions counts, so "photo.JPEG" stays as it is for jpeg,
            // while "notes" becomes "notes.txt". Only the first extension is ever appended.
            return media.Extensions.Any(e => name.EndsWith(e, StringComparison.OrdinalIgnoreCase))
                ? name
                : name + media.Extension;
        }

        /// <summary>
        /// Keys compare ignoring case. Later entries overwrite earlier ones, so if two formats
        /// shared a MIME type the one listed last in All would win.
        /// </summary>
        private static Dictionary<string, AttachmentMediaType> BuildByMimeType()
        {
            var byMimeType = new Dictionary<string, AttachmentMediaType>(StringComparer.OrdinalIgnoreCase);
            foreach (var media in All)
            {
                // Each format's primary MIME type and its alternates all map to the same format,
                // so "image/jpg" resolves to jpeg.
                byMimeType[media.MimeType] = media;
                foreach (var alternate in media.AlternateMimeTypes)
                {
                    byMimeType[alternate] = media;
                }
            }

            return byMimeType;
        }

        /// <summary>
        /// As with MIME types, a repeated extension would resolve to the format listed last.
        /// </summary>
        private static Dictionary<string, AttachmentMediaType> BuildByExtension()
        {
            var byExtension = new Dictionary<string, AttachmentMediaType>(StringComparer.OrdinalIgnoreCase);
            foreach (var media in All)
            {
                foreach (var extension in media.Extensions)
                {
                    byExtension[extension] = media;
                }
            }

            return byExtension;
        }
    }
}
