// Stand-in for the hosted VELLAFEN API: company drawing standards (saved documents, the active one,
// their uploaded references and artifacts, the chosen template, readiness and readings). Drawings
// need a plan that includes them, so an unpaid account is refused. The stand-in reads no drawings
// itself: re-extraction and rule mining are refused, and readings and rules answer from the store.
using System.Text.Json.Nodes;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    private void MapStandards()
    {
        const string Root = "/api/v1/drawing-standards";
        Drawings("GET", Root, call =>
        {
            lock (_gate)
                call.Reply(new JsonObject
                {
                    ["standards"] = new JsonArray(call.Me.Standards.Values.OrderBy(s => s.UpdatedAt).Select(s => (JsonNode)Row(s)).ToArray()),
                });
        });
        Drawings("POST", Root, SaveStandard);
        Drawings("POST", Root + "/create", CreateStandard);
        Drawings("GET", Root + "/active", call =>
        {
            lock (_gate)
            {
                var active = call.Me.Standards.Values.FirstOrDefault(IsActive);
                if (active == null) call.Error(404, "no_active_standard", "No standard is active.");
                else call.Reply(active.Document.DeepClone());
            }
        });
        Drawings("PUT", Root + "/deactivate", call =>
        {
            lock (_gate) foreach (var s in call.Me.Standards.Values) s.Document["isActive"] = false;
            call.Reply(new JsonObject { ["success"] = true });
        });
        Drawings("GET", Root + "/{id}", call => WithStandard(call, s => call.Reply(s.Document.DeepClone())));
        Drawings("PATCH", Root + "/{id}", call =>
        {
            var name = ((string?)call.Json()["displayName"])?.Trim();
            WithStandard(call, s =>
            {
                if (string.IsNullOrEmpty(name)) { call.Error(400, "name_required"); return; }
                s.Document["displayName"] = name;
                s.UpdatedAt = NowMs();
                call.Reply(Row(s));
            });
        });
        Drawings("DELETE", Root + "/{id}", call => WithStandard(call, s =>
        {
            call.Me.Standards.Remove(s.StandardId);
            call.Reply(new JsonObject { ["success"] = true });
        }));
        Drawings("PUT", Root + "/{id}/activate", call => WithStandard(call, s =>
        {
            foreach (var other in call.Me.Standards.Values) other.Document["isActive"] = other == s;
            s.UpdatedAt = NowMs();
            call.Reply(Row(s));
        }));
        Drawings("GET", Root + "/{id}/rules", call => WithStandard(call, s =>
        {
            if (s.RuleSet == null) call.Error(404, "rules_not_found", "No rules were mined for this standard.");
            else call.Reply(s.RuleSet.DeepClone());
        }));
        Drawings("POST", Root + "/{id}/rules/mine", call => WithStandard(call, s =>
            call.Error(503, "mining_unavailable", "The stand-in mines no rules from drawings.")));
        Drawings("GET", Root + "/{id}/readings", call => WithStandard(call, s =>
        {
            if (s.Readings.Count == 0) call.Error(404, "readings_not_found", "No reading is stored for this standard.");
            else call.Reply(new JsonObject
            {
                ["schemaVersion"] = 1,
                ["readings"] = new JsonArray(s.Readings.Select(r => r.DeepClone()).ToArray()),
            });
        }));
        Drawings("POST", Root + "/{id}/reextractions", call =>
        {
            var asked = call.Json();
            WithStandard(call, s =>
            {
                var reading = new JsonObject
                {
                    ["fingerprint"] = (string?)Field(asked, "fingerprint") ?? "",
                    ["sheet"] = (string?)Field(asked, "sheet"),
                    ["state"] = "failed",
                    ["attempts"] = 1,
                    ["startedAtMs"] = NowMs(),
                    ["finishedAtMs"] = NowMs(),
                    ["failure"] = "The stand-in reads no drawings.",
                };
                s.Readings.RemoveAll(r => (string?)r["fingerprint"] == (string?)reading["fingerprint"] && (string?)r["sheet"] == (string?)reading["sheet"]);
                s.Readings.Add(reading);
                call.Reply(new JsonObject { ["state"] = "failed" });
            });
        });
        Drawings("GET", Root + "/{id}/readiness", call => WithStandard(call, s => call.Reply(Readiness(s))));
        Drawings("POST", Root + "/{id}/references", call =>
        {
            var bytes = call.Body();
            var fingerprint = call.Query("fingerprint") ?? "";
            WithStandard(call, s =>
            {
                var file = Upload(call, s, bytes, "ref");
                file.Fields["fingerprint"] = fingerprint;
                s.References.RemoveAll(r => (string?)r.Fields["fingerprint"] == fingerprint);
                s.References.Add(file);
                call.Reply(new JsonObject { ["s3Key"] = file.Key });
            });
        });
        Drawings("GET", Root + "/{id}/artifacts", call => WithStandard(call, s => call.Reply(new JsonObject
        {
            ["artifacts"] = new JsonArray(s.Artifacts.Select(a => (JsonNode)ArtifactRow(a)).ToArray()),
        })));
        Drawings("POST", Root + "/{id}/artifacts", call =>
        {
            var bytes = call.Body();
            WithStandard(call, s =>
            {
                var sha = Sha256Hex(bytes);
                var existing = s.Artifacts.FirstOrDefault(a => a.Sha256 == sha);
                var artifact = existing ?? Upload(call, s, bytes, "art");
                foreach (var field in new[] { "partType", "partTypeSource", "pairId" })
                    if (call.Query(field) is { } value) artifact.Fields[field] = value;
                if (existing == null) s.Artifacts.Add(artifact);
                var row = ArtifactRow(artifact);
                row["alreadyExisted"] = existing != null;
                call.Reply(row);
            });
        });
        Drawings("GET", Root + "/{id}/artifacts/{artifactId}/content", call => WithArtifact(call, (s, a) => call.Bytes(a.Bytes, a.ContentType, a.FileName)));
        Drawings("DELETE", Root + "/{id}/artifacts/{artifactId}", call => WithArtifact(call, (s, a) =>
        {
            s.Artifacts.Remove(a);
            if ((string?)s.ActiveTemplate?["artifactId"] == a.Id) s.ActiveTemplate = null;
            call.Reply(new JsonObject { ["success"] = true });
        }));
        Drawings("PUT", Root + "/{id}/artifacts/{artifactId}/part-type", call =>
        {
            var body = call.Json();
            WithArtifact(call, (s, a) =>
            {
                foreach (var pair in body) a.Fields[pair.Key] = pair.Value?.DeepClone();
                call.Reply(ArtifactRow(a));
            });
        });
        Drawings("PUT", Root + "/{id}/active-template", call =>
        {
            var body = call.Json();
            WithStandard(call, s =>
            {
                var artifactId = (string?)body["artifactId"];
                var artifact = s.Artifacts.FirstOrDefault(a => a.Id == artifactId);
                if (artifactId != null && artifact == null) { call.Error(404, "artifact_not_found"); return; }
                s.ActiveTemplate = new JsonObject
                {
                    ["artifactId"] = artifactId,
                    ["fileName"] = artifact?.FileName,
                    ["choice"] = (string?)body["choice"] ?? "uploaded",
                    ["mode"] = (string?)body["choice"] ?? "uploaded",
                };
                call.Reply(s.ActiveTemplate.DeepClone());
            });
        });
        Drawings("GET", Root + "/{id}/active-template/content", call => WithStandard(call, s =>
        {
            var artifact = s.Artifacts.FirstOrDefault(a => a.Id == (string?)s.ActiveTemplate?["artifactId"]);
            if (artifact == null) call.Error(404, "no_active_template");
            else call.Bytes(artifact.Bytes, artifact.ContentType, artifact.FileName);
        }));
    }

    /// <summary>A drawing-standards route: only a plan that includes drawings reaches it.</summary>
    private void Drawings(string method, string template, Action<Call> handler) => On(method, template, call =>
    {
        string plan;
        lock (_gate) plan = call.Me.Plan;
        if (!Plans.Drawings(plan)) call.Error(403, "drawings_not_in_plan", "The " + plan + " plan does not include Drawings.");
        else handler(call);
    });

    private static bool IsActive(Standard s) => (bool?)s.Document["isActive"] == true;

    private void WithStandard(Call call, Action<Standard> handler)
    {
        lock (_gate)
        {
            if (call.Me.Standards.TryGetValue(call.Args["id"], out var standard)) handler(standard);
            else call.Error(404, "standard_not_found", "No standard " + call.Args["id"] + ".");
        }
    }

    private void WithArtifact(Call call, Action<Standard, StoredFile> handler) => WithStandard(call, s =>
    {
        var artifact = s.Artifacts.FirstOrDefault(a => a.Id == call.Args["artifactId"]);
        if (artifact == null) call.Error(404, "artifact_not_found", "No artifact " + call.Args["artifactId"] + ".");
        else handler(s, artifact);
    });

    private static JsonObject Row(Standard s) => new()
    {
        ["standardId"] = s.StandardId,
        ["displayName"] = (string?)s.Document["displayName"] ?? s.StandardId,
        ["createdBy"] = s.CreatedBy,
        ["isActive"] = IsActive(s),
        ["version"] = (int?)s.Document["version"] ?? 0,
        ["status"] = (string?)s.Document["status"],
        ["updatedAt"] = s.UpdatedAt,
    };

    private void SaveStandard(Call call)
    {
        var document = call.Json()["standard"] as JsonObject;
        var id = (string?)document?["standardId"];
        if (document == null || string.IsNullOrWhiteSpace(id)) { call.Error(400, "invalid_standard", "The body carries no standard with a standardId."); return; }
        document = (JsonObject)document.DeepClone();
        lock (_gate)
        {
            if (!call.Me.Standards.TryGetValue(id!, out var standard))
                call.Me.Standards[id!] = standard = new Standard { StandardId = id!, CreatedBy = call.Me.Email };
            if (document["displayName"] == null && standard.Document["displayName"] is { } name) document["displayName"] = name.DeepClone();
            standard.Document = document;
            standard.UpdatedAt = NowMs();
            if (IsActive(standard))
                foreach (var other in call.Me.Standards.Values) if (other != standard) other.Document["isActive"] = false;
            call.Reply(Row(standard));
        }
    }

    private void CreateStandard(Call call)
    {
        var body = call.Json();
        var name = ((string?)body["displayName"])?.Trim();
        var key = (string?)body["idempotencyKey"];
        if (string.IsNullOrEmpty(name)) { call.Error(400, "name_required", "A standard needs a name."); return; }
        lock (_gate)
        {
            var again = key == null ? null : call.Me.Standards.Values.FirstOrDefault(s => s.IdempotencyKey == key);
            if (again != null) { call.Reply(Row(again)); return; }
            var standard = new Standard
            {
                StandardId = "std-" + NewToken().Substring(0, 16),
                CreatedBy = call.Me.Email,
                IdempotencyKey = key,
                UpdatedAt = NowMs(),
            };
            standard.Document = new JsonObject
            {
                ["standardId"] = standard.StandardId,
                ["displayName"] = name,
                ["version"] = 0,
                ["status"] = "Draft",
                ["isActive"] = (bool?)body["activate"] == true,
            };
            if (IsActive(standard))
                foreach (var other in call.Me.Standards.Values) other.Document["isActive"] = false;
            call.Me.Standards[standard.StandardId] = standard;
            call.Reply(Row(standard), 201);
        }
    }

    private StoredFile Upload(Call call, Standard s, byte[] bytes, string prefix)
    {
        var fileName = Path.GetFileName(call.Query("fileName") ?? prefix);
        var id = prefix + "-" + NewToken().Substring(0, 16);
        return new StoredFile
        {
            Id = id,
            Key = call.Me.Sub + "/standards/" + s.StandardId + "/" + id + "/" + fileName,
            FileName = fileName,
            Bytes = bytes,
            Sha256 = Sha256Hex(bytes),
            UploadedAt = NowMs(),
        };
    }

    /// <summary>The artifact kind, from the file's extension.</summary>
    private static string ArtifactType(string fileName) => Path.GetExtension(fileName).ToLowerInvariant() switch
    {
        ".slddrw" => "drawing",
        ".sldprt" or ".sldasm" => "model",
        ".drwdot" => "template",
        ".pdf" => "pdf",
        ".dwg" or ".dxf" => "cad",
        ".png" or ".jpg" or ".jpeg" => "image",
        _ => "other",
    };

    private static JsonObject ArtifactRow(StoredFile a)
    {
        var row = new JsonObject
        {
            ["artifactId"] = a.Id,
            ["fileName"] = a.FileName,
            ["displayName"] = a.FileName,
            ["artifactType"] = ArtifactType(a.FileName),
            ["sizeBytes"] = a.Bytes.LongLength,
            ["sha256"] = a.Sha256,
            ["uploadedAt"] = a.UploadedAt,
        };
        foreach (var pair in a.Fields) row[pair.Key] = pair.Value?.DeepClone();
        return row;
    }

    /// <summary>Readiness counted from what the standard holds.</summary>
    private static JsonObject Readiness(Standard s)
    {
        int drawings = s.Artifacts.Count(a => ArtifactType(a.FileName) is "drawing" or "pdf" or "cad" or "image");
        int models = s.Artifacts.Count(a => ArtifactType(a.FileName) == "model");
        int paired = s.Artifacts.Count(a => ArtifactType(a.FileName) == "model" && a.Fields["pairId"] != null);
        int version = (int?)s.Document["version"] ?? 0;
        return new JsonObject
        {
            ["baseStatus"] = version > 0 ? "ready" : "none",
            ["learningStatus"] = s.RuleSet != null ? "learned" : drawings > 0 ? "collecting" : "none",
            ["healthStatus"] = s.Readings.Any(r => (string?)r["state"] == "failed") ? "degraded" : "ok",
            ["displayName"] = (string?)s.Document["displayName"],
            ["counts"] = new JsonObject
            {
                ["referenceDrawings"] = drawings,
                ["learnableReferences"] = s.References.Count,
                ["sourceModels"] = models,
                ["pairableModels"] = paired,
            },
            ["activeTemplate"] = s.ActiveTemplate?.DeepClone(),
        };
    }
}
