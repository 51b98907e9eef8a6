using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Vellafen.FeatureEngine.DesignReasoning;

namespace Vellafen.AddIn.Core.DynamicContext
{
    /// <summary>
    /// Looks up a named engineering table the application already carries:
    /// the whole table when no key is given, or one row by key.
    ///
    /// Local — no network, so the answer comes back even when a web search
    /// failed. The result names the table's units and source.
    /// </summary>
    public static class EngineeringTableProbe
    {
        public static string Lookup(IReadOnlyDictionary<string, object> input)
        {
            var name = ToolInputReader.GetString(input, "table")?.Trim() ?? "";
            // An unknown or blank table name returns the list of available names, so the caller
            // can retry without a second lookup.
            if (!EngineeringTables.TryGet(name, out var table))
                return JsonSerializer.Serialize(new
                {
                    error = $"There is no engineering table called '{name}'.",
                    available = EngineeringTables.Names,
                });

            var key = ToolInputReader.GetString(input, "key")?.Trim();
            // A blank key means the whole table, not an error.
            if (string.IsNullOrEmpty(key))
                return JsonSerializer.Serialize(new
                {
                    table = table.Name,
                    units = table.Units,
                    source = table.Source,
                    rows = table.Rows.Select(Row).ToList(),
                });

            // Keys are compared case-insensitively, so "m8" finds "M8"; when several rows share a
            // key, the first one wins.
            var row = table.Rows.FirstOrDefault(r =>
                string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase));
            // A miss lists every valid key together with a hint, so the model can choose a key
            // instead of guessing again.
            if (row == null)
                return JsonSerializer.Serialize(new
                {
                    error = $"'{key}' is not a row in {table.Name}.",
                    table = table.Name,
                    keys = table.Rows.Select(r => r.Key).ToList(),
                    hint = "Pick one of the keys above, or web_search the standard "
                         + "for a size this table does not carry.",
                });

            return JsonSerializer.Serialize(new
            {
                table = table.Name,
                units = table.Units,
                source = table.Source,
                row = Row(row),
            });
        }

        /// <summary>
        /// "key" is written first, but a value field also named "key" overwrites it, because later
        /// assignments win.
        /// </summary>
        private static Dictionary<string, object> Row(TableRow row)
        {
            var fields = new Dictionary<string, object> { ["key"] = row.Key };
            foreach (var field in row.Values)
                fields[field.Key] = field.Value;
            return fields;
        }
    }
}
