using System.Collections.Generic;
using SolidWorks.Interop.sldworks;
using Vellafen.Drawings.Contracts.Ddm;

namespace Vellafen.Drawings.Reference;

/// <summary>
/// Reads what an annotation's leaders are attached to: the attachments and their one-line
/// status, as an attached symbol records them.
/// </summary>
public delegate (List<DdmAttachment> Attachments, string AttachmentStatus) AttachmentResolver(IAnnotation? annotation);
