/*
 * Builds the text prompt that accompanies four rendered views of a SolidWorks model. Only a
 * document type of "Assembly", compared case-insensitively after trimming, gets the assembly
 * wording, which asks about components and how they relate; every other type, including null or
 * "Drawing", gets the part wording. A blank name becomes "model", and other names are trimmed and
 * put in double quotes.
 */
using System;

namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Services.Processing
{
    /// <summary>
    /// Builds the text prompt sent alongside the 4-panel SolidWorks render to a vision model.
    /// </summary>
    public static class VisionPromptBuilder
    {
        public static string Build(string documentName, string documentType)
        {
            string name = string.IsNullOrWhiteSpace(documentName) ? "model" : documentName.Trim();
            // For example, " assembly " counts as an assembly, while null becomes "" and gets the
            // part prompt.
            bool isAssembly = string.Equals((documentType ?? "").Trim(), "Assembly", StringComparison.OrdinalIgnoreCase);
            if (isAssembly)
            {
                return
                    $"This is a SolidWorks CAD assembly named \"{name}\". You are given 4 images: front+back views, right+left views, top+bottom views, and an isometric view. " +
                    "Describe this assembly in technical detail: the overall structure, the major visible components or subassemblies, " +
                    "how the components relate spatially or mechanically, notable mating/alignment cues visible from the views, and the likely purpose.";
            }
            return
                $"This is a SolidWorks CAD part named \"{name}\". You are given 4 images: front+back views, right+left views, top+bottom views, and an isometric view. " +
                "Describe this part in technical detail: what it is, its geometry, features, and likely purpose.";
        }
    }
}
