using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using SolidWorks.Interop.sldworks;
using Vellafen.AddIn.Core.Auth;
using Vellafen.AddIn.Core.Bedrock;
using Vellafen.AddIn.Core.Chat;
using Vellafen.AddIn.Core.DynamicContext;
using Vellafen.AddIn.Core.Drawings;
using Vellafen.AddIn.Core.Version;
using Vellafen.AddIn.Utils;
using Vellafen.Shared;
using VellafenCloud;
using Xunit;

namespace Vellafen.Tests.Cloud;

/// <summary>
/// The add-in's own clients, pointed at the stand-in for the hosted VELLAFEN API by setting, one test per endpoint group.
/// </summary>
[Collection("VELLAFEN_API_BASE_URL")]
public sealed class CloudClientTests : IDisposable
{
    private const string Email = "ann@example.test";
    private const string Password = "correct horse";
    /// <summary>
    /// Each environment variable SignedInAsync sets is listed here, so the constructor captures and
    /// Dispose restores its earlier value, null included for one that was unset.
    /// </summary>
    private static readonly string[] Settings = { "VELLAFEN_ENDPOINT_OVERRIDE", "VELLAFEN_API_BASE_URL", "VELLAFEN_WEB_API_BASE_URL", VellafenFolders.RedirectVariable };

    private readonly Dictionary<string, string?> _before = Settings.ToDictionary(s => s, Environment.GetEnvironmentVariable);
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "vellafen-cloud-" + Path.GetRandomFileName());
    /// <summary>
    /// Null until SignedInAsync runs; Dispose tolerates that, while the sign-out test reads it only
    /// after signing in.
    /// </summary>
    private CloudServer? _server;

    private async Task<CloudServer> SignedInAsync(Action<CloudSettings>? configure = null)
    {
        var settings = new CloudSettings();
        settings.Accounts.Add(new CloudAccount { Email = Email, Password = Password, Name = "Ann" });
        configure?.Invoke(settings);
        _server = new CloudServer(settings);
        _server.Start();
        // The variables are set only after the server has started, because its BaseUrl is what the
        // clients must be pointed at.
        Environment.SetEnvironmentVariable(VellafenFolders.RedirectVariable, _dataDir);
        Environment.SetEnvironmentVariable("VELLAFEN_ENDPOINT_OVERRIDE", "1");
        Environment.SetEnvironmentVariable("VELLAFEN_API_BASE_URL", _server.BaseUrl);
        Environment.SetEnvironmentVariable("VELLAFEN_WEB_API_BASE_URL", _server.BaseUrl);
        // The cache is cleared after the variables change and before any client runs.
        VellafenApiBase.ClearCache();
        // Sign-in comes last, so the token cached for later clients is issued by this server.
        var signIn = await new UserAuthService().SignInAsync(Email, Password);
        Assert.True(signIn.Success, signIn.Error);
        return _server;
    }

    public void Dispose()
    {
        foreach (var setting in _before) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        VellafenApiBase.ClearCache();
        _server?.Dispose();
        // Only IOException is swallowed, which covers a folder that was never created since
        // DirectoryNotFoundException derives from it.
        try { Directory.Delete(_dataDir, recursive: true); } catch (IOException) { }
    }

    [Fact]
    public async Task Sign_in_issues_a_token_the_server_checks_until_sign_out()
    {
        await SignedInAsync();
        var auth = new UserAuthService();

        // The wrong password is tried while the earlier sign-in still holds, and the token is read
        // before sign-out so the raw request below can replay it.
        var refused = await auth.SignInAsync(Email, "wrong");
        var profile = await auth.GetProfileAsync();
        var token = UserAuthService.GetCachedAccessToken();
        await auth.SignOutAsync();
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        // A 401 here shows the server itself rejects the token after sign-out, not only the
        // client's state.
        using var afterSignOut = await http.GetAsync(_server!.BaseUrl + "/api/me");

        Assert.False(refused.Success);
        Assert.Equal(Email, profile!.Email);
        Assert.False(UserAuthService.IsSignedIn);
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, afterSignOut.StatusCode);
    }

    [Fact]
    public async Task A_created_chat_is_listed_and_loaded_with_its_appended_message()
    {
        await SignedInAsync();
        var chats = new ChatPersistenceService();

        var created = await chats.CreateChatAsync("make a bracket");
        Assert.True(await chats.AppendMessageAsync(created!.ChatId, "user", "10 mm thick"));
        // Appended messages go through an outbox, so the test waits up to ten seconds for it to
        // drain before listing and loading.
        Assert.True(await chats.Outbox.WaitForDrainAsync(TimeSpan.FromSeconds(10)));
        var listed = await chats.ListChatsAsync(limit: 10);
        var loaded = await chats.GetChatAsync(created.ChatId);

        Assert.Equal(created.ChatId, Assert.Single(listed).ChatId);
        Assert.Equal("10 mm thick", Assert.Single(loaded!.Messages).Text);
    }

    [Fact]
    public async Task A_chat_turn_through_the_model_endpoint_answers_from_the_prompt()
    {
        await SignedInAsync();
        using var client = new RemoteModelTurnClient();

        var reply = await client.SendChatAsync("how thick is the bracket plate");

        Assert.Contains("bracket plate", reply);
    }

    [Fact]
    public async Task Saved_company_rules_are_loaded_back()
    {
        await SignedInAsync();
        var rules = new TextSettingClient(TextSettingWire.CompanyRules);

        await rules.SaveAsync("Use M6 screws.");
        var loaded = await rules.GetAsync();

        Assert.Equal("Use M6 screws.", loaded!.Text);
    }

    [Fact]
    public async Task A_drawing_standard_is_created_on_a_plan_with_drawings_and_listed_as_active()
    {
        var server = await SignedInAsync();
        // The client is leased to the signed-in account's subject with no cancellation.
        var standards = new DrawingStandardClient(new AccountLease(UserAuthService.CurrentSub!, CancellationToken.None));

        // The first create runs on the account's starting plan and must be refused; SetPlan then
        // moves it to enterprise so the same request succeeds and activates.
        var unpaid = await standards.CreateNamedStandardAsync("Shop A3", activate: true);
        server.SetPlan(Email, "enterprise");
        var created = Assert.IsType<StandardCreation.Created>(await standards.CreateNamedStandardAsync("Shop A3", activate: true));
        var active = await standards.GetActiveStandardRowsAsync();

        Assert.IsType<StandardCreation.Refused>(unpaid);
        // Active rows must be readable and name exactly the one standard just created.
        Assert.True(active.Readable);
        Assert.Equal(created.StandardId, Assert.Single(active.StandardIds));
    }

    [Fact]
    public async Task An_indexed_document_is_found_by_search()
    {
        await SignedInAsync();
        var rag = new RagClient();
        const string doc = @"C:\parts\bracket.sldprt";

        // Two chunks are indexed under one document path; asking for one result must return only
        // the chunk about M6 holes.
        var indexed = await rag.IndexAsync(doc, new[] { "The base plate is 10 mm aluminium.", "Four M6 holes on a 50 mm pattern." }, default);
        var found = await rag.SearchAsync("M6 holes", doc, 1, default);

        // A null Failure marks success, and Value then holds the count of indexed chunks.
        Assert.Null(indexed.Failure);
        Assert.Equal(2, indexed.Value.Chunks);
        Assert.Equal("Four M6 holes on a 50 mm pattern.", Assert.Single(found.Value));
    }

    [Fact]
    public async Task A_newer_version_is_offered_with_the_installers_digest()
    {
        var installer = Path.GetTempFileName();
        File.WriteAllText(installer, "installer bytes");
        try
        {
            var running = VersionCheckService.RunningVersion;
            // One major version above the running build is newer whatever its minor and build
            // numbers.
            var latest = new System.Version(running.Major + 1, 0, 0);
            await SignedInAsync(s => { s.Version = latest.ToString(); s.InstallerPath = installer; });
            var check = new VersionCheckService();
            VersionCheckService.UpdateInfo? offered = null;
            // The offer arrives only through the UpdateAvailable event, so the handler is attached
            // before CheckAsync runs.
            check.UpdateAvailable += info => offered = info;

            await check.CheckAsync();
            using var http = new HttpClient();
            var downloaded = await http.GetByteArrayAsync(offered!.InstallerUrl);
            using var sha = SHA256.Create();

            Assert.Equal(latest, offered.LatestVersion);
            // The digest is recomputed from the downloaded bytes as lowercase hex with no
            // separators, the form the offer must carry.
            Assert.Equal(BitConverter.ToString(sha.ComputeHash(downloaded)).Replace("-", "").ToLowerInvariant(), offered.InstallerSha256);
        }
        finally
        {
            File.Delete(installer);
        }
    }

    [Fact]
    public async Task An_applied_update_stages_the_launcher_which_runs_the_downloaded_bundle_and_writes_its_result()
    {
        // A stand-in bundle that installs nothing and records its arguments.
        var bundle = Path.GetTempFileName();
        // The runs file sits beside the bundle and is deleted with it in the finally block.
        var runs = bundle + ".runs";
        File.WriteAllText(bundle, $"#!/bin/sh\necho \"$*\" >> '{runs}'\n");
        try
        {
            var running = VersionCheckService.RunningVersion;
            await SignedInAsync(s => { s.Version = new System.Version(running.Major + 1, 0, 0).ToString(); s.InstallerPath = bundle; });
            var check = new VersionCheckService();
            VersionCheckService.UpdateInfo? offered = null;
            check.UpdateAvailable += info => offered = info;
            await check.CheckAsync();
            var update = new PluginUpdateService();
            // The download is given the offered digest, and only then is the launcher staged by
            // BeginApplyUpdate.
            await update.DownloadInstallerAsync(offered!.InstallerUrl, offered.InstallerSha256, null);

            update.BeginApplyUpdate(new SldWorksApplication(), offered.LatestVersion);

            JsonElement? result = null;
            // The launcher runs apart from the test, so its result file is polled every 250 ms for
            // up to two minutes (480 tries); read errors and half-written JSON are ignored until
            // it parses.
            for (var waited = 0; result is null && waited < 120_000; waited += 250)
            {
                await Task.Delay(250);
                try { result = JsonDocument.Parse(File.ReadAllText(UpdatePaths.LauncherResult)).RootElement; }
                catch (Exception ex) when (ex is IOException or JsonException) { }
            }
            // The bundle must have been run once with exactly the quiet and no-restart arguments.
            Assert.Equal("/quiet /norestart", File.ReadAllText(runs).Trim());
            // The install folder is the one beside the add-in, still holding the running build.
            Assert.Equal("install_no_op", result!.Value.GetProperty("outcome").GetString());
            Assert.Equal(running.ToString(), result.Value.GetProperty("installedVersion").GetString());
        }
        finally
        {
            File.Delete(bundle);
            File.Delete(runs);
        }
    }
}
