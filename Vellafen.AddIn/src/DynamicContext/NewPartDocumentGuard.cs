using System;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Refuses a request for a new part document made while a Part is already active and that
/// part still carries no geometry: the agent should build into the existing part instead of
/// spawning another empty one.
/// </summary>
internal static class NewPartDocumentGuard
{
    /// <summary>
    /// Body types worth probing: solid and surface bodies together. Either one existing means
    /// the part is not blank.
    /// </summary>
    private static readonly swBodyType_e[] BuiltBodyTypes =
    {
        swBodyType_e.swSolidBody,
        swBodyType_e.swSheetBody
    };

    /// <summary>
    /// True when <paramref name="document"/> is a part that carries NO body of either type.
    /// A null document, a non-part document, or a probe that throws all read as
    /// "carries geometry".
    /// </summary>
    internal static bool CarriesNoGeometry(IModelDoc2? document)
    {
        // A null document or one that is not a part fails this pattern match, so the guard only
        // ever refuses on top of an active part.
        if (document is not IPartDoc part) return false;
        try
        {
            foreach (var type in BuiltBodyTypes)
            {
                // Solid bodies are probed before sheet bodies, and the first non-empty array ends
                // the probe; a null or empty result moves on to the next type.
                if (part.GetBodies2((int)type, false) is object[] bodies && bodies.Length > 0)
                    return false;
            }
        }
        catch
        {
            // Any failure from the API reads as "has geometry", so a probe error never blocks
            // document creation.
            return false; // can't tell — don't refuse a call we can't prove is wasteful.
        }
        // Reached only when both body types came back null or empty, which is what counts as a
        // blank part.
        return true;
    }

    /// <summary>
    /// The structured refusal as a tool-result JSON string, or null when the call is legitimate
    /// (not a part request / explicit separate-part request / active document is not a part /
    /// the active part carries geometry) and must pass through. Setting
    /// VELLAFEN_NEWDOC_GUARD forces the refusal regardless of geometry.
    /// </summary>
    internal static string? RefusalFor(
        IModelDoc2? activeDocument,
        string activeTitle,
        int activeType,
        bool isPart,
        bool createSeparatePart)
    {
        // The cheap argument checks run before the environment read and the geometry probe, so
        // calls for assemblies, drawings or explicit separate parts never touch the part at all.
        if (!isPart || createSeparatePart || activeType != (int)swDocumentTypes_e.swDocPART)
            return null;
        var force = EnvFlags.IsTruthy(Environment.GetEnvironmentVariable("VELLAFEN_NEWDOC_GUARD"));
        // The force switch only skips the geometry test; it never overrides the checks above, so
        // an explicit separate-part request still passes.
        if (!CarriesNoGeometry(activeDocument) && !force)
            return null;
        // The refusal comes back as a failed tool result rather than an exception, so the agent
        // can read the details text and retry with createSeparatePart=true.
        return JsonSerializer.Serialize(new
        {
            success = false,
            error = "precondition_failed",
            activeDocument = activeTitle,
            details = $"A Part document ('{activeTitle}') is already active. Build into it rather " +
                      "than starting a new one. If a SEPARATE part is genuinely required (a second " +
                      "component for an assembly), call create_new_document again with " +
                      "createSeparatePart=true."
        });
    }
}
