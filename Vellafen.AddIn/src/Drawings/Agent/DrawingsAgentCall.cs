using System.ComponentModel;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services.Extraction;
using SolidWorks.Interop.sldworks;

namespace Vellafen.AddIn.Core.Drawings.Agent;

/// <summary>What one tool call carries to reach the background thread.</summary>
internal sealed record DrawingsAgentCall(BridgeEnvelope Envelope, IWebViewBridge Bridge, ISldWorks SwApp,
                                          FeatureTreeExtractor Extractor, ISynchronizeInvoke UiTarget,
                                          ChatDrawing Chat, string ModelId);
