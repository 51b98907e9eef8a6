using System.Collections.Concurrent;
using Vellafen.AddIn.Core.Drawings.Toolbox;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.FeatureEngine.Context;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Toolbox;

/// <summary>
/// What one drawing generation holds while it runs: the journal its dispatches
/// record into and, when there is one, the guard over its document.
/// </summary>
public sealed record DrawingRun(OpJournal Journal, DocumentGuard? Guard);
