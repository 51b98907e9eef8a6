using System;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Session;

namespace Vellafen.Drawings.Planning;

/// <summary>
/// Decides which input reaches <see cref="TemplateResolver"/>: a session's chat choice
/// outranks the request's own drafting choice and downloaded artifact.
/// </summary>
public static class TemplateSelectionPolicy
{
    /// <summary>
    /// The bare name a critique, log or chat line says in place of a template path — the
    /// supplied text of the file name without its extension, else the trimmed input;
    /// <c>null</c> when the input is blank.
    /// </summary>
    public static string NameKey(string template)
    {
        if (!string.IsNullOrWhiteSpace(template))
        {
            // A name whose file part supplies no text falls back to the whole trimmed input.
            return Supplied.Text(System.IO.Path.GetFileNameWithoutExtension(template.Trim()))
                ?? template.Trim();
        }

        return null;
    }

    /// <summary>
    /// Whether two names spell the same template, ignoring case.
    /// </summary>
    public static bool SameTemplate(string left, string right)
    {
        string a = NameKey(left);
        // Two blank names are never the same template.
        return a is not null && string.Equals(a, NameKey(right), StringComparison.OrdinalIgnoreCase);
    }

    public static TemplateResolverInput Build(
        DrawingChatScope chat,
        string choice,
        string downloadedArtifactPath,
        string downloadedArtifactId,
        DrawingTemplateLocator.LocatedTemplates located,
        string observedTemplateName = null)
    {
        // Session chat is the strongest signal and stands alone.
        if (chat is not null)
        {
            // An upload named in chat goes in with no artifact id, and the request's downloaded
            // artifact is ignored.
            return Chosen(
                chat.TemplatePath is null ? "learned" : "artifact",
                chat.TemplatePath, uploadId: null, located, observedTemplateName);
        }

        // An unrecognised drafting choice falls back to the learned sheet.
        return Chosen(
            DrawingTemplateChoices.Parse(choice) ?? "learned",
            downloadedArtifactPath, downloadedArtifactId, located, observedTemplateName);
    }

    /// <summary>
    /// What was chosen, offered to the resolver as what it is: an upload as
    /// <see cref="TemplateResolverInput.CustomerTemplatePath"/>, every choice with the generic
    /// template behind it.
    /// </summary>
    private static TemplateResolverInput Chosen(
        string choice, string uploadPath, string uploadId,
        DrawingTemplateLocator.LocatedTemplates located, string observedTemplateName)
    {
        // The generic template is offered behind every choice, so the located templates are
        // required even when an upload is given.
        ArgumentNullException.ThrowIfNull(located);

        // Only an uploaded file resolves as this session's template.
        bool upload = choice == "artifact";
        // A non-upload choice drops the given path and id, so only an upload can reach the
        // resolver's customer branch.
        return new TemplateResolverInput
        {
            Choice = choice,
            CustomerTemplatePath = upload ? uploadPath : null,
            CustomerTemplateArtifactId = upload ? uploadId : null,
            GenericTemplatePath = located.GenericTemplatePath,
            ObservedTemplateName = observedTemplateName,
        };
    }
}
