/*
 * Reads the active SolidWorks document into a kind and display name, returning None when no model
 * is active or its type maps to no kind.
 */
using System.IO;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings
{
    internal sealed record ActiveDocument(string? Kind, string? Name)
    {
        public static readonly ActiveDocument None = new(null, null);

        public static ActiveDocument Of(ISldWorks swApp)
        {
            if (swApp.ActiveDoc is not IModelDoc2 doc) return None;
            var kind = DrawingDocumentKind.FromDocumentType(doc.GetType());
            if (kind == null) return None;

            var path = doc.GetPathName();
            // A blank path falls back to the document title.
            return new ActiveDocument(kind, string.IsNullOrWhiteSpace(path) ? doc.GetTitle() : Path.GetFileName(path));
        }
    }
}
