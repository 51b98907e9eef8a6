using System.Collections.Generic;
using System.Linq;

namespace Vellafen.AddIn.Core.Registry
{
    /// <summary>
    /// In-memory catalogue of SolidWorks tool definitions: a snapshot of <see cref="RegistryLoader"/> plus a read API
    /// (lookup by id, filter by doc type, match a method name).
    /// </summary>
    /// <remarks>
    /// One immutable snapshot for the lifetime of a registry instance. <see cref="Shipped"/> is the process-wide copy,
    /// loaded lazily on first use.
    /// </remarks>
    public class ToolRegistry
    {
        public const string AnyDocType = "Any";

        /// <summary>
        /// Lazy gives thread-safe single construction; the loader runs on first access to Shipped,
        /// not at type load.
        /// </summary>
        private static readonly System.Lazy<ToolRegistry> Installed = new System.Lazy<ToolRegistry>(() => new ToolRegistry(new RegistryLoader()));

        private readonly IReadOnlyList<ToolDefinition> _tools;

        /// <summary>The snapshot shipped with this plugin build, loaded once per process.</summary>
        public static ToolRegistry Shipped => Installed.Value;

        public ToolRegistry(RegistryLoader loader)
        {
            _tools = loader.LoadAllTools();
        }

        /// <summary>
        /// Each call copies the snapshot, so callers may change the returned list without affecting
        /// the registry.
        /// </summary>
        public List<ToolDefinition> GetAllTools() => new(_tools);

        /// <summary>
        /// Returns the first tool with an exact, case-sensitive id match when ids repeat, and null
        /// when there is none.
        /// </summary>
        public ToolDefinition GetTool(string toolId) => GetAllTools().FirstOrDefault(t => t.ToolId == toolId);

        /// <summary>Tools usable on <paramref name="docType"/>, including tools that declare <see cref="AnyDocType"/>.</summary>
        public List<ToolDefinition> GetToolsByDocType(string docType) =>
            GetAllTools().Where(t =>
            {
                var docTypes = t.SolidWorks?.DocTypes;
                // Tools with null DocTypes never match, not even for AnyDocType. Both comparisons
                // are case-sensitive.
                return docTypes != null && (docTypes.Contains(docType) || docTypes.Contains(AnyDocType));
            }).ToList();

        /// <summary>
        /// Finds the tool whose SolidWorks method name matches <paramref name="methodName"/> (case-insensitive), preferring a match on
        /// the leaf of the canonical method (e.g. <c>FeatureCut4</c> in <c>FeatureManager.FeatureCut4</c>) and falling back to
        /// any canonical method that ends in <c>.&lt;methodName&gt;</c>.
        /// </summary>
        public ToolDefinition FindToolByApiMethod(string methodName)
        {
            if (string.IsNullOrWhiteSpace(methodName))
                return null;

            // The pairs are materialised once because they are walked twice, by two passes in a
            // fixed order.
            var canonicalMethods = CanonicalMethods(GetAllTools()).ToList();
            // The leaf pass runs first, so an exact leaf match beats an earlier tool that only
            // ends in the name. Within each pass, list order decides.
            foreach (var (t, cm) in canonicalMethods)
            {
                if (LeafMethodName(cm).Equals(methodName, System.StringComparison.OrdinalIgnoreCase))
                    return t;
            }
            foreach (var (t, cm) in canonicalMethods)
            {
                // This catches canonical methods whose leaf holds more after a space. For example,
                // "A.Foo (x)" has leaf "Foo", but this pass still needs the text to end in ".Foo".
                if (cm.EndsWith("." + methodName, System.StringComparison.OrdinalIgnoreCase))
                    return t;
            }

            return null;
        }

        /// <summary>
        /// Last segment of a (possibly dotted) method name, cut at the first space — <c>FeatureManager.FeatureCut4</c> → <c>FeatureCut4</c>.
        /// </summary>
        internal static string LeafMethodName(string canonicalMethod)
        {
            var dot = canonicalMethod.LastIndexOf('.');
            var leaf = dot >= 0 ? canonicalMethod[(dot + 1)..] : canonicalMethod;
            // Anything after the first space, such as a parameter note, is dropped: "X.Cut4
            // (legacy)" → "Cut4".
            var sp = leaf.IndexOf(' ');
            return (sp >= 0 ? leaf[..sp] : leaf).Trim();
        }

        /// <summary>Pairs each tool with its canonical method, skipping blank ones.</summary>
        private static IEnumerable<(ToolDefinition Tool, string CanonicalMethod)> CanonicalMethods(IEnumerable<ToolDefinition> tools)
        {
            foreach (var t in tools)
            {
                var cm = t.Api?.CanonicalMethod;
                if (string.IsNullOrWhiteSpace(cm)) continue;
                yield return (t, cm);
            }
        }
    }
}
