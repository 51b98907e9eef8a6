/*
 * Four attachment categories; Unsupported is first, so it is the default value.
 */
using System.Collections.Concurrent;

namespace Vellafen.AddIn.Core.Bridge;

public enum AttachmentKind
{
    Unsupported,
    Image,
    Document,
    SolidWorksDrawing,
}
