using System;
using System.IO;

namespace Vellafen.Drawings.Execution
{
    /// <summary>
    /// The one owner of where a drawing is written: same directory as the model,
    /// same BASE NAME, .SLDDRW.
    ///
    /// Pure rule, no SolidWorks session — callers pass the model path and get
    /// the path to save to.
    /// </summary>
    public sealed class DrawingSavePathBuilder
    {
        /// <summary>
        /// The model's own slot: same directory, same base name, .SLDDRW. Caller
        /// creates the directory and saves there.
        /// </summary>
        public string Build(string modelPath)
        {
            // Every caller goes through this method, so the save location has a single rule.
            return RealNamePath(modelPath);
        }

        /// <summary>
        /// Same-directory real-name path: <c>dir\&lt;base&gt;.SLDDRW</c>.
        /// </summary>
        public static string RealNamePath(string modelPath)
        {
            if (string.IsNullOrWhiteSpace(modelPath))
                throw new ArgumentException("model path is required", nameof(modelPath));

            // A bare file name has no directory, so the result stays a relative name such as
            // "part.SLDDRW".
            var dir = Path.GetDirectoryName(modelPath) ?? "";
            var baseName = Path.GetFileNameWithoutExtension(modelPath);
            // The extension is replaced, so "C:\m\bracket.SLDPRT" gives "C:\m\bracket.SLDDRW".
            return Path.Combine(dir, baseName + ".SLDDRW");
        }
    }
}
