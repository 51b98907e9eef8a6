/*
 * Event data that carries a changed SolidWorks document, its path (empty by default) and an
 * optional modification time.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;


namespace Vellafen.ContextPipeline.SolidWorksContextPipelineService.Models;

public sealed class DocumentChangedEventArgs : EventArgs
{
    public IModelDoc2 Document { get; set; }
    public string DocumentPath { get; set; } = "";
    public DateTime? ModifiedTime { get; set; }
}
