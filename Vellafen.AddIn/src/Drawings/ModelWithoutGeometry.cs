using System.Runtime.InteropServices;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Model;

namespace Vellafen.AddIn.Core.Drawings;

/// <summary>A model whose document shows no geometry of its own: a part that carries none, or an
/// assembly none of whose components shows any.</summary>
internal static class ModelWithoutGeometry
{
    /// <summary>False: every level of the assembly is read, so a sub-assembly's own components are
    /// seen.</summary>
    private const bool TopLevelOnly = false;

    /// <summary>True when the part carries no geometry, or when no component of the assembly
    /// shows any; false for any other document.</summary>
    internal static bool Is(SolidWorks.Interop.sldworks.IModelDoc2 document) => document switch
    {
        SolidWorks.Interop.sldworks.IPartDoc => DynamicContext.NewPartDocumentGuard.CarriesNoGeometry(document),
        SolidWorks.Interop.sldworks.IAssemblyDoc assembly => NoComponentShowsGeometry(assembly),
        _ => false,
    };

    /// <summary>True when no component of the assembly shows geometry. A failure to read the list
    /// means the absence cannot be seen, so the assembly is not refused for it.</summary>
    private static bool NoComponentShowsGeometry(SolidWorks.Interop.sldworks.IAssemblyDoc assembly)
    {
        try
        {
            // A null or non-array result counts as no components, and All over an empty list is
            // true, so an assembly with none is treated as showing no geometry.
            return (assembly.GetComponents(TopLevelOnly) as object[] ?? Array.Empty<object>())
                .OfType<SolidWorks.Interop.sldworks.IComponent2>()
                .Select(ModelGeometryIndexReader.ReadComponent)
                .OfType<IndexedComponent>()
                .All(MissingParts.ShowsNoGeometry);
        }
        catch (COMException exception)
        {
            // Returning false lets the drawing proceed instead of refusing on an unreadable list.
            Logger.Warn($"[Drawings] the components of the assembly could not be read, so it is drawn as it is: {exception.Message}");
            return false;
        }
    }
}
