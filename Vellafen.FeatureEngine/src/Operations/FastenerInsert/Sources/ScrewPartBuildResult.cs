using System.Text.Json;

namespace Vellafen.FeatureEngine.Operations.FastenerInsert.Sources
{
    // The result of building a screw part: the file produced, or why it could not be.
    public sealed record ScrewPartBuildResult(string? FilePath, string Reason)
    {
        /// <summary>
        /// A non-null FilePath marks success; Reason is kept in both cases so the receipt can
        /// record it.
        /// </summary>
        public static ScrewPartBuildResult Built(string filePath, string reason) => new(filePath, reason);
        /// <summary>
        /// Failed always leaves FilePath null.
        /// </summary>
        public static ScrewPartBuildResult Failed(string reason) => new(null, reason);
    }
}
