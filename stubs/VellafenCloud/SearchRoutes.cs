// Stand-in for the hosted VELLAFEN API: embeddings (hashed bag-of-words vectors computed from the
// text), the document index (rag/index, rag/search), the pipeline's search-index proxy
// (pipeline/opensearch, a small in-memory index that runs the queries the pipeline sends) and the
// web research routes, which answer with no results because the stand-in has no internet.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VellafenCloud;

public sealed partial class CloudServer
{
    /// <summary>The pipeline's configured vector size, so its size check holds.</summary>
    private const int VectorSize = 1536;
    private static readonly Regex Word = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);

    private void MapSearch()
    {
        On("POST", "/api/v1/embeddings", call =>
        {
            var inputs = call.Json()["input"] as JsonArray ?? new JsonArray();
            call.Reply(new JsonObject
            {
                ["embeddings"] = new JsonArray(inputs.Select(i => (JsonNode)Vector(Embed((string?)i ?? ""))).ToArray()),
                ["model"] = "hashed-bag-of-words-" + VectorSize,
            });
        });
        On("POST", "/api/v1/rag/index", call =>
        {
            var body = call.Json();
            var docId = (string?)body["docId"] ?? "";
            var chunks = (body["chunks"] as JsonArray ?? new JsonArray()).Select(c => (string?)c ?? "").Where(c => c.Length > 0).ToList();
            lock (_gate) call.Me.RagDocs[docId] = chunks;
            call.Reply(new JsonObject { ["docId"] = docId, ["indexed"] = chunks.Count, ["retained"] = true });
        });
        On("POST", "/api/v1/rag/search", call =>
        {
            var body = call.Json();
            var query = Embed((string?)body["query"] ?? "");
            int topK = (int?)body["topK"] is { } k && k > 0 ? k : 5;
            List<string> chunks;
            lock (_gate) chunks = call.Me.RagDocs.TryGetValue((string?)body["docId"] ?? "", out var held) ? held.ToList() : new List<string>();
            var hits = chunks.Select(c => (content: c, score: Dot(query, Embed(c))))
                .Where(h => h.score > 0).OrderByDescending(h => h.score).Take(topK)
                .Select(h => (JsonNode)new JsonObject { ["content"] = h.content, ["score"] = h.score });
            call.Reply(new JsonObject { ["results"] = new JsonArray(hits.ToArray()) });
        });
        On("POST", "/api/v1/web-search", call => call.Reply(new JsonObject { ["results"] = new JsonArray() }));
        On("POST", "/api/v1/web-fetch", call => call.Reply(new JsonObject
        {
            ["url"] = (string?)call.Json()["url"],
            ["text"] = "",
            ["truncated"] = false,
            ["error"] = "The stand-in has no internet access.",
        }));
        On("POST", "/api/v1/pipeline/opensearch", call =>
        {
            var body = call.Json();
            var (status, answer) = SearchIndex(call.Me, ((string?)body["method"] ?? "GET").ToUpperInvariant(),
                (string?)body["path"] ?? "/", (string?)body["body"]);
            call.Reply(new JsonObject { ["statusCode"] = status, ["body"] = answer?.ToJsonString() ?? "" });
        });
    }

    /// <summary>A unit vector of hashed word counts: texts sharing words point the same way.</summary>
    private static float[] Embed(string text)
    {
        var vector = new float[VectorSize];
        foreach (Match word in Word.Matches(text.ToLowerInvariant()))
        {
            uint hash = 2166136261;
            foreach (char c in word.Value) hash = (hash ^ c) * 16777619;
            vector[hash % VectorSize] += (hash & 0x80000000) == 0 ? 1f : -1f;
        }
        var length = Math.Sqrt(vector.Sum(v => (double)v * v));
        if (length > 0)
            for (int i = 0; i < vector.Length; i++) vector[i] = (float)(vector[i] / length);
        return vector;
    }

    private static JsonArray Vector(float[] vector) => new(vector.Select(v => (JsonNode)v).ToArray());

    private static float Dot(float[] a, float[] b)
    {
        float sum = 0;
        for (int i = 0; i < Math.Min(a.Length, b.Length); i++) sum += a[i] * b[i];
        return sum;
    }

    private static float Cosine(JsonNode? stored, float[] query)
    {
        var values = (stored as JsonArray ?? new JsonArray()).Select(v => (float?)v ?? 0f).ToArray();
        double dot = 0, a = 0, b = 0;
        for (int i = 0; i < Math.Min(values.Length, query.Length); i++)
        {
            dot += values[i] * query[i];
            a += values[i] * values[i];
            b += query[i] * query[i];
        }
        return a == 0 || b == 0 ? 0f : (float)(dot / Math.Sqrt(a * b));
    }

    /// <summary>The index operations the pipeline sends through the proxy, run on this account's in-memory indices.</summary>
    private (int Status, JsonNode? Body) SearchIndex(Account account, string method, string path, string? body)
    {
        var segments = path.Split('?')[0].Trim('/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        lock (_gate)
        {
            if (segments.Length == 1 && segments[0] == "_bulk")
                return (200, Bulk(account, body ?? ""));
            if (segments.Length == 0) return (400, IndexError("no index named"));
            var index = segments[0];
            account.Indices.TryGetValue(index, out var docs);
            var op = segments.Length > 1 ? segments[1] : "";
            switch (op, method)
            {
                case ("", "HEAD"):
                    return (docs != null ? 200 : 404, null);
                case ("", "PUT"):
                    if (docs != null) return (400, IndexError("resource_already_exists_exception"));
                    account.Indices[index] = new List<JsonObject>();
                    account.IndexMappings[index] = JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body!) ?? new JsonObject();
                    return (200, new JsonObject { ["acknowledged"] = true, ["index"] = index });
                case ("", "DELETE"):
                    account.IndexMappings.Remove(index);
                    return account.Indices.Remove(index) ? (200, new JsonObject { ["acknowledged"] = true }) : (404, IndexError("index_not_found_exception"));
            }
            if (docs == null && !(op == "_doc" && method != "GET"))
                return (404, IndexError("index_not_found_exception"));
            switch (op)
            {
                case "_mapping" or "":
                    var mapping = account.IndexMappings.TryGetValue(index, out var held) ? held : new JsonObject();
                    // A plain GET of the index returns only its mappings, while OpenSearch's index
                    // GET also returns the index's aliases and settings.
                    return (200, new JsonObject { [index] = new JsonObject { ["mappings"] = Field(mapping, "mappings")?.DeepClone() ?? new JsonObject() } });
                case "_doc":
                    if (docs == null) account.Indices[index] = docs = new List<JsonObject>();
                    if (method == "GET")
                    {
                        var found = docs.FirstOrDefault(d => segments.Length > 2 && (string?)d["_id"] == segments[2]);
                        return found == null
                            ? (404, new JsonObject { ["_index"] = index, ["found"] = false })
                            : (200, new JsonObject { ["_index"] = index, ["_id"] = found["_id"]?.DeepClone(), ["found"] = true, ["_source"] = found["_source"]?.DeepClone() });
                    }
                    var id = segments.Length > 2 ? segments[2] : NewToken().Substring(0, 20);
                    // Writing a document over an existing id replaces it but still answers 201
                    // with result created, where OpenSearch answers 200 with result updated.
                    docs.RemoveAll(d => (string?)d["_id"] == id);
                    docs.Add(new JsonObject { ["_id"] = id, ["_source"] = JsonNode.Parse(body ?? "{}") });
                    return (201, new JsonObject { ["_index"] = index, ["_id"] = id, ["result"] = "created" });
                case "_search":
                    return (200, Search(index, docs!, JsonNode.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body!) as JsonObject ?? new JsonObject()));
                case "_delete_by_query":
                    var query = Field(JsonNode.Parse(body ?? "{}"), "query");
                    int deleted = docs!.RemoveAll(d => Matches(query, d["_source"] as JsonObject ?? new JsonObject()));
                    return (200, new JsonObject { ["deleted"] = deleted });
                // Documents are searchable as soon as they are stored, so this refresh does
                // nothing. In OpenSearch, new documents become searchable only after a refresh.
                case "_refresh":
                    return (200, new JsonObject { ["_shards"] = new JsonObject { ["failed"] = 0 } });
                default:
                    return (400, IndexError("the stand-in does not run " + op));
            }
        }
    }

    /// <summary>
    /// The body's status is always 400, even when the reply's status is 404, whereas OpenSearch
    /// puts the reply's own status in the error body.
    /// </summary>
    private static JsonObject IndexError(string type) => new() { ["error"] = new JsonObject { ["type"] = type }, ["status"] = 400 };

    private JsonObject Bulk(Account account, string body)
    {
        var items = new JsonArray();
        var lines = body.Split('\n').Where(l => l.Trim().Length > 0).ToList();
        // Each pair of non-blank lines is read as an action line and a document line, and every
        // action stores its document, replacing any document with the same id. OpenSearch's bulk
        // API also takes delete and update actions, and its create fails on an existing id. Here
        // every item reports 201 and created, and errors is always false.
        for (int i = 0; i + 1 < lines.Count; i += 2)
        {
            var action = JsonNode.Parse(lines[i]) as JsonObject ?? new JsonObject();
            var target = Field(action, "index") ?? Field(action, "create");
            var index = (string?)Field(target, "_index") ?? "";
            var id = (string?)Field(target, "_id") ?? NewToken().Substring(0, 20);
            if (!account.Indices.TryGetValue(index, out var docs)) account.Indices[index] = docs = new List<JsonObject>();
            docs.RemoveAll(d => (string?)d["_id"] == id);
            docs.Add(new JsonObject { ["_id"] = id, ["_source"] = JsonNode.Parse(lines[i + 1]) });
            items.Add(new JsonObject { ["index"] = new JsonObject { ["_index"] = index, ["_id"] = id, ["status"] = 201, ["result"] = "created" } });
        }
        return new JsonObject { ["took"] = 0, ["errors"] = false, ["items"] = items };
    }

    private static JsonObject Search(string index, List<JsonObject> docs, JsonObject request)
    {
        var query = Field(request, "query");
        int size = (int?)Field(request, "size") ?? 10;
        IEnumerable<(JsonObject Doc, double Score)> hits;
        if (Field(query, "knn") is JsonObject knn && knn.FirstOrDefault() is var field && field.Value is JsonObject spec)
        {
            var wanted = (Field(spec, "vector") as JsonArray ?? new JsonArray()).Select(v => (float?)v ?? 0f).ToArray();
            int k = (int?)Field(spec, "k") ?? size;
            hits = docs.Where(d => Matches(Field(spec, "filter"), Source(d)))
                .Select(d => (d, (1.0 + Cosine(Source(d)[field.Key], wanted)) / 2.0))
                .OrderByDescending(h => h.Item2).Take(k);
        }
        else
        {
            hits = docs.Where(d => Matches(query, Source(d))).Select(d => (d, 1.0));
        }
        // Only the first sort rule is applied, and values are compared by their JSON text, so 10
        // sorts before 9. OpenSearch sorts numbers by value and applies every rule in turn.
        foreach (var order in Field(request, "sort") as JsonArray ?? new JsonArray())
        {
            if (order is not JsonObject by || by.Count == 0) continue;
            var rule = by.First();
            bool descending = string.Equals((string?)Field(rule.Value, "order") ?? (rule.Value as JsonValue)?.ToString(), "desc", StringComparison.OrdinalIgnoreCase);
            hits = descending
                ? hits.OrderByDescending(h => Source(h.Doc)[rule.Key]?.ToJsonString(), StringComparer.Ordinal)
                : hits.OrderBy(h => Source(h.Doc)[rule.Key]?.ToJsonString(), StringComparer.Ordinal);
            break;
        }
        var all = hits.ToList();
        var excludes = (Field(Field(request, "_source"), "excludes") as JsonArray ?? new JsonArray()).Select(e => (string?)e).ToList();
        var rows = all.Take(size).Select(h =>
        {
            var source = (JsonObject)Source(h.Doc).DeepClone();
            foreach (var name in excludes) if (name != null) source.Remove(name);
            return (JsonNode)new JsonObject { ["_index"] = index, ["_id"] = h.Doc["_id"]?.DeepClone(), ["_score"] = h.Score, ["_source"] = source };
        });
        return new JsonObject
        {
            ["took"] = 0,
            ["timed_out"] = false,
            ["hits"] = new JsonObject
            {
                ["total"] = new JsonObject { ["value"] = all.Count, ["relation"] = "eq" },
                ["max_score"] = all.Count > 0 ? all.Max(h => h.Score) : null,
                ["hits"] = new JsonArray(rows.ToArray()),
            },
        };
    }

    private static JsonObject Source(JsonObject doc) => doc["_source"] as JsonObject ?? new JsonObject();

    /// <summary>match_all, term, terms, match, exists and bool (must, filter, should, must_not).</summary>
    private static bool Matches(JsonNode? query, JsonObject source)
    {
        if (query is not JsonObject q || q.Count == 0) return true;
        foreach (var clause in q)
        {
            // A match clause passes when the field's text contains any query word as a substring,
            // so cat matches category, while OpenSearch matches whole analysed terms. A clause
            // type not listed here matches nothing, where OpenSearch rejects the query.
            bool ok = clause.Key switch
            {
                "match_all" => true,
                "term" => clause.Value is JsonObject term && term.All(t => Same(source[t.Key], Field(t.Value, "value") ?? t.Value)),
                "terms" => clause.Value is JsonObject terms && terms.All(t => (t.Value as JsonArray ?? new JsonArray()).Any(v => Same(source[t.Key], v))),
                "match" => clause.Value is JsonObject match && match.All(m =>
                    Word.Matches(((string?)(Field(m.Value, "query") ?? m.Value) ?? "").ToLowerInvariant()).Cast<Match>()
                        .Any(w => (source[m.Key]?.ToString() ?? "").ToLowerInvariant().Contains(w.Value))),
                "exists" => source[(string?)Field(clause.Value, "field") ?? ""] != null,
                "bool" => Clauses(clause.Value, "must").All(c => Matches(c, source))
                          && Clauses(clause.Value, "filter").All(c => Matches(c, source))
                          && !Clauses(clause.Value, "must_not").Any(c => Matches(c, source))
                          && (Clauses(clause.Value, "should") is var should && (should.Count == 0 || should.Any(c => Matches(c, source)))),
                _ => false,
            };
            if (!ok) return false;
        }
        return true;
    }

    private static List<JsonNode?> Clauses(JsonNode? boolQuery, string name) => Field(boolQuery, name) switch
    {
        JsonArray many => many.ToList(),
        JsonObject one => new List<JsonNode?> { one },
        _ => new List<JsonNode?>(),
    };

    private static bool Same(JsonNode? stored, JsonNode? wanted)
    {
        if (stored is JsonArray many) return many.Any(s => Same(s, wanted));
        return stored != null && wanted != null && stored.ToString() == wanted.ToString();
    }
}
