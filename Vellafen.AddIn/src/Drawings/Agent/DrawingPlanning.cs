using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Journal;
using Vellafen.Drawings.Planning;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>One planning run: the writes it drew, and the seam that drew them.</summary>
internal sealed record DrawingPlanning(IDrawingSubsystem Subsystem, DrawingPlanResult Planned);
