/*
 * Declares the interfaces a drawings agent works through. IDrawingsAgentBridge finds the target
 * model, stored drawings, planning, execution, review and rules. IDrawingsAgentObserver hears each
 * round and each tool call, IDrawingsSkills creates and reviews drawings, and IDrawingsSolidWorks
 * acts on a live session.
 */
using System.Threading;
using System.Threading.Tasks;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Program;
using Vellafen.Drawings.Contracts.Standard;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Execution.Toolbox;
using Vellafen.Drawings.Execution.Toolbox.Verification;
using Vellafen.Drawings.Session;

namespace Vellafen.AddIn.Core.Drawings.Agent
{
    /// <summary>
    /// Every method except RulesAsync takes the DrawingsAgentCall, and every async one takes a
    /// CancellationToken, so one cancellation can reach planning, execution and review alike.
    /// </summary>
    internal interface IDrawingsAgentBridge
    {
        string TargetModel(DrawingsAgentCall call);
        Task<StoredDrawingDrawn> StoredDrawingAsync(DrawingsAgentCall call, string modelPath, DrawingRequest request, CancellationToken ct);
        Task<DrawingPlanning> PlanAsync(DrawingsAgentCall call, string modelPath, DrawingRequest request, ReplicaMiss miss, CancellationToken ct);
        Task<DrawingExecution> ExecuteAsync(DrawingsAgentCall call, IDrawingSubsystem subsystem, GeneratedSlot.Write slot, DrawingPlan plan, AssemblySaveAnswer assemblySave, string noticePrefix, CancellationToken ct);
        Task<DrawingReview> ReviewAsync(DrawingsAgentCall call, string drawingPath, CancellationToken ct);
        Task<StandardRuleSet> RulesAsync(CancellationToken ct);
    }

    /// <summary>
    /// Calling and Answered carry the round number together with the tool name, so a call and its
    /// answer can be paired by round and tool. Round hands back a separate IModelRoundObserver for
    /// a single round.
    /// </summary>
    internal interface IDrawingsAgentObserver
    {
        IModelRoundObserver Round(int round);
        void Calling(int round, string tool);
        void Answered(int round, string tool, DrawingsToolAnswer answer);
        void Ended(DrawingsAgentRound round);
    }

    internal interface IDrawingsSkills
    {
        Task<DrawingCreation> CreateAsync(DrawingRequest request, CancellationToken ct);
        Task<DrawingReview> ReviewAsync(string drawingPath, CancellationToken ct);
    }

    /// <summary>
    /// Everything <see cref="DrawingsSkillsImpl"/> does that needs a live SolidWorks session rather than one model
    /// call or one call of the service. Held behind an interface so the skill seam is covered without one: the two
    /// implementations of every method here are the real session and a fake.
    /// </summary>
    internal interface IDrawingsSolidWorks
    {
        /// <summary>
        /// Unlike the other interfaces here, every method is synchronous and takes no
        /// CancellationToken.
        /// </summary>
        DocumentsInFront Front(SessionDraft chatDraft);
        string ModelFacts(string modelPath);
        string BringForward(string drawingPath);
        DrawingRead Read(string drawingPath);
        StatementSheet CurrentSheet(string drawingPath);
        DrawingEditStart StartEdit(string drawingPath);
        ToolReceipt Snapshot(string drawingPath);
        void Discard(string snapshotPath);
        void ReleaseSnapshots(string held);
        string Keep(string snapshotPath);
        IProgramHost ProgramHost(string drawingPath);
        DrawingSaveResult Save(string drawingPath);
        DrawingDocumentState State(string drawingPath);
        /// <summary>
        /// Restore takes a DrawingDocumentState, the type State returns, so a state read earlier
        /// can be passed back together with the checkpoint.
        /// </summary>
        DrawingRestore Restore(string drawingPath, DrawingCheckpoint checkpoint, DrawingDocumentState checkedState);
        ToolReceipt ListEntities(string drawingPath, QueryRequest query);
        DrawingPicture RenderSheet(string drawingPath);
        string PartTypeScope(string modelPath);
    }
}
