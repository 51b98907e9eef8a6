using System;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;

namespace Vellafen.Drawings.Planning;

public sealed class TemplateResolverInput
{
    /// <summary>
    /// One of the drafting choices (<see cref="DrawingTemplateChoices"/>) — the sheet the
    /// declaration was asked to land on; the learned sheet when the declaration carried no
    /// recognisable one.
    /// </summary>
    public string Choice { get; init; } = "learned";
    public string CustomerTemplatePath { get; init; }
    public string CustomerTemplateArtifactId { get; init; }
    public string GenericTemplatePath { get; init; }

    /// <summary>
    /// The title block name the references' catalogue rows carry, or <c>null</c> when nothing
    /// was observed. A difference from the sheet in use is said in the resolution note.
    /// </summary>
    public string ObservedTemplateName { get; init; }
}

public sealed class TemplateResolution
{
    public string Choice { get; init; } = "learned";
    public string TemplatePath { get; init; }
    public string TemplateSource { get; init; } = "vellafen_generic_fallback";
    public string ArtifactId { get; init; }
    public bool RequiresHumanReview { get; init; }
    public string Note { get; init; }

    /// <summary>
    /// Whether the references supply the sheet format — false only when the choice outranks
    /// the references' own format (<see cref="DrawingTemplateChoices.OutranksTheReferences"/>).
    /// </summary>
    public bool KeepsTheReferencesFormat => !DrawingTemplateChoices.OutranksTheReferences(Choice);

    /// <summary>
    /// Whether what was chosen holds its own sheet, by its choice, source and path.
    /// </summary>
    public bool HoldsItsOwnSheet => TemplateTier.HoldsItsOwnSheet(Choice, TemplateSource, TemplatePath);
}

public sealed class TemplateResolver
{
    private readonly Func<string, bool> _fileExists;

    public TemplateResolver(Func<string, bool> fileExists = null)
    {
        // Tests can pass their own existence check; otherwise the real file system is asked.
        _fileExists = fileExists ?? System.IO.File.Exists;
    }

    public TemplateResolution Resolve(TemplateResolverInput input)
    {
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // An uploaded path that resolves wins over the choice passed in, whatever that choice is.
        if (Exists(input.CustomerTemplatePath))
        {
            return new TemplateResolution
            {
                Choice = "artifact",
                TemplateSource = "customer_template",
                TemplatePath = input.CustomerTemplatePath,
                ArtifactId = input.CustomerTemplateArtifactId,
                // An uploaded file that resolves is used as it is; a sheet format that differs
                // from the references' is only said in the note.
                RequiresHumanReview = false,
                Note = DifferentFormatNote(input.ObservedTemplateName, input.CustomerTemplatePath),
            };
        }

        // Otherwise the generic template, or the host's default where none is available; a
        // references' format that has not been uploaded is said in the note.
        return new TemplateResolution
        {
            Choice = input.Choice == "default" ? "default" : "learned",
            TemplateSource = "vellafen_generic_fallback",
            TemplatePath = Exists(input.GenericTemplatePath) ? input.GenericTemplatePath : null,
            RequiresHumanReview = false,
            Note = Join(
                MissingFormatNote(input.ObservedTemplateName),
                Exists(input.GenericTemplatePath)
                    ? "The VELLAFEN drawing template is in use — output emulates the learned standard as closely as possible, but it is not the customer's own sheet format."
                    : "No template asset available — executor will use the host default drawing template (swDefaultTemplateDrawing) with learned-standard emulation."),
        };
    }

    private static string Join(params string[] notes)
    {
        var present = Array.FindAll(notes, note => !string.IsNullOrWhiteSpace(note));
        // Blank notes are dropped, so no note at all comes back as null rather than an empty
        // string.
        return present.Length == 0 ? null : string.Join(" ", present);
    }

    /// <summary>
    /// The note said when the references ride a sheet format that has not been uploaded, so
    /// the generic sheet's border and title block are not the company's; <c>null</c> when no
    /// format was observed.
    /// </summary>
    private static string MissingFormatNote(string observedTemplateName)
    {
        string differs = TemplateSelectionPolicy.NameKey(observedTemplateName);
        if (differs is null)
        {
            return null;
        }

        return $"The references are drawn on sheet format '{differs}', which has not been uploaded — this sheet uses a generic format, so its border and title block will not be the company's. Upload '{differs}' to close this.";
    }

    /// <summary>
    /// The note said when the customer's own sheet was uploaded but the references ride a
    /// different format, compared by <see cref="TemplateSelectionPolicy.SameTemplate"/>.
    /// </summary>
    private static string DifferentFormatNote(string observedTemplateName, string templatePath)
    {
        string differs = TemplateSelectionPolicy.NameKey(observedTemplateName);
        if (differs is null || TemplateSelectionPolicy.SameTemplate(observedTemplateName, templatePath))
        {
            return null;
        }

        // The upload's name is shown through the same key used for the comparison, so both names
        // read alike.
        return $"This sheet uses format '{TemplateSelectionPolicy.NameKey(templatePath)}'; the references are "
            + $"drawn on '{differs}'.";
    }

    /// <summary>
    /// Blank paths are treated as missing without asking the file check.
    /// </summary>
    private bool Exists(string path) => !string.IsNullOrWhiteSpace(path) && _fileExists(path);
}
