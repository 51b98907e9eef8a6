/*
 * Builds the four tool specs the drawing agent is offered: query, op lookup, run and undo, each
 * with a description for the model and a JSON schema. Only the run tool's schema depends on the
 * offer, through the statement schema derived from it. Every schema then passes through strict
 * closing before it is exposed.
 */
using System.Text.Json.Nodes;
using Vellafen.Drawings.Agent;
using Vellafen.Drawings.Contracts.Agent;
using Vellafen.Shared;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// The drawing agent's tool advertisement: query, op lookup, run and undo, each with its schema.
    /// </summary>
    internal static class DrawingsAgentTools
    {
        /// <summary>
        /// Tells the model that handles returned by cad_query are the names cad_run statements
        /// take, which links the two tools.
        /// </summary>
        private const string QueryUse =
            "Read the open drawing, the model or the company standard as compact text. Views, notes, "
            + "dimensions and entities come back named by the handles cad_run statements take.";

        private const string OpsUse =
            "Show the full signature, use and example of ops the op index lists.";

        private const string RunUse =
            "Run one group of op statements on the open drawing as one change the user can undo, then "
            + "read the drawing back and answer with the verdict: proven, not observed, also changed, "
            + "and what a tool warned.";

        private const string UndoUse = "Put the drawing back as it was before a cad_run group.";

        /// <summary>
        /// Returns a new list on each call in a fixed order: query, ops, run, undo.
        /// </summary>
        public static List<ModelToolSpec> For(DrawingsAgentOffer offer)
        {
            return new List<ModelToolSpec>
            {
                Tool("cad_query", QueryUse, DrawingsAgentToolSchemas.Query()),
                Tool("cad_ops", OpsUse, DrawingsAgentToolSchemas.Ops()),
                Tool("cad_run", RunUse, DrawingsAgentToolSchemas.Run(OfferedStatement.Schema(offer))),
                Tool("cad_undo", UndoUse, DrawingsAgentToolSchemas.Undo()),
            };
        }

        private static ModelToolSpec Tool(string name, string use, JsonObject schema)
        {
            // The name, description and schema are all the spec carries.
            return new ModelToolSpec
            {
                Name = name,
                Description = use,
                // The tool's object arguments are closed to fields the schema does not declare.
                Schema = StrictToolSchema.WithBranchesClosed(schema),
            };
        }
    }
}
