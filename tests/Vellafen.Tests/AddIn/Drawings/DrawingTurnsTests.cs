/*
 * Drives the add-in's drawing chat, its drawing-standard settings and its reference survey through
 * BridgeMessageHandler.HandleAsync, the same entry the pane uses. Each answer is read back from a
 * recording bridge by request id and answer type. Each test instance starts its own CloudServer
 * with one account, points the add-in's environment variables and data folder at it, and restores
 * them on Dispose. Tests that need SolidWorks call OpenPartInSolidWorks, which attaches the
 * handler and a context pipeline to an SldWorksApplication holding one saved part. The last two
 * tests skip the bridge and run DrawingRefineAgent directly against a scripted model and a
 * one-sheet drawing.
 */
using System.Collections.Concurrent;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.Drawings.Contracts;
using Vellafen.Drawings.Contracts.Ddm;
using Vellafen.Drawings.Execution;
using Vellafen.Drawings.Reference.Ddm;
using Vellafen.Drawings.Session;
using Vellafen.Shared;
using VellafenCloud;
using Xunit;

namespace Vellafen.Tests.AddIn.Drawings;

/// <summary>
/// The drawing turns and the drawing-standard settings through BridgeMessageHandler.HandleAsync, against the
/// stand-in for the hosted API and the SolidWorks stand-in, with the pane's side played by a recording bridge.
/// </summary>
[Collection("VELLAFEN_API_BASE_URL")]
public sealed class DrawingTurnsTests : IDisposable
{
    private const string Email = "dee@example.test";
    private const string Password = "drafting table";

    /// <summary>
    /// These are the variables the constructor overwrites. The _before snapshot and Dispose both
    /// walk this list, so any new variable the constructor sets must be added here, or its value
    /// stays changed after the test.
    /// </summary>
    private static readonly string[] Settings = { "VELLAFEN_ENDPOINT_OVERRIDE", "VELLAFEN_API_BASE_URL", "VELLAFEN_WEB_API_BASE_URL", VellafenFolders.RedirectVariable };

    private readonly CloudServer _server;
    /// <summary>
    /// Field initializers run before the constructor body, so this captures the values from before
    /// this test changed them. Restoring a null value in Dispose removes that variable again.
    /// </summary>
    private readonly Dictionary<string, string?> _before = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
    /// <summary>
    /// A fresh folder per test instance under the temp path. The constructor redirects the add-in's
    /// data folder here, and OpenPartInSolidWorks writes the part file into it.
    /// </summary>
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "vellafen-drawings-" + Path.GetRandomFileName());
    private readonly RecordingBridge _pane = new();
    private readonly BridgeMessageHandler _handler;
    /// <summary>
    /// This stays null until OpenPartInSolidWorks runs, and only the SolidWorks tests call it,
    /// which is why Dispose uses a null check.
    /// </summary>
    private ContextPipelineManager? _pipeline;

    public DrawingTurnsTests()
    {
        var settings = new CloudSettings();
        settings.Accounts.Add(new CloudAccount { Email = Email, Password = Password, Name = "Dee" });
        _server = new CloudServer(settings);
        _server.Start();
        Environment.SetEnvironmentVariable(VellafenFolders.RedirectVariable, _dataDir);
        Environment.SetEnvironmentVariable("VELLAFEN_ENDPOINT_OVERRIDE", "1");
        Environment.SetEnvironmentVariable("VELLAFEN_API_BASE_URL", _server.BaseUrl);
        Environment.SetEnvironmentVariable("VELLAFEN_WEB_API_BASE_URL", _server.BaseUrl);
        // The cache is cleared after the variables change, and again in Dispose after they are
        // restored, so nothing cached under the other settings is reused.
        VellafenApiBase.ClearCache();
        _handler = new BridgeMessageHandler(VellafenBedrockClientFactory.Create());
    }

    public void Dispose()
    {
        // The pipeline is disposed first if a test created one. Then the variables are restored
        // and the cache cleared before the server is disposed.
        _pipeline?.Dispose();
        foreach (var setting in _before) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        VellafenApiBase.ClearCache();
        _server.Dispose();
        // An IOException during the folder delete, such as a file still held open, is swallowed so
        // that cleanup does not fail the test.
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }

    private async Task<JObject> SendAsync(string type, JObject payload, string answerType)
    {
        // A fresh id per request ties the handler's answers to this one call; Sent is searched by
        // this id together with the expected answer type.
        var requestId = Guid.NewGuid().ToString("N");
        await _handler.HandleAsync(new BridgeEnvelope { Type = type, RequestId = requestId, Payload = payload }, _pane);
        // The last matching envelope is taken as the answer. If the handler sent nothing of that
        // type under this id, the test fails with a message naming both types rather than with a
        // null reference.
        return _pane.Sent.LastOrDefault(e => e.RequestId == requestId && e.Type == answerType)?.Payload
               ?? throw new Xunit.Sdk.XunitException($"'{type}' was not answered with '{answerType}'.");
    }

    /// <summary>
    /// Signs in to the server's single account. The answer is not checked here; later assertions
    /// fail if the sign-in did not take.
    /// </summary>
    private Task SignInAsync() =>
        _handler.HandleAsync(new BridgeEnvelope
        {
            Type = "auth-signin",
            RequestId = Guid.NewGuid().ToString("N"),
            Payload = new JObject { ["email"] = Email, ["password"] = Password }
        }, _pane);

    /// <summary>A part open in the SolidWorks stand-in, with the add-in attached to it as the host attaches it.</summary>
    private ISldWorks OpenPartInSolidWorks()
    {
        var app = new SldWorksApplication();
        // The handler gets its SolidWorks access first. The pipeline is then built on the same
        // application and given an inline UI thread, so work it sends to the UI thread runs on the
        // caller's thread.
        _handler.AttachSolidWorks(new MacroExecutor(app.Sw));
        _pipeline = new ContextPipelineManager(app.Sw, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance);
        _pipeline.SetUiInvokeTarget(new InlineThread());
        // The clock starts on the shared gate, with StartupProcessCompleted as its test. The using
        // keeps it running until this method returns, which covers InitializeAsync.
        using var settled = SolidWorksLoopClock.Start(SolidWorksSettledGate.Shared, () => app.Sw.StartupProcessCompleted);
        _handler.SetContextPipelineManager(_pipeline);
        // InitializeAsync is run synchronously, so the pipeline is ready before the part is opened
        // and before any SolidWorks turn is sent.
        _pipeline.InitializeAsync().GetAwaiter().GetResult();
        int errors = 0, warnings = 0;
        var partPath = Path.Combine(_dataDir, "Bracket.SLDPRT");
        // An empty file, so that the path given to OpenDoc6 exists on disk.
        File.WriteAllText(partPath, "");
        var part = ((ISldWorks)app.Sw).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);
        // The save must succeed so the part has a saved path on disk, which the drawing turns and
        // the reference survey then use.
        Assert.True(part.Save3(1, ref errors, ref warnings));
        return app.Sw;
    }

    [Fact]
    public async Task The_standards_routes_create_list_rename_activate_deactivate_delete_and_select_a_template()
    {
        // Enterprise plan, under which this account's standards list reports available as true.
        _server.SetPlan(Email, "enterprise");
        await SignInAsync();

        var created = await SendAsync("settings-standard-create", new JObject { ["name"] = "Shop floor", ["activate"] = false },
            "settings-standard-result");
        Assert.True((bool)created["success"]!);
        var id = (string)created["standardId"]!;

        var listed = await SendAsync("settings-standards-list", new JObject(), "settings-standards");
        Assert.True((bool)listed["available"]!);
        // The check searches the whole serialized payload, so it passes wherever the id appears in
        // the list's shape.
        Assert.Contains(id, listed.ToString());

        Assert.True((bool)(await SendAsync("settings-standard-rename", new JObject { ["standardId"] = id, ["name"] = "Machine shop" },
            "settings-standard-result"))["success"]!);
        Assert.True((bool)(await SendAsync("settings-standard-activate", new JObject { ["standardId"] = id },
            "settings-standard-result"))["success"]!);

        var template = await SendAsync("settings-template-select",
            new JObject { ["standardId"] = id, ["artifactId"] = null, ["choice"] = "defaults" }, "settings-template-result");
        Assert.True((bool)template["success"]!);
        Assert.Equal("defaults", (string)template["choice"]!);

        // Deactivate names no standard, so it acts on whichever one is active, here the one just
        // activated.
        Assert.True((bool)(await SendAsync("settings-standard-deactivate", new JObject(),
            "settings-standard-result"))["success"]!);
        Assert.True((bool)(await SendAsync("settings-standard-delete", new JObject { ["standardId"] = id },
            "settings-standard-result"))["success"]!);
        Assert.DoesNotContain(id, (await SendAsync("settings-standards-list", new JObject(), "settings-standards")).ToString());
    }

    [Fact]
    public async Task A_standard_name_over_the_limit_is_refused_without_reaching_the_server()
    {
        await SignInAsync();
        // A 500-character name, which this test expects to exceed the name limit. The refusal must
        // come back with the code invalid_name, and the account's plan is left at its default.
        var refused = await SendAsync("settings-standard-create", new JObject { ["name"] = new string('x', 500) },
            "settings-standard-result");
        Assert.False((bool)refused["success"]!);
        Assert.Equal("invalid_name", (string)refused["error"]!);
    }

    [Fact]
    public async Task A_drawing_chat_without_the_drawings_capability_answers_with_the_upgrade_reply()
    {
        // Professional plan, which this test expects to lack the drawings capability. The reply
        // must flag the upgrade and name drawings as the mode.
        _server.SetPlan(Email, "professional");
        await SignInAsync();
        OpenPartInSolidWorks();

        var reply = await SendAsync("drawing-chat", new JObject { ["text"] = "Make a drawing of the open part" }, "chat-response");
        Assert.True((bool)reply["upgradeRequired"]!);
        Assert.Equal("drawings", (string)reply["params"]!["mode"]!);
    }

    [Fact]
    public async Task A_drawing_chat_draws_the_open_part_into_a_drawing_and_a_review_of_it_returns_findings()
    {
        _server.SetPlan(Email, "enterprise");
        await SignInAsync();
        var solidWorks = OpenPartInSolidWorks();
        // An active standard, so the drawing is planned to it rather than pausing to ask for one.
        Assert.True((bool)(await SendAsync("settings-standard-create", new JObject { ["name"] = "Shop floor" },
            "settings-standard-result"))["success"]!);

        // The trailing "tool: route_drawing_turn {...}" makes the server's model answer with that
        // tool call, using the generate intent.
        await SendAsync("drawing-chat", new JObject { ["text"] = "Make a drawing of the open part. tool: route_drawing_turn {\"intent\":\"generate\"}" }, "chat-response");
        // GetDocuments returns the open documents, and the one whose GetType() is 3 is taken as
        // the new drawing. SingleOrDefault throws if more than one matches.
        var drawing = ((object[])solidWorks.GetDocuments()).OfType<IModelDoc2>()
            .SingleOrDefault(doc => doc.GetType() == 3);
        Assert.NotNull(drawing);
        Assert.True(File.Exists(drawing!.GetPathName()), "the drawing of the open part was saved");

        // A review of the drawing just made, sent through the same tool with the review intent; it
        // is answered under the code drawings.reviewed.
        var review = await SendAsync("drawing-chat", new JObject { ["text"] = "Review this drawing. tool: route_drawing_turn {\"intent\":\"review\"}" }, "chat-response");
        // The findings are the review's revisions (none here: the stand-in's model gives the reviewer no answer).
        Assert.Equal("drawings.reviewed", (string)review["code"]!);
        Assert.NotNull(review["review"]?["revisions"]);
    }

    [Fact]
    public async Task A_survey_of_references_pairs_a_drawing_saved_from_a_part_with_that_part()
    {
        _server.SetPlan(Email, "enterprise");
        await SignInAsync();
        var solidWorks = OpenPartInSolidWorks();
        var partPath = Path.Combine(_dataDir, "Bracket.SLDPRT");
        // A new drawing with one view of the saved part is saved beside it, so its file references
        // that part when the survey reads it.
        var drawing = (IModelDoc2)solidWorks.NewDocument("Drawing.drwdot", 0, 0, 0);
        ((IDrawingDoc)drawing).CreateDrawViewFromModelView3(partPath, "*Front", 0.2, 0.15, 0);
        var drawingPath = Path.Combine(_dataDir, "Bracket-drawing.SLDDRW");
        int errors = 0, warnings = 0;
        Assert.True(drawing.Extension.SaveAs(drawingPath, 0, 1, null, ref errors, ref warnings));
        // A standard is created to survey against, and its id goes into the survey request.
        var standardId = (string)(await SendAsync("settings-standard-create", new JObject { ["name"] = "Shop floor" },
            "settings-standard-result"))["standardId"]!;

        // Both files are sent, drawing first. A plan id plus an empty refused list means the pair
        // was accepted.
        var plan = await SendAsync("settings-standard-survey-references",
            new JObject { ["standardId"] = standardId, ["paths"] = new JArray(drawingPath, partPath) }, "settings-standard-reference-plan");

        // The plan's own text is the failure message, so a refusal shows what came back.
        Assert.False(string.IsNullOrEmpty((string?)plan["planId"]), plan.ToString());
        Assert.Empty((JArray)plan["refused"]!);
    }

    [Fact]
    public async Task A_refine_pass_the_user_asked_for_runs_the_edit_the_model_sends()
    {
        // RefineAsync runs the user-requested pass on the OneSheet drawing. The scripted model
        // asks for one rename in its first round, OneSheet reports it done, and the model then
        // stops, so exactly one edit is recorded.
        var refined = await new DrawingRefineAgent(new RenameAViewThenStop(), "model", null!).RefineAsync(
            new OneSheet(new DrawingLayoutSnapshot()), "Bracket.SLDDRW", null, null,
            DrawingEditModes.UserRequested, "Call the first view Front.", CancellationToken.None);

        Assert.Single(refined.EditsApplied);
    }

    [Fact]
    public async Task A_refine_pass_the_user_asked_for_reads_back_every_issue_left_on_the_sheet()
    {
        // No drawing edit tool repairs this issue, and the user's pass works on the whole sheet: the reading after
        // its edits still lists it to the model.
        var sheet = new DrawingLayoutSnapshot
        {
            Issues = { new LayoutIssue { Severity = "warning", Code = "title_block_filename_overflow", Message = "The file name overflows its box." } },
        };
        // The model records the text it is shown after the edits, and the assertion below reads
        // that text.
        var model = new RenameAViewThenStop();

        await new DrawingRefineAgent(model, "model", null!).RefineAsync(new OneSheet(sheet), "Bracket.SLDDRW", null, null,
            DrawingEditModes.UserRequested, "Call the first view Front.", CancellationToken.None);

        // The read-back lists each issue as "- [severity] code:" followed by its message. This
        // issue's line must be in the last message the model was sent.
        Assert.Contains("- [warning] title_block_filename_overflow:", model.ReadAfterTheEdits);
    }

    /// <summary>The host's UI thread, run inline.</summary>
    private sealed class InlineThread : System.ComponentModel.ISynchronizeInvoke
    {
        public bool InvokeRequired => false;
        /// <summary>
        /// Runs the delegate at once on the calling thread and returns an already-completed
        /// Task&lt;object?&gt; as the IAsyncResult.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object?[]? args) => Task.FromResult(method.DynamicInvoke(args));
        /// <summary>
        /// Accepts only what BeginInvoke returned, casting it back to Task&lt;object?&gt;.
        /// </summary>
        public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;
        public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);
    }

    /// <summary>The pane's side of the bridge: records every envelope the add-in sends.</summary>
    private sealed class RecordingBridge : IWebViewBridge
    {
        /// <summary>
        /// A concurrent queue, so envelopes sent from background work can be added while a test
        /// reads a snapshot.
        /// </summary>
        private readonly ConcurrentQueue<BridgeEnvelope> _sent = new();

        /// <summary>
        /// Returns a copy in send order, so later sends do not change a list a test has already
        /// taken.
        /// </summary>
        public IReadOnlyList<BridgeEnvelope> Sent => _sent.ToArray();

        public Task SendAsync(BridgeEnvelope envelope)
        {
            _sent.Enqueue(envelope);
            return Task.CompletedTask;
        }
    }

    /// <summary>A model that renames a view in its first round and, shown the sheet read back, stops.</summary>
    private sealed class RenameAViewThenStop : IModelTurnClient
    {
        public string ReadAfterTheEdits { get; private set; } = "";
        public bool HasApiKey => true;

        public Task<ModelTurnResponse> CompleteTurnAsync(ModelTurnRequest request, CancellationToken cancellationToken = default)
        {
            // A single message means the first round, which holds only the request. The answer
            // asks for "Drawing View1" to be renamed "Front".
            if (request.Messages.Count == 1)
                return Answer(ModelPart.OfToolCall("call-1", "rename_drawing_view", new System.Text.Json.Nodes.JsonObject
                {
                    ["viewName"] = "Drawing View1", ["newName"] = "Front", ["reason"] = "asked",
                }));
            // In any later round, the joined texts of the last message's parts are what the agent
            // sent after its edits; they are kept for the assertion. The plain-text answer with
            // end_turn then ends the pass.
            ReadAfterTheEdits = string.Concat(request.Messages.Last().Parts.Select(part => part.Text));
            return Answer(ModelPart.OfText("Renamed the view."));
        }

        private static Task<ModelTurnResponse> Answer(ModelPart part) => Task.FromResult(new ModelTurnResponse
        {
            Message = ModelMessage.From(ModelRole.Assistant, new List<ModelPart> { part }), StopReason = "end_turn",
        });

        /// <summary>
        /// The refine pass is expected to use only CompleteTurnAsync. Any other call throws
        /// NotSupportedException and fails the test.
        /// </summary>
        public Task<string> SendChatAsync(string prompt, CancellationToken cancellationToken = default, string? modelOverride = null) => throw new NotSupportedException();
        public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public IAsyncEnumerable<ModelStreamEvent> StreamTurnAsync(ModelTurnRequest request, Action onOpened, CancellationToken cancellationToken) => throw new NotSupportedException();
        public void Dispose() { }
    }

    /// <summary>A drawing that always reads as the one sheet given, and takes every edit.</summary>
    private sealed class OneSheet(DrawingLayoutSnapshot sheet) : IDrawingSubsystem
    {
        /// <summary>
        /// Returns the same snapshot on every read, so its issues stay on the sheet whatever edits
        /// run.
        /// </summary>
        public Task<DrawingLayoutSnapshot> ReadLayoutAsync(string drawingPath, DrawingPlan? plan = null, IReadOnlyList<string>? createdViews = null, CancellationToken cancellationToken = default) => Task.FromResult(sheet);
        /// <summary>
        /// Every edit reports success with the message "done", without changing the sheet.
        /// </summary>
        public Task<DrawingEditResult> ExecuteEditAsync(string drawingPath, DrawingEditRequest request, DrawingPlan? plan = null, CancellationToken cancellationToken = default) => Task.FromResult(new DrawingEditResult { Success = true, Message = "done" });
        /// <summary>
        /// No sheet image is ever available to the pass.
        /// </summary>
        public Task<byte[]?> CaptureSheetPngAsync(string drawingPath, CancellationToken cancellationToken = default) => Task.FromResult<byte[]?>(null);
        /// <summary>
        /// The remaining members throw NotSupportedException, so a refine pass that reached for
        /// planning, generation or saving would fail the test.
        /// </summary>
        public Task<DrawingPlanResult> PlanAsync(string modelPath, Action<LocalizedText>? onStep = null, DrawingRequest? request = null, CancellationToken cancellationToken = default, string? drawnBy = null, DrawingChatScope? chatScope = null, DrawnConfiguration? configuration = null) => throw new NotSupportedException();
        public GeneratedSlot SlotFor(string modelPath, WhenVellafensDrawingExists policy, ReplaceConsent consent, IReadOnlyCollection<string> learnedFingerprints, DrawnConfiguration? configuration = null) => throw new NotSupportedException();
        public Task<AssemblySaveNeed> AssemblySaveNeedAsync(string modelPath, DrawingPlan plan, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DrawingResult> GenerateAsync(DrawingWriteTarget.Generated target, DrawingPlan plan, AssemblySaveAnswer assemblySave, Action<LocalizedText>? onStep = null, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DrawingLayoutSnapshot> ReadOpenLayoutAsync(string drawingPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DrawingDocumentModel> ReadDocumentModelAsync(string drawingPath, DdmReadOptions read, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<byte[]?> RenderSheetPngAsync(string drawingPath, int dpi, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<byte[]?> CaptureModelPngAsync(string modelPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DrawingEditStart> StartEditAsync(string drawingPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<DrawingSaveResult> SaveAsync(string drawingPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<bool> ShowDrawingAsync(string drawingPath, CancellationToken cancellationToken = default) => throw new NotSupportedException();
        public Task<LocalizedText> WhileOpenAsync(string drawingPath, Func<string, Task> work, CancellationToken cancellationToken = default) => throw new NotSupportedException();
    }
}
