using System.Collections.Generic;
using System.Linq;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.Drawings.Contracts;
using Newtonsoft.Json.Linq;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>
/// The tables a reference taught that this drawing will not have.
///
/// Each entry names what was left out in English, and carries the kind, the reason and the table's title as data for a
/// later locale.
/// </summary>
internal static class ReferenceTablesSaid
{
    /// <summary>One translated entry per table the reference said was there and this drawing will not have — per table, never one for the lot.</summary>
    public static IEnumerable<LocalizedText> Of(IReadOnlyList<TableLeftOut> leftOut) =>
        leftOut.Select(table => new LocalizedText(
            "drawings.referenceTableLeftOut",
            $"Left out your reference’s {table.English}.",
            Params(table)));

    /// <summary>
    /// The label is added only for a non-empty title; a null or empty title leaves the key out
    /// entirely, not set to empty.
    /// </summary>
    private static JObject Params(TableLeftOut table)
    {
        var parameters = new JObject { ["kind"] = table.Table, ["reason"] = table.Reason };
        if (table.Title is { Length: > 0 } title)
        {
            parameters["label"] = title;
        }
        return parameters;
    }
}
