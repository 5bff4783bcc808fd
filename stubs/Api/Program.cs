// Api stand-in: a stand-in for the asset-registry API and the update download site,
// for local runs and tests. Serves data.json (re-read at each request) and the files in current/.
// Options: --port N (5080)  --data FILE (data.json)  --files DIR (current)  --key K (beltetec-local-key)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

// Command-line pairs override the defaults in opt, and each request then runs on its own task:
// Route picks a status and body by path, method and Bearer key, and Handle writes them, turning
// any exception from Route into a 500 JSON error. The query route keeps components modified after
// modTime, pages them with the cursor as a plain row offset (default limit 200), and lists deleted
// ids only on the first page when d=true.
var opt = new Dictionary<string, string> {
    ["port"] = "5080", ["key"] = "beltetec-local-key",
    ["data"] = Path.Combine(AppContext.BaseDirectory, "data.json"),
    ["files"] = Path.Combine(AppContext.BaseDirectory, "current") };
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (!args[i].StartsWith("--") || !opt.ContainsKey(args[i][2..])) { Console.Error.WriteLine("unknown option " + args[i]); return 2; }
    opt[args[i][2..]] = args[i + 1];
}
var json = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{opt["port"]}/");
listener.Start();
Console.WriteLine($"Api stand-in listening on http://127.0.0.1:{opt["port"]}");
while (true)
{
    var ctx = await listener.GetContextAsync();
    _ = Task.Run(() => Handle(ctx));
}

void Handle(HttpListenerContext ctx)
{
    var req = ctx.Request;
    int code; byte[] body; string type = "application/json";
    try { (code, body) = Route(req, ref type); }
    catch (Exception e) { (code, body) = Json(500, Error(e.Message)); }
    try
    {
        ctx.Response.StatusCode = code;
        ctx.Response.ContentType = type;
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
        ctx.Response.Close();
    }
    catch (Exception e) { Console.Error.WriteLine("response failed: " + e.Message); }
}

(int, byte[]) Route(HttpListenerRequest req, ref string type)
{
    string path = req.Url.AbsolutePath, method = req.HttpMethod;
    if (method == "GET" && path.StartsWith("/current/"))
    {
        string root = Path.GetFullPath(opt["files"]) + Path.DirectorySeparatorChar;
        string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path["/current/".Length..])));
        if (!file.StartsWith(root) || !File.Exists(file)) return Json(404, Error("not found"));
        type = "application/octet-stream";
        return (200, File.ReadAllBytes(file));
    }
    bool schema = method == "GET" && path == "/api/v1/integrations/schema";
    bool query = method == "GET" && path == "/api/v1/query";
    bool status = method == "POST" && path == "/api/v1/integrations/status";
    if (!schema && !query && !status) return Json(404, Error("not found"));
    if (req.Headers["Authorization"] != "Bearer " + opt["key"]) return Json(401, Error("missing or invalid api key"));
    if (status)
    {
        string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
        try
        {
            var node = JsonNode.Parse(text);
            Console.WriteLine("status: " + (node == null ? "null" : node.ToJsonString(json)));
            return Json(200, new JsonObject { ["result"] = "ok" });
        }
        catch (JsonException)
        {
            Console.WriteLine("status: invalid JSON: " + text);
            return Json(400, Error("invalid JSON"));
        }
    }
    var data = JsonNode.Parse(File.ReadAllText(opt["data"]));
    if (schema) return Json(200, new JsonObject { ["schema"] = data["schema"]?.DeepClone() ?? new JsonArray() });

    var q = req.QueryString;
    var fields = (q["f"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
    if (fields.Length == 0) return Json(400, Error("no attributes requested (f)"));
    var attributes = data["attributes"]?.AsObject() ?? new JsonObject();
    var headers = new JsonArray();
    foreach (var f in fields)
    {
        if (!attributes.ContainsKey(f)) return Json(400, Error("unknown attribute: " + f));
        headers.Add(new JsonObject { ["name"] = f, ["data_type"] = attributes[f]?.DeepClone() });
    }
    int limit = 200, offset = 0;
    if (q["limit"] != null && (!int.TryParse(q["limit"], out limit) || limit < 1)) return Json(400, Error("bad limit"));
    if (!string.IsNullOrEmpty(q["cursor"]) && (!int.TryParse(q["cursor"], out offset) || offset < 0)) return Json(400, Error("bad cursor"));
    DateTimeOffset? since = null;
    if (!string.IsNullOrEmpty(q["modTime"]))
    {
        // the program sends modTime unescaped, so its '+' arrives as a space
        if (!DateTimeOffset.TryParse(q["modTime"].Replace(' ', '+'), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t))
            return Json(400, Error("bad modTime: " + q["modTime"]));
        since = t;
    }
    bool Changed(JsonNode n) => since == null || DateTimeOffset.Parse((string)n["modified"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal) > since;

    var changed = (data["components"]?.AsArray() ?? new JsonArray()).Where(c => c != null && Changed(c)).ToList();
    var rows = new JsonArray();
    foreach (var c in changed.Skip(offset).Take(limit))
        rows.Add(new JsonArray(fields.Select(f => c[f]?.DeepClone()).ToArray()));
    var deleted = new JsonArray();
    if (q["d"] == "true" && offset == 0)
        foreach (var d in data["deleted"]?.AsArray() ?? new JsonArray())
            if (d != null && Changed(d)) deleted.Add(d["component_record_id"]?.DeepClone());
    return Json(200, new JsonObject {
        ["headers"] = headers, ["rows"] = rows,
        ["cursor"] = offset + limit < changed.Count ? (offset + limit).ToString() : "",
        ["deleted_components"] = deleted });
}

JsonObject Error(string message) => new JsonObject { ["error"] = message };
(int, byte[]) Json(int code, JsonNode node) => (code, Encoding.UTF8.GetBytes(node.ToJsonString(json)));
