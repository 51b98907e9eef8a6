// Stand-in for the hosted VELLAFEN API: the account's text settings (company rules, drawing
// instructions), uploaded company-standard documents, protected paths, the reports the add-in sends
// (telemetry, feedback, diagnostics, run traces) and the version feed with its installer.
using System.Text;
using System.Text.Json.Nodes;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    private void MapAccountData()
    {
        TextSetting("/api/v1/company-rules", "rulesText", 60000, "rules_too_long");
        TextSetting("/api/v1/drawing-instructions", "instructionsText", 4000, "instructions_too_long");

        On("GET", "/api/v1/company-standards", call =>
        {
            lock (_gate)
                call.Reply(new JsonObject { ["documents"] = new JsonArray(call.Me.CompanyDocs.Select(d => (JsonNode)DocRow(d)).ToArray()) });
        });
        On("POST", "/api/v1/company-standards", call =>
        {
            var bytes = call.Body();
            var fileName = Path.GetFileName(call.Query("fileName") ?? "document.pdf");
            if (bytes.Length == 0) { call.Error(400, "empty_document", "The upload carried no bytes."); return; }
            var doc = new StoredFile
            {
                Id = "doc-" + NewToken().Substring(0, 16),
                FileName = fileName,
                ContentType = call.Request.ContentType ?? "application/pdf",
                Bytes = bytes,
                Sha256 = Sha256Hex(bytes),
                UploadedAt = NowMs(),
            };
            lock (_gate) call.Me.CompanyDocs.Add(doc);
            call.Reply(DocRow(doc), 201);
        });
        On("DELETE", "/api/v1/company-standards/{docId}", call =>
        {
            int removed;
            lock (_gate) removed = call.Me.CompanyDocs.RemoveAll(d => d.Id == call.Args["docId"]);
            if (removed == 0) call.Error(404, "not_found", "No document " + call.Args["docId"] + ".");
            else call.Reply(new JsonObject { ["success"] = true });
        });
        // The stand-in does not read PDFs: the digest lists the documents with no rules or topics drawn from them.
        On("GET", "/api/v1/company-standards/digest", call =>
        {
            lock (_gate)
                call.Reply(new JsonObject
                {
                    ["coreRules"] = new JsonArray(),
                    ["index"] = new JsonArray(call.Me.CompanyDocs.Select(d => (JsonNode)new JsonObject { ["fileName"] = d.FileName, ["topics"] = new JsonArray() }).ToArray()),
                });
        });
        On("GET", "/api/v1/company-standards/detail", call =>
            call.Error(404, "topic_not_found", "No section on '" + call.Query("topic") + "' was drawn from the documents."));

        On("GET", "/api/v1/protected-paths", call =>
        {
            lock (_gate) call.Reply(new JsonObject { ["rules"] = call.Me.ProtectedPaths.DeepClone() });
        });
        On("PUT", "/api/v1/protected-paths", call =>
        {
            var rules = call.Json()["rules"] as JsonArray ?? new JsonArray();
            lock (_gate) call.Me.ProtectedPaths = (JsonArray)rules.DeepClone();
            call.Reply(new JsonObject { ["rules"] = rules.DeepClone() });
        });

        Report("/api/v1/telemetry", a => a.Telemetry, lines: true);
        Report("/api/v1/feedback", a => a.Feedback, lines: false);
        Report("/api/v1/diagnostics", a => a.Diagnostics, lines: false);
        Report("/api/v1/observability/trace", a => a.Traces, lines: false);

        On("GET", "/api/v1/version", call =>
        {
            if (_settings.Version == null) { call.Error(404, "no_version", "The stand-in was started without a version to offer."); return; }
            var answer = new JsonObject { ["latestVersion"] = _settings.Version, ["installerUrl"] = "", ["installerSha256"] = "" };
            if (_settings.InstallerPath != null)
            {
                answer["installerUrl"] = BaseUrl + "/downloads/" + Uri.EscapeDataString(Path.GetFileName(_settings.InstallerPath));
                answer["installerSha256"] = Sha256Hex(File.ReadAllBytes(_settings.InstallerPath));
            }
            call.Reply(answer);
        }, authed: false);
        On("GET", "/downloads/{name}", call =>
        {
            var path = _settings.InstallerPath;
            if (path == null || call.Args["name"] != Path.GetFileName(path)) call.Error(404, "not_found");
            else call.Bytes(File.ReadAllBytes(path), "application/octet-stream", Path.GetFileName(path));
        }, authed: false);
    }

    private static JsonObject DocRow(StoredFile d) => new()
    {
        ["docId"] = d.Id,
        ["fileName"] = d.FileName,
        ["sizeBytes"] = d.Bytes.LongLength,
        ["uploadedAt"] = d.UploadedAt,
        ["digestStatus"] = "ready",
    };

    /// <summary>One text the account saves and reads back, refused past its character cap.</summary>
    private void TextSetting(string route, string field, int maxChars, string tooLong)
    {
        JsonObject Stored(Account account) => account.TextSettings.TryGetValue(route, out var held)
            ? (JsonObject)held.DeepClone()
            : new JsonObject { [field] = "", ["sharedWithOrg"] = false, ["orgId"] = account.OrgId, ["updatedAt"] = null, ["updatedBy"] = null };

        On("GET", route, call => { lock (_gate) call.Reply(Stored(call.Me)); });
        On("PUT", route, call =>
        {
            var text = (string?)call.Json()[field];
            if (text == null) { call.Error(400, "invalid_json", "The body carries no " + field + "."); return; }
            if (text.Length > maxChars) { call.Error(400, tooLong, "The text is longer than " + maxChars + " characters."); return; }
            lock (_gate)
            {
                call.Me.TextSettings[route] = new JsonObject
                {
                    [field] = text,
                    ["sharedWithOrg"] = false,
                    ["orgId"] = call.Me.OrgId,
                    ["updatedAt"] = NowMs(),
                    ["updatedBy"] = call.Me.Email,
                };
                call.Reply(Stored(call.Me));
            }
        });
    }

    /// <summary>A report route: what is sent is kept on the account.</summary>
    private void Report(string route, Func<Account, List<JsonNode>> list, bool lines) => On("POST", route, call =>
    {
        var text = call.Text();
        var entries = lines
            ? text.Split('\n').Where(l => l.Trim().Length > 0).Select(l => JsonNode.Parse(l)!).ToList()
            : new List<JsonNode> { JsonNode.Parse(string.IsNullOrWhiteSpace(text) ? "{}" : text)! };
        lock (_gate) list(call.Me).AddRange(entries);
        call.Reply(new JsonObject { ["accepted"] = entries.Count }, 202);
    });
}
