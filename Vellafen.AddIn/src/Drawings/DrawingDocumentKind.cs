/*
 * Maps between SolidWorks document type numbers, file paths and the kind strings "part",
 * "assembly" and "drawing"; extensions are read through DrawingDocumentKinds.OfFile, and the
 * reverse lookups return null for kinds they do not cover.
 */
using Vellafen.Drawings.Contracts;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings
{
    /// <summary>
    /// The kinds of SolidWorks document, by document type and by file extension.
    /// </summary>
    public static class DrawingDocumentKind
    {
        public const string Part = "part";
        public const string Assembly = "assembly";
        public const string Drawing = "drawing";
        public const string PartExtension = ".sldprt";
        public const string AssemblyExtension = ".sldasm";

        public static string FromDocumentType(int documentType)
        {
            switch (documentType)
            {
                case (int)swDocumentTypes_e.swDocPART:
                    return Part;
                case (int)swDocumentTypes_e.swDocASSEMBLY:
                    return Assembly;
                case (int)swDocumentTypes_e.swDocDRAWING:
                    return Drawing;
                default:
                    // Any other document type number has no kind here.
                    return null;
            }
        }

        /// <summary>
        /// Callers compare this result with the constants above, so those strings must match what
        /// DrawingDocumentKinds.OfFile returns.
        /// </summary>
        public static string FromFileExtension(string path) => DrawingDocumentKinds.OfFile(path);

        public static bool IsAssembly(string path) => FromFileExtension(path) == Assembly;

        /// <summary>
        /// Only parts and assemblies count as models: a drawing path gives null here and is
        /// answered by DrawingDocumentType instead.
        /// </summary>
        public static int? ModelDocumentType(string path)
        {
            switch (FromFileExtension(path))
            {
                case Part:
                    return (int)swDocumentTypes_e.swDocPART;
                case Assembly:
                    return (int)swDocumentTypes_e.swDocASSEMBLY;
                default:
                    return null;
            }
        }

        public static int? DrawingDocumentType(string path)
        {
            if (FromFileExtension(path) != Drawing)
                return null;

            return (int)swDocumentTypes_e.swDocDRAWING;
        }
    }
}
