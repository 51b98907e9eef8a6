/*
 * Sends chat, agent, attachment, uninstall, approval, concept and BOM turns through
 * BridgeMessageHandler.HandleAsync as the pane would, then reads what the add-in sent back by
 * request id from a Page bridge. One Cloud fixture per class runs the server, owns the data folder
 * and the redirected environment variables, and hands each test instance its own account. Each
 * instance opens a fresh empty part in its own SldWorksApplication, settles the startup gate,
 * wires a context pipeline and handler to it, and signs in before the test body runs. A few tests
 * call AgentStopPersistence, IssuedLocalRows, AgentSession or FeatureDispatcher directly instead
 * of going through the bridge.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Net.Http;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Bridge;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Governance;
using Vellafen.AddIn.Core.SolidWorksAutomation;
using Vellafen.AddIn.Utils;
using Vellafen.FeatureEngine.Audit;
using Vellafen.FeatureEngine.Context;
using Vellafen.FeatureEngine.Dispatch;
using Vellafen.FeatureEngine.Operations.BossExtrude;
using Vellafen.FeatureEngine.Operations.SketchCreate;
using Vellafen.Shared;
using VellafenCloud;
using Xunit;

namespace Vellafen.Tests.AddIn.Turns;

/// <summary>
/// The chat and model-change turns through BridgeMessageHandler.HandleAsync, as the pane sends them, against the
/// hosted-API stand-in (its model answers "tool: NAME {json}" with that tool call) and a part open in the
/// SolidWorks stand-in. The test's bridge is the page's side: it records every envelope the add-in sends.
/// </summary>
[Collection("VELLAFEN_API_BASE_URL")]
public sealed class AgentTurnTests : IClassFixture<AgentTurnTests.Cloud>, IDisposable
{
    /// <summary>
    /// Shared by all ten of the fixture's accounts.
    /// </summary>
    private const string Password = "correct horse";

    private readonly Cloud _cloud;
    private readonly string _email;
    private readonly SldWorksApplication _app = new();
    private readonly IModelDoc2 _part;
    private readonly ContextPipelineManager _pipeline;
    private readonly BridgeMessageHandler _handler;
    private readonly Page _page = new();

    public AgentTurnTests(Cloud cloud)
    {
        _cloud = cloud;
        // Each instance takes the next unused account, so a plan or usage one test sets does not
        // carry over into another.
        _email = cloud.NextAccount();

        var errors = 0;
        var warnings = 0;
        // The part's file is there to open, as a file SolidWorks opens must be.
        var partPath = Path.Combine(cloud.DataDir, Guid.NewGuid().ToString("N") + ".SLDPRT");
        File.WriteAllText(partPath, "");
        _part = ((ISldWorks)_app).OpenDoc6(partPath, 1, 0, "", ref errors, ref warnings);

        // SolidWorks has started up: the add-in's clock settles the gate its SolidWorks work waits on.
        SolidWorksLoopClock.Start(SolidWorksSettledGate.Shared, () => ((ISldWorks)_app).StartupProcessCompleted).Dispose();
        // The pipeline is built on the same application, given the inline UI thread, and attached
        // to the handler before InitializeAsync runs synchronously.
        _pipeline = new ContextPipelineManager(_app, NullLoggerFactory.Instance);
        _pipeline.SetUiInvokeTarget(new InlineThread());
        // The handler is built with ProtectedPathTurnGate.Unarmed() and null for the other
        // optional arguments.
        _handler = new BridgeMessageHandler(
            VellafenBedrockClientFactory.Create(), null, ProtectedPathTurnGate.Unarmed(), null);
        _handler.AttachSolidWorks(new MacroExecutor(_app));
        _handler.SetContextPipelineManager(_pipeline);
        _pipeline.InitializeAsync().GetAwaiter().GetResult();

        // Sign-in comes last, once SolidWorks and the pipeline are attached. Its answer is not
        // checked.
        Send("auth-signin", new JObject { ["email"] = _email, ["password"] = Password }).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Only the pipeline belongs to the instance. The server, the folder and the environment are
    /// the fixture's to undo.
    /// </summary>
    public void Dispose() => _pipeline.Dispose();

    /// <summary>
    /// One stand-in server (and data folder) for the class, so that work a turn leaves running in the background
    /// never meets a server it did not sign in to; each test signs in to an account of its own.
    /// </summary>
    public sealed class Cloud : IDisposable
    {
        /// <summary>
        /// These variables are saved when the fixture is built and restored in its Dispose, so any
        /// new variable set below belongs in this list too.
        /// </summary>
        private static readonly string[] Settings = { "VELLAFEN_ENDPOINT_OVERRIDE", "VELLAFEN_API_BASE_URL", "VELLAFEN_WEB_API_BASE_URL", VellafenFolders.RedirectVariable };
        private readonly Dictionary<string, string?> _before = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
        private readonly CloudServer _server;
        private int _accounts;

        public Cloud()
        {
            var settings = new CloudSettings();
            // Ten accounts, numbered 0 to 9 in their addresses, all with the same password;
            // NextAccount hands them out in order.
            for (var i = 0; i < 10; i++)
                settings.Accounts.Add(new CloudAccount { Email = $"ann{i}@example.test", Password = Password, Name = "Ann" });
            _server = new CloudServer(settings);
            _server.Start();
            // DataDir's initializer has already run, since property initializers run before the
            // constructor body. Creating the folder here lets each test write its part file into
            // it.
            Directory.CreateDirectory(DataDir);
            Environment.SetEnvironmentVariable(VellafenFolders.RedirectVariable, DataDir);
            Environment.SetEnvironmentVariable("VELLAFEN_ENDPOINT_OVERRIDE", "1");
            Environment.SetEnvironmentVariable("VELLAFEN_API_BASE_URL", _server.BaseUrl);
            Environment.SetEnvironmentVariable("VELLAFEN_WEB_API_BASE_URL", _server.BaseUrl);
            VellafenApiBase.ClearCache();
        }

        public string DataDir { get; } = Path.Combine(Path.GetTempPath(), "vellafen-turns-" + Path.GetRandomFileName());

        public string BaseUrl => _server.BaseUrl;

        /// <summary>
        /// Interlocked.Increment returns the new count, so subtracting one gives a zero-based
        /// index. The first call yields account 0 and the second account 1, even when instances are
        /// built on different threads.
        /// </summary>
        public string NextAccount() => $"ann{Interlocked.Increment(ref _accounts) - 1}@example.test";

        public void SetPlan(string email, string plan) => _server.SetPlan(email, plan);

        public void Dispose()
        {
            foreach (var setting in _before) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
            VellafenApiBase.ClearCache();
            _server.Dispose();
            try { Directory.Delete(DataDir, recursive: true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task A_chat_message_streams_its_answer_and_ends_with_a_chat_response()
    {
        var id = await Send("chat-message", new JObject { ["text"] = "What is a fillet?", ["mode"] = "ask" });

        // The turn must stream at least one agent-token and then end with a chat-response under
        // the same request id.
        Assert.Contains(_page.Sent(id), e => e.Type == "agent-token");
        var response = _page.Sent(id).Last(e => e.Type == "chat-response");
        Assert.Contains("What is a fillet?", (string?)response.Payload["text"]);

        // The chat is then titled from ChatTitle.md filled with the exchange (the stand-in's model answers from it).
        string? title = null;
        // Polls up to 200 times at 100 ms, about 20 seconds, while the list shows no title or only
        // the bare question. The title written from ChatTitle.md must still contain the question.
        for (var wait = 0; wait < 200 && (title is null || title == "What is a fillet?"); wait++)
        {
            await Task.Delay(100);
            var list = await Send("chat-list", new JObject());
            title = (string?)_page.Sent(list).Single().Payload["chats"]?.FirstOrDefault()?["title"];
        }
        Assert.Contains("What is a fillet?", title);
    }

    [Fact]
    public async Task A_chat_message_once_the_months_usage_is_spent_gets_the_limit_reply_and_no_answer()
    {
        using var http = new HttpClient();
        // The token cached by the constructor's sign-in authorizes a direct call to the server's
        // usage endpoint.
        http.DefaultRequestHeaders.Authorization = new("Bearer", UserAuthService.GetCachedAccessToken());
        // Reports 700000 input units for this account, which the test expects to spend its month's
        // allowance. The chat sent after it must get limitReached and no streamed tokens.
        using var spent = await http.PostAsync(_cloud.BaseUrl + "/api/v1/usage/report",
            new StringContent("{\"usage\":{\"input\":700000}}", Encoding.UTF8, "application/json"));
        spent.EnsureSuccessStatusCode();

        var id = await Send("chat-message", new JObject { ["text"] = "What is a fillet?", ["mode"] = "ask" });

        Assert.DoesNotContain(_page.Sent(id), e => e.Type == "agent-token");
        Assert.True((bool?)_page.Sent(id).Single(e => e.Type == "chat-response").Payload["limitReached"]);
    }

    [Fact]
    public async Task An_image_sent_in_chunks_reaches_the_model_as_an_image_with_the_chat_message()
    {
        var png = Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg==");
        // The PNG is sent whole as chunk 0 of 1, with its byte length and SHA-256 hex alongside
        // the Base64 data.
        await Send("attachment-chunk", new JObject
        {
            ["attachmentId"] = "dot", ["fileName"] = "dot.png", ["contentType"] = "image/png", ["index"] = 0, ["total"] = 1,
            ["totalBytes"] = png.Length, ["sha256"] = Sha256Hex.Of(png), ["data"] = Convert.ToBase64String(png),
        });

        // The message refers to the attachment by the same attachmentId the chunk used.
        var id = await Send("chat-message", new JObject
        {
            ["text"] = "What is in this picture?", ["mode"] = "ask",
            ["attachments"] = new JArray(new JObject { ["attachmentId"] = "dot", ["fileName"] = "dot.png", ["contentType"] = "image/png" }),
        });

        var text = (string?)_page.Sent(id).Last(e => e.Type == "chat-response").Payload["text"];
        // The reply must count one attachment and must not report that it could not be decoded.
        Assert.Contains("1 file(s) attached", text);
        Assert.DoesNotContain("could not be decoded", text);
    }

    [Fact]
    public async Task A_text_file_longer_than_the_inline_cap_still_reaches_the_model()
    {
        // At 23 bytes per line, 130,000 lines come to 2,990,000 bytes, sent as a single chunk. The
        // test expects this to exceed the inline cap and still be counted as one attached file.
        var notes = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Bolt M6, length 20 mm.\n", 130_000)));
        await Send("attachment-chunk", new JObject
        {
            ["attachmentId"] = "notes", ["fileName"] = "notes.txt", ["contentType"] = "text/plain", ["index"] = 0, ["total"] = 1,
            ["totalBytes"] = notes.Length, ["sha256"] = Sha256Hex.Of(notes), ["data"] = Convert.ToBase64String(notes),
        });

        var id = await Send("chat-message", new JObject
        {
            ["text"] = "What is in these notes?", ["mode"] = "ask",
            ["attachments"] = new JArray(new JObject { ["attachmentId"] = "notes", ["fileName"] = "notes.txt", ["contentType"] = "text/plain" }),
        });

        var text = (string?)_page.Sent(id).Last(e => e.Type == "chat-response").Payload["text"];
        Assert.Contains("1 file(s) attached", text);
    }

    [Fact]
    public async Task Begin_uninstall_removes_the_temp_items_and_reports_no_data_left_behind()
    {
        // The transient folders for reference copies and drawing chat are created first, so the
        // uninstall has something to remove.
        var temp = new[] { VellafenUserData.ReferenceCopiesFolder, VellafenUserData.DrawingChatFolder }
            .Select(VellafenFolders.Current.Transient).ToList();
        temp.ForEach(folder => Directory.CreateDirectory(folder));

        // With removeContent false, both folders must still be gone afterwards, and no envelope
        // may carry the code uninstall.dataNotFullyRemoved.
        var id = await Send("begin-uninstall", new JObject { ["removeContent"] = false });

        Assert.All(temp, folder => Assert.False(Directory.Exists(folder), folder));
        Assert.DoesNotContain(_page.Sent(id), e => (string?)e.Payload?["code"] == "uninstall.dataNotFullyRemoved");
    }

    [Fact]
    public void Forgetting_the_local_row_reads_a_cached_row_whose_rounds_is_text_as_empty()
    {
        var cached = VellafenFolders.Current.Roaming("local-model.json");
        Directory.CreateDirectory(Path.GetDirectoryName(cached)!);
        // Here "rounds" is a string rather than a number, and Forget must still delete the cached
        // file.
        File.WriteAllText(cached, "{\"rounds\":\"3\",\"queued\":[]}");

        IssuedLocalRows.Forget();

        Assert.False(File.Exists(cached));
    }

    [Fact]
    public void A_stop_before_the_turns_request_reached_the_history_persists_no_turn()
    {
        // The runner's turn start is the history's count before the request goes in; a stop that leaves it unchanged
        // appended nothing.
        Assert.False(AgentStopPersistence.ShouldPersistPartialTurn(persistHistory: true, messageCount: 4, turnStartMessageCount: 4));
        // One more message than at the turn's start, 5 against 4, means the request went in, so
        // the partial turn is kept.
        Assert.True(AgentStopPersistence.ShouldPersistPartialTurn(persistHistory: true, messageCount: 5, turnStartMessageCount: 4));
    }

    [Fact]
    public void Restoring_a_chat_whose_saved_references_are_none_keeps_the_files_attached_this_turn()
    {
        var session = new AgentSession();
        session.Attachments.Add(new FileAttachment { FileName = "notes.txt", ContentType = "text/plain", Data = "Qm9sdCBNNg==" });

        // An empty list of saved references replaces nothing, so the file attached this turn stays
        // the only attachment.
        session.SetPersistedReferenceAttachments(new List<ChatAttachment>());

        Assert.Equal("notes.txt", Assert.Single(session.Attachments).FileName);
    }

    [Fact]
    public async Task Generate_macro_on_an_agent_plan_runs_the_tools_the_model_asks_for_against_the_open_part()
    {
        // The "tool: NAME {json}" line makes the server's model call create_sketch with
        // SketchInput against the open part. A ProfileFeature must exist afterwards.
        var first = await Send("generate-macro", new JObject { ["text"] = "tool: create_sketch " + SketchInput, ["mode"] = "agent" });
        var sketch = FirstFeatureOfType("ProfileFeature");
        Assert.NotNull(sketch);
        Assert.Contains(_page.Sent(first), e => e.Type == "agent-tool");

        // The second turn extrudes the sketch the first turn made, by its actual name, 10 mm deep.
        // The JSON is compacted so it stays on the tool line.
        var second = await Send("generate-macro", new JObject
        {
            ["text"] = "tool: create_boss_extrude " + new JObject { ["sketchName"] = sketch!.Name, ["depthMm"] = 10 }.ToString(Newtonsoft.Json.Formatting.None),
            ["mode"] = "agent",
        });

        Assert.NotNull(FirstFeatureOfType("Extrusion"));
        // The extrude's tool card must report its outcome as verified, and the final response must
        // flag the change as verified.
        Assert.Contains(_page.Sent(second), e => e.Type == "agent-tool"
            && (string?)e.Payload["tool"] == "create_boss_extrude" && (string?)e.Payload["outcome"]?["verification"] == "verified");
        var response = _page.Sent(second).Last(e => e.Type == "chat-response");
        Assert.True((bool?)response.Payload["changeVerified"]);
    }

    [Fact]
    public async Task A_model_screenshot_turn_gives_its_tool_card_a_screenshot_key_the_gallery_reads_as_an_image()
    {
        var turn = await Send("generate-macro", new JObject
        {
            ["text"] = "tool: capture_model_screenshot {\"view\":\"isometric\"}", ["mode"] = "agent",
        });

        // The screenshot key is taken from the last tool card whose outcome carries one.
        var key = _page.Sent(turn).Where(e => e.Type == "agent-tool")
            .Select(e => (string?)e.Payload["outcome"]?["screenshot"]).LastOrDefault(k => k != null);
        Assert.NotNull(key);
        // That key, sent to read-tool-screenshot, must come back with success and a PNG data URL.
        var read = await Send("read-tool-screenshot", new JObject { ["screenshot"] = key });
        var thumbnail = _page.Sent(read).Single().Payload;
        Assert.True((bool?)thumbnail["success"]);
        Assert.StartsWith("data:image/png;base64,", (string?)thumbnail["url"]);
    }

    [Fact]
    public async Task Approve_action_resumes_the_parked_turn_under_its_own_request()
    {
        // Standard plan, under which reviewMode parks the tool call for approval.
        _cloud.SetPlan(_email, "standard");

        var parked = await Send("generate-macro", new JObject
        {
            ["text"] = "tool: create_sketch " + SketchInput, ["mode"] = "agent", ["reviewMode"] = true,
        });
        Assert.Contains(_page.Sent(parked), e => e.Type is "agent-approval-request" or "agent-review-pending");
        // Parked means nothing has run yet, so no sketch may exist.
        Assert.Null(FirstFeatureOfType("ProfileFeature"));

        // approve-action names the parked request's id. The resumed turn's answer then arrives
        // under that id, not under approve-action's own.
        await Send("approve-action", new JObject { ["requestId"] = parked });

        Assert.NotNull(FirstFeatureOfType("ProfileFeature"));
        Assert.Contains(_page.Sent(parked), e => e.Type == "chat-response");
    }

    [Fact]
    public async Task An_imagine_brief_on_the_free_plan_sends_concept_cards_and_a_pick_of_none_of_them_is_stale()
    {
        // Imagine mode on the account's default plan, which the test takes to be free. The tool
        // line opens a brief for concept images, and concept cards must come back.
        var id = await Send("generate-macro", new JObject
        {
            ["text"] = "Design a wall hook for a coat. tool: read_request_intent {\"intent\":\"open_brief\",\"work\":\"concept_images\"}",
            ["mode"] = "imagine",
        });
        Assert.Contains(_page.Sent(id), e => e.Type == "agent-concept-card");

        // A concept id that was never offered. The answer must be sent under the original request
        // id and carry concepts.stale.
        await Send("select-concept", new JObject { ["requestId"] = id, ["conceptId"] = "no-such-concept" });

        Assert.Contains(_page.Sent(id), e => e.Type == "chat-response" && (string?)e.Payload["code"] == "concepts.stale");
    }

    [Fact]
    public async Task A_bom_whose_first_instance_of_a_part_is_suppressed_states_the_mass_of_the_loaded_ones()
    {
        // A dispatcher holding only the sketch and extrude tools, used directly rather than
        // through a chat turn.
        var tools = new FeatureDispatcher(_app, new CompositeAuditSink(), new INativeFeatureTool[] { SketchCreateFeatureTool.Instance, BossExtrudeFeatureTool.Instance });
        // The part is built outside any run: a run of an earlier test may have left its document pinned.
        RunDocumentBinding.Clear();
        tools.Dispatch("create_sketch", SketchInput, "sketch");
        tools.Dispatch("create_boss_extrude", "{\"sketchName\":\"" + FirstFeatureOfType("ProfileFeature")!.Name + "\",\"depthMm\":10}", "boss");
        var errors = 0;
        var warnings = 0;
        // The part is saved so its file holds the extruded body that the assembly's components
        // load.
        _part.Save3(1, ref errors, ref warnings);
        var assemblyPath = Path.Combine(_cloud.DataDir, Guid.NewGuid().ToString("N") + ".SLDASM");
        File.WriteAllText(assemblyPath, "");
        var assembly = (IAssemblyDoc)((ISldWorks)_app).OpenDoc6(assemblyPath, 2, 0, "", ref errors, ref warnings);
        ((ISldWorks)_app).ActivateDoc3(((IModelDoc2)assembly).GetTitle(), false, 0, ref errors);
        // Two instances of the same part: the first is set suppressed and the second stays loaded.
        // If the suppressed one were counted too, the total would be 16 g rather than 8.
        assembly.AddComponent5(_part.GetPathName(), 0, "", false, "", 0, 0, 0).SetSuppression2(0);
        assembly.AddComponent5(_part.GetPathName(), 0, "", false, "", 0, 0, 0);

        var id = await Send("chat-message", new JObject { ["text"] = "tool: get_bom {}", ["mode"] = "ask" });

        // 40 x 20 x 10 mm at the stand-in's 1000 kg/m³ is 8 g, from the one loaded instance.
        Assert.Contains("\"totalMassG\":8,", (string?)_page.Sent(id).Last(e => e.Type == "chat-response").Payload["text"]);
    }

    /// <summary>
    /// A 40 by 20 rectangle on the front plane, starting at the origin. With the 10 mm extrude it
    /// makes the body whose mass the BOM test checks.
    /// </summary>
    private const string SketchInput =
        "{\"plane\":\"front\",\"entities\":[{\"type\":\"rectangle\",\"x1\":0,\"y1\":0,\"x2\":40,\"y2\":20}]}";

    /// <summary>
    /// Returns the request id, which is how Page.Sent later finds everything the add-in sent for
    /// this turn.
    /// </summary>
    private async Task<string> Send(string type, JObject payload)
    {
        var id = Guid.NewGuid().ToString("N");
        await _handler.HandleAsync(new BridgeEnvelope { Type = type, RequestId = id, Payload = payload }, _page);
        return id;
    }

    private IFeature? FirstFeatureOfType(string typeName)
    {
        // Walks the part's features from FirstFeature through GetNextFeature and returns the first
        // whose GetTypeName2 matches, or null when none does.
        for (var feature = _part.FirstFeature() as IFeature; feature != null; feature = feature.GetNextFeature() as IFeature)
            if (feature.GetTypeName2() == typeName) return feature;
        return null;
    }

    /// <summary>The page's side of the bridge: keeps every envelope the add-in sends.</summary>
    private sealed class Page : IWebViewBridge
    {
        /// <summary>
        /// A concurrent queue, so envelopes sent from background work can be added while a test
        /// reads them.
        /// </summary>
        private readonly ConcurrentQueue<BridgeEnvelope> _sent = new();

        public Task SendAsync(BridgeEnvelope envelope)
        {
            _sent.Enqueue(envelope);
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns a copy of the envelopes with this request id, in the order they were sent.
        /// </summary>
        public IReadOnlyList<BridgeEnvelope> Sent(string requestId) =>
            _sent.Where(e => e.RequestId == requestId).ToList();
    }

    /// <summary>SolidWorks' UI thread for the test: work asked of it runs on the caller's thread.</summary>
    private sealed class InlineThread : ISynchronizeInvoke
    {
        public bool InvokeRequired => false;

        /// <summary>
        /// Runs the delegate at once on the caller's thread and wraps its result in a completed
        /// Task, which serves as the IAsyncResult.
        /// </summary>
        public IAsyncResult BeginInvoke(Delegate method, object?[]? args)
        {
            var result = method.DynamicInvoke(args);
            return Task.FromResult(result);
        }

        /// <summary>
        /// Accepts only what BeginInvoke returned, casting it back to Task&lt;object?&gt;.
        /// </summary>
        public object? EndInvoke(IAsyncResult result) => ((Task<object?>)result).Result;

        public object? Invoke(Delegate method, object?[]? args) => method.DynamicInvoke(args);
    }
}
