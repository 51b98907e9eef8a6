using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Feedback;
using Vellafen.AddIn.Core.Governance;
using Vellafen.AddIn.Core.MacroGeneration;
using Vellafen.AddIn.Core.Registry;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Core.Usage;
using Vellafen.AddIn.Core.WebSearch;
using Vellafen.AddIn.Utils;

namespace Vellafen.AddIn.Core.Bridge;

/// <summary>
/// The handler's own state: what its constructors take, what attaching SolidWorks and the context
/// pipeline sets, and the lazily built helpers its pieces share.
/// </summary>
public sealed partial class BridgeMessageHandler
{
    // Set by the constructors.
    private readonly IModelTurnClient? _bedrockChatClient;
    private readonly UserAuthService _authService;
    private readonly WebSearchClient? _webSearchClient;
    private readonly ProtectedPathTurnGate _protectedPaths;
    private readonly IHostUpdateGate? _hostUpdateGate;
    private readonly PendingApprovalTurns _approvalTurns;
    private readonly IUsageLimitSource _usageLimitClient;

    // Set once SolidWorks and the context pipeline are attached.
    private ContextPipelineManager? _contextPipelineManager;
    private MacroExecutor? _macroExecutor;
    private RegistryKnowledgeBase? _knowledgeBase;
    private MacroRunnerService? _macroRunnerService;
    private ExecutionLogger? _executionLogger;

    /// <summary>The signed-in user the held state belongs to; null when signed out.</summary>
    private string? _stateOwner;

    /// <summary>1 while a title backfill runs, changed only through Interlocked.</summary>
    private int _titleBackfillRunning;

    // Built on first use.
    private ActiveDrawingStandardCache? _activeStandardCache;
    private ReferenceTypeSettlingBridge? _typeSettling;
    private DrawingTurnTargets? _turnTargets;
    private ISolidWorksThreadDispatcher? _solidWorksThread;
    private PartsSavedAtTurnStart? _partsSaved;
}
