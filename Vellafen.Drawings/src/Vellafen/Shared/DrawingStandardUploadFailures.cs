using System.Collections.Generic;

namespace Vellafen.Shared;

/// <summary>
/// THE reasons the library refused to take a drawing file, as the slugs a failure is reported by.
/// </summary>
/// <remarks>
/// A refusal names a decision, not a network failure: nothing was stored, so retrying the identical file repeats it.
/// </remarks>
public static class DrawingStandardUploadFailures
{
    /// <summary>The file is larger than it is allowed to be.</summary>
    public const string FileTooLarge = "file_too_large";

    /// <summary>The file is in a format the ingest does not accept.</summary>
    public const string UnsupportedType = "unsupported_type";

    /// <summary>The request claimed no sign-in at all.</summary>
    public const string NotSignedIn = "not_signed_in";

    /// <summary>Signed in, but the caller's organization has not been granted this product.</summary>
    public const string NoAccess = "no_access";

    /// <summary>A retryable refusal, not an error: the server is rate limiting.</summary>
    public const string RateLimited = "rate_limited";

    /// <summary>The server failed on its side.</summary>
    public const string ServerError = "server_error";

    /// <summary>The client could not reach the server at all.</summary>
    public const string Network = "network";

    /// <summary>The file could not be read off disk to send it.</summary>
    public const string FileMissing = "file_missing";

    /// <summary>An ingest that would create a standard beyond the library's ceiling.</summary>
    public const string TooManyStandards = "too_many_standards";

    /// <summary>An ingest that would add a drawing past a standard's reference ceiling.</summary>
    public const string TooManyReferences = "too_many_references";

    /// <summary>An ingest that would push the company past its storage allowance.</summary>
    public const string QuotaExhausted = "quota_exhausted";

    /// <summary>The read of the file failed.</summary>
    public const string LearnFailed = "learn_failed";

    /// <summary>The read hit its complexity bounds.</summary>
    public const string LearnCut = "learn_cut";

    /// <summary>The read outran its time budget.</summary>
    public const string LearnTimedOut = "learn_timed_out";

    /// <summary>A PDF reference is too large.</summary>
    public const string PdfTooLarge = "pdf_too_large";

    /// <summary>The file is the default template already shipped.</summary>
    public const string TemplateAlreadyShipped = "template_already_shipped";

    /// <summary>SolidWorks was already showing a dialog, so the read backed off.</summary>
    public const string SolidWorksUnanswered = "solidworks_unanswered";

    /// <summary>Another extraction or learn pass holds SolidWorks.</summary>
    public const string SolidWorksBusy = "solidworks_busy";

    /// <summary>A reader work action did not finish.</summary>
    public const string ReadUnfinished = "read_unfinished";

    /// <summary>SolidWorks exported no image bytes.</summary>
    public const string SolidWorksOutOfGraphics = "solidworks_out_of_graphics";

    /// <summary>
    /// These slugs are the values a failure is reported and compared by, so renaming one changes
    /// what callers match.
    /// </summary>
    public const string ModelNotTyped = "model_not_typed";

    public const string NamesakeOpen = "namesake_open";

    public const string NeedsItsPart = "needs_its_part";

    public const string ModelWithoutDrawing = "model_without_drawing";

    public const string NoModelToPair = "no_model_to_pair";

    public const string PairNotSaved = "pair_not_saved";

    public const string EmptyFile = "empty_file";

    public const string SheetFormatAlone = "sheet_format_alone";

    public const string ModelIsAnotherType = "model_is_another_type";

    public const string NewerSolidWorks = "newer_solidworks";

    public const string SolidWorksNotReady = "solidworks_not_ready";

    public const string DrawingNotOpened = "drawing_not_opened";

    public const string DrawingUnsaved = "drawing_unsaved";

    public const string NothingRead = "nothing_read";

    public const string DrawingHasNoViews = "drawing_has_no_views";

    public const string ReferenceUnusable = "reference_unusable";

    public const string AssemblySheetsUnread = "assembly_sheets_unread";

    public const string MadeByVellafen = "made_by_vellafen";

    /// <summary>
    /// IsKnown and IsRefusal read separate sets, so a slug may be in one and not the other. For
    /// example, NamesakeOpen is a refusal only, and RateLimited is known only.
    /// </summary>
    public static bool IsKnown(string? reason) => reason is not null && Known.Contains(reason);

    /// <summary>
    /// True when the reason is a REFUSAL rather than a failure to reach the library.
    /// </summary>
    public static bool IsRefusal(string? reason) => reason is not null && Refused.Contains(reason);

    /// <summary>The reasons recognised as a known failure slug.</summary>
    private static readonly HashSet<string> Known = new(System.StringComparer.Ordinal)
    {
        FileTooLarge, UnsupportedType, NotSignedIn, NoAccess,
        RateLimited, ServerError, Network, FileMissing,
        TooManyStandards, TooManyReferences, QuotaExhausted,
        LearnFailed, LearnCut, LearnTimedOut, PdfTooLarge, TemplateAlreadyShipped,
        SolidWorksUnanswered,
        SolidWorksBusy, ReadUnfinished, SolidWorksOutOfGraphics,
        ModelNotTyped,
    };

    /// <summary>
    /// A refusal is a decision on this file, so retrying the identical file repeats it.
    /// RateLimited, ServerError and Network are not listed here.
    /// </summary>
    private static readonly HashSet<string> Refused = new(System.StringComparer.Ordinal)
    {
        FileTooLarge, TemplateAlreadyShipped,
        ModelNotTyped, NamesakeOpen, NeedsItsPart, ModelWithoutDrawing, NoModelToPair,
        EmptyFile, SheetFormatAlone, ModelIsAnotherType, NewerSolidWorks, SolidWorksNotReady,
        DrawingNotOpened, DrawingUnsaved, NothingRead, DrawingHasNoViews, ReferenceUnusable,
        AssemblySheetsUnread, MadeByVellafen,
    };

    /// <summary>The reason a non-2xx HTTP status is reported as.</summary>
    public static string ForStatusCode(int statusCode) => statusCode switch
    {
        413 => FileTooLarge,       // Payload Too Large
        409 => TooManyReferences,  // Conflict
        429 => RateLimited,        // Too Many Requests — retryable, not an error
        401 => NotSignedIn,        // Unauthorized
        403 => NoAccess,           // Forbidden
        400 => UnsupportedType,    // Bad Request
        _ => ServerError,          // any other status
    };
}
