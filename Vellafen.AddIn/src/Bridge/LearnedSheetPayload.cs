using Vellafen.Drawings.Reference;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>The learned rules' sheet pages as a JSON array for the bridge channel the editor sheet selector reads, shared by every place that puts the file on screen so the selector shows one file the same way everywhere.</summary>
internal static class LearnedSheetPayload
{
    /// <summary>Each sheet as what the renderer's selector reads: the part type, its 1-based page in the drawing, and the drawing's page count.</summary>
    public static JArray Of(IReadOnlyList<LearnedSheetType> sheets) => new(sheets.Select(sheet => new JObject
    {
        ["partType"] = sheet.PartType,
        ["number"] = sheet.Sheet.Number,
        ["of"] = sheet.Sheet.Of
    }));
}
