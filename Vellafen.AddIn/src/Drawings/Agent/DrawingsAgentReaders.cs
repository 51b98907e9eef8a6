using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference;
using Vellafen.Drawings.Replica;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// Reads a drawing document from SolidWorks into the contract model of the drawing.
    /// </summary>
    internal delegate Vellafen.Drawings.Contracts.Ddm.DrawingDocumentModel DrawingModelReader(SolidWorks.Interop.sldworks.IModelDoc2 drawing, SolidWorks.Interop.sldworks.ISldWorks swApp);
    /// <summary>
    /// Captures the state of a drawing file at a path, so a later capture can be compared with it
    /// to see whether the file changed.
    /// </summary>
    internal delegate DrawingFileState DrawingFileFingerprint(string drawingPath);
    /// <summary>
    /// Renders what the model at a path is, for the drafting agent to read; empty when there is nothing to say.
    /// </summary>
    internal delegate string ModelFactsReader(SolidWorks.Interop.sldworks.ISldWorks swApp, string modelPath);
}
