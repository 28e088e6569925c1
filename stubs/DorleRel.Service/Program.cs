// Stand-in for the DorleRel service (the vendor's program on the user's PC, not in this repository):
// a minimal API implementing shared/api.md.
// Start: dotnet run --project stubs/DorleRel.Service -- --env <client .env> --data <folder>
using System.Text.Json;
using System.Text.RegularExpressions;
using DorleRel.Service;

var builder = WebApplication.CreateBuilder(args);
var store = new Store(Path.GetFullPath(builder.Configuration["data"] ?? "data"), Path.GetFullPath(builder.Configuration["env"] ?? ".env"));
builder.WebHost.UseUrls($"http://localhost:{store.ReadPort()}");
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.Encoder = Store.Json.Encoder);
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
var app = builder.Build();
var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

static IResult Err(int status, string message) => Results.Json(new { error = message }, statusCode: status);
static string NewId() => Guid.NewGuid().ToString("N");
static string Safe(string name) => Regex.Replace(name.Trim(), @"[^\w.-]+", "-").Trim('-') is { Length: > 0 } s ? s : "x";
static bool Invalid(Query q) => string.IsNullOrWhiteSpace(q.Name) || string.IsNullOrWhiteSpace(q.Sql);
static bool Swap<T>(List<T> list, string id, T item) where T : IHasId
{
    var i = list.FindIndex(x => x.Id == id);
    if (i >= 0) list[i] = item;
    return i >= 0;
}
DbCfg? FindDb(string? id) => store.Get(s => s.Databases.Find(d => d.Id == id));

// Toda falha vira { error } (requisição inválida: 400; o resto: 500).
app.Use(async (ctx, next) =>
{
    try { await next(); }
    catch (Exception ex) when (!ctx.Response.HasStarted)
    {
        var bad = ex as BadHttpRequestException;
        ctx.Response.StatusCode = bad?.StatusCode ?? 500;
        await ctx.Response.WriteAsJsonAsync(new { error = bad != null ? "Requisição inválida: " + ex.Message : ex.Message });
    }
});

app.MapGet("/api/health", () => new { status = "ok" });

// Sistemas (bancos das lojas)
app.MapGet("/api/databases", () => store.Get(s => s.Databases.ToList()));
app.MapPost("/api/databases", (DbCfg c) => { c.Id = NewId(); store.Do(s => s.Databases.Add(c)); return c; });
app.MapPut("/api/databases/{id}", (string id, DbCfg c) =>
{
    c.Id = id;
    return store.Do(s => Swap(s.Databases, id, c)) ? Results.Ok() : Err(404, "Sistema não encontrado.");
});
app.MapDelete("/api/databases/{id}", (string id) =>
    store.Do(s => s.Databases.RemoveAll(d => d.Id == id)) > 0 ? Results.Ok() : Err(404, "Sistema não encontrado."));
app.MapPost("/api/databases/{id}/test", async (string id, DbCfg c) =>
{
    try { await Db.Rows(c, "select 1", null); return new Op(true, Message: "Conexão OK."); }
    catch (Exception ex) { return new Op(false, Error: ex.Message); }
});

// Empresas de um sistema: Arius lê a tabela EMPRESAS; VR usa as guardadas em EmpresaIds.
async Task<List<Empresa>> EmpresasOf(DbCfg c)
{
    if (Db.IsArius(c)) return await Db.Empresas(c);
    var ids = c.EmpresaIds ?? FindDb(c.Id)?.EmpresaIds ?? [];
    return store.Get(s => s.Empresas.Where(e => ids.Contains(e.Id)).OrderBy(e => e.Id).ToList());
}
app.MapPost("/api/databases/empresas", async (DbCfg c) =>
{
    try { return new { empresas = await EmpresasOf(c), error = "" }; }
    catch (Exception ex) { return new { empresas = new List<Empresa>(), error = ex.Message }; }
});

// TNS
app.MapGet("/api/tns/detect", () => Tns.Detect() is { } path ? new { path, error = "" }
    : new { path = "", error = "TNS_ADMIN não encontrado: defina TNS_ADMIN ou ORACLE_HOME com um tnsnames.ora." });
app.MapGet("/api/tns/entries", (string? path) =>
    string.IsNullOrWhiteSpace(path) ? Err(400, "Informe a pasta do TNS_ADMIN.")
    : Tns.FileIn(path.Trim()) is { } file ? Results.Ok(Tns.Parse(File.ReadAllText(file)))
    : Err(404, $"tnsnames.ora não encontrado em \"{path}\"."));

// Consultas
app.MapGet("/api/queries", () => store.Get(s => s.Queries.ToList()));
app.MapPost("/api/queries", (Query q) =>
{
    if (Invalid(q)) return Err(400, "Informe o nome e o SQL da consulta.");
    q.Id = NewId();
    store.Do(s => s.Queries.Add(q));
    return Results.Ok(q);
});
app.MapPut("/api/queries/{id}", (string id, Query q) =>
{
    if (Invalid(q)) return Err(400, "Informe o nome e o SQL da consulta.");
    q.Id = id;
    return store.Do(s => Swap(s.Queries, id, q)) ? Results.Ok() : Err(404, "Consulta não encontrada.");
});
app.MapDelete("/api/queries/{id}", (string id) =>
    store.Do(s => s.Queries.RemoveAll(q => q.Id == id)) > 0 ? Results.Ok() : Err(404, "Consulta não encontrada."));

app.MapPost("/api/queries/preview", async (PreviewReq r) =>
{
    if (FindDb(r.DbConfigId) is not { } db) return Err(404, "Sistema não encontrado.");
    if (string.IsNullOrWhiteSpace(r.Sql)) return Err(400, "Informe o SQL da consulta.");
    try
    {
        var rows = await Db.Rows(db, r.Sql, db.EmpresaIds is [var first, ..] ? first : null);
        return Results.Ok(new Op(true, rows.Count, $"{rows.Count} linha(s)."));
    }
    catch (Exception ex) { return Results.Ok(new Op(false, Error: ex.Message)); }
});

// Uma execução: arquivo em results/, webhook, QueryResult e contadores do dia. Devolve (linhas, erro).
// A empresa vem das do próprio sistema (own; Arius: tabela EMPRESAS), senão das guardadas.
async Task<(int Rows, string Error)> RunOnce(Query q, DbCfg db, int? empresaId, List<Empresa> own)
{
    var emp = own.Find(e => e.Id == empresaId) ?? store.Get(s => s.Empresas.Find(e => e.Id == empresaId));
    int count = 0;
    string file = "", error = "";
    try
    {
        var rows = await Db.Rows(db, q.Sql, empresaId);
        count = rows.Count;
        file = Path.Combine(store.ResultsDir, $"{DateTime.Now:yyyyMMdd-HHmmss-fff}_{Safe(q.Name)}_{empresaId?.ToString() ?? "todas"}_{NewId()[..6]}.json");
        await File.WriteAllTextAsync(file, JsonSerializer.Serialize(rows, Store.Json));
        if (!string.IsNullOrWhiteSpace(q.WebhookUrl))
        {
            HttpResponseMessage resp;
            var body = JsonSerializer.Serialize(new { consulta = q.Name, empresa = empresaId, cnpj = emp?.CnpjCpf ?? "", linhas = rows }, Store.Json);
            try { resp = await http.PostAsync(q.WebhookUrl, new StringContent(body, System.Text.Encoding.UTF8, "application/json")); }
            catch (Exception ex) { throw new Exception("Falha no webhook: " + ex.Message); }
            using (resp)
                if (!resp.IsSuccessStatusCode) throw new Exception($"Webhook respondeu {(int)resp.StatusCode} {resp.ReasonPhrase}.");
        }
    }
    catch (Exception ex) { error = ex.Message; }
    store.Do(s =>
    {
        s.QueryResults.Add(new(q.Id, DateTime.UtcNow, error == "", count, emp?.Descritivo ?? "", emp?.CnpjCpf ?? "", file, error));
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        var (d, ok) = (s.Counters.GetValueOrDefault(today) ?? new(0, 0, 0), error == "" ? 1 : 0);
        s.Counters[today] = new(d.Rows + count * ok, d.Success + ok, d.Errors + 1 - ok);
    });
    return (count, error == "" || empresaId == null ? error : $"Empresa {empresaId}: {error}");
}

app.MapPost("/api/queries/{id}/execute", async (string id, ExecReq? r) =>
{
    if (store.Get(s => s.Queries.Find(x => x.Id == id)) is not { } q) return Err(404, "Consulta não encontrada.");
    if (FindDb(string.IsNullOrEmpty(r?.DbConfigId) ? q.DbConfigId : r.DbConfigId) is not { } db) return Err(404, "Sistema não encontrado.");
    var ids = r?.EmpresaIds is { Count: > 0 } given ? given : q.EmpresaIds;
    List<int?> runs = ids.Count > 0 ? ids.Select(i => (int?)i).ToList() : [null];
    List<Empresa> own;
    try { own = ids.Count > 0 ? await EmpresasOf(db) : []; } catch (Exception) { own = []; } // lidas uma vez por execução
    int rows = 0, ok = 0;
    var errors = new List<string>();
    foreach (var empresaId in runs)
    {
        var (n, error) = await RunOnce(q, db, empresaId, own);
        rows += n;
        if (error == "") ok++; else errors.Add(error);
    }
    return Results.Ok(new Op(errors.Count == 0, rows,
        $"{runs.Count} execução(ões): {ok} com sucesso, {errors.Count} com erro; {rows} linha(s).", errors.FirstOrDefault() ?? ""));
});

app.MapGet("/api/queries/export", (string? dbConfigId) =>
{
    var db = string.IsNullOrEmpty(dbConfigId) ? null : FindDb(dbConfigId);
    if (db == null && !string.IsNullOrEmpty(dbConfigId)) return Err(404, "Sistema não encontrado.");
    var list = store.Get(s => s.Queries.Where(q => db == null || q.DbConfigId == db.Id).ToList());
    return Results.File(JsonSerializer.SerializeToUtf8Bytes(list, Store.Json), "application/json",
        $"consultas-{(db == null ? "todas" : Safe(db.Label()))}.json");
});

app.MapPost("/api/queries/import", async (HttpRequest req) =>
{
    if (!req.HasFormContentType) return Err(400, "Envie o arquivo em multipart/form-data.");
    var form = await req.ReadFormAsync();
    if (form.Files["file"] is not { } file) return Err(400, "Arquivo não enviado.");
    var dbId = form["dbConfigId"].ToString();
    if (FindDb(dbId) == null) return Err(404, "Sistema não encontrado.");
    List<Query> list;
    List<int> ids;
    try
    {
        ids = form["empresaIds"].ToString().Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList();
        list = await JsonSerializer.DeserializeAsync<List<Query>>(file.OpenReadStream(), Store.Json) ?? [];
    }
    catch (Exception ex) when (ex is JsonException or FormatException) { return Err(400, "Arquivo de consultas inválido: " + ex.Message); }
    foreach (var q in list) { q.Id = NewId(); q.DbConfigId = dbId; q.EmpresaIds = ids; }
    store.Do(s => s.Queries.AddRange(list));
    return Results.Ok(new { imported = list.Count });
});

// Resultados
app.MapGet("/api/results", () => store.Get(s => s.QueryResults.OrderByDescending(r => r.ExecutedAt).ToList()));
app.MapGet("/api/results/file", (string? path) =>
{
    var file = Path.Combine(store.ResultsDir, (path ?? "").Split('/', '\\').Last()); // só o nome: não sai da pasta
    return File.Exists(file) ? Results.Text(File.ReadAllText(file), "text/plain; charset=utf-8")
        : Err(404, "Arquivo de resultado não encontrado.");
});

// Empresas guardadas
app.MapGet("/api/empresas", () => store.Get(s => s.Empresas.OrderBy(e => e.Id).ToList()));
app.MapPost("/api/empresas/generate", async (GenReq r) =>
{
    var rows = (r.Empresas ?? []).Select(Empresa.FromRow).ToList();
    if (rows.Count == 0)
    {
        if ((r.DbConfig ?? FindDb(r.DbConfigId)) is not { } db) return Err(400, "Informe as empresas ou o sistema.");
        rows = await EmpresasOf(db);
        if (r.EmpresaIds is { Count: > 0 } ids) rows = rows.Where(e => ids.Contains(e.Id)).ToList();
    }
    store.Do(s => { foreach (var e in rows) { s.Empresas.RemoveAll(x => x.Id == e.Id); s.Empresas.Add(e); } });
    return Results.Ok(new { stored = rows.Count });
});

// GitHub (um repositório git qualquer)
app.MapGet("/api/config/github", () => store.Get(s => s.GitHub));
app.MapPut("/api/config/github", (GitHub c) =>
{
    store.Do(s => { if (c.LastSync == "") c.LastSync = s.GitHub.LastSync; s.GitHub = c; });
    return Results.Ok();
});
app.MapPost("/api/github/sync", async () =>
{
    var gh = store.Get(s => s.GitHub);
    if (string.IsNullOrWhiteSpace(gh.RepositoryUrl)) return new Op(false, Error: "Informe o repositório do GitHub.");
    var dir = Path.Combine(Path.GetTempPath(), "dorlerel-sync-" + NewId());
    try
    {
        if (await Git.Clone(gh.RepositoryUrl.Trim(), gh.PersonalToken.Trim(), dir) is { } gitError) return new Op(false, Error: gitError);
        var found = new List<Query>();
        foreach (var f in Directory.EnumerateFiles(dir, "*.json", SearchOption.AllDirectories).Where(f => !Path.GetRelativePath(dir, f).StartsWith(".git")))
            try { found.AddRange((JsonSerializer.Deserialize<List<Query>>(File.ReadAllText(f), Store.Json) ?? []).Where(q => q.Name != "")); }
            catch (JsonException) { } // não é um arquivo de consultas
        store.Do(s =>
        {
            foreach (var q in found)
            {
                var i = s.Queries.FindIndex(x => x.Name.Equals(q.Name, StringComparison.OrdinalIgnoreCase));
                if (i < 0) { q.Id = NewId(); s.Queries.Add(q); continue; }
                var old = s.Queries[i];
                q.Id = old.Id;
                if (string.IsNullOrEmpty(q.DbConfigId)) q.DbConfigId = old.DbConfigId;
                if (q.EmpresaIds is not { Count: > 0 }) q.EmpresaIds = old.EmpresaIds;
                s.Queries[i] = q;
            }
            s.GitHub.LastSync = DateTime.Now.ToString("dd/MM/yyyy HH:mm");
        });
        return new Op(true, found.Count, $"{found.Count} consulta(s) sincronizada(s).");
    }
    finally { try { Directory.Delete(dir, true); } catch (Exception) { } }
});

// Porta (PORT do .env, vale no próximo início)
app.MapGet("/api/config/port", () => new { porta = store.ReadPort() });
app.MapPut("/api/config/port", (PortCfg c) =>
{
    if (!int.TryParse(c.Porta, out var port) || port is < 1 or > 65535) return Err(400, "Porta inválida.");
    store.WritePort(port);
    return Results.Ok();
});

// Painel
app.MapGet("/api/dashboard", (int? days) =>
{
    var n = Math.Clamp(days ?? 7, 1, 366);
    return store.Get(s => Enumerable.Range(1 - n, n).Select(i => DateTime.Today.AddDays(i).ToString("yyyy-MM-dd"))
        .Select(date => (date, d: s.Counters.GetValueOrDefault(date) ?? new(0, 0, 0)))
        .Select(x => new { x.date, rows = x.d.Rows, success = x.d.Success, errors = x.d.Errors }).ToList());
});
app.MapPost("/api/dashboard/reset", () => { store.Do(s => s.Counters.Clear()); return Results.Ok(); });

app.MapFallback(() => Err(404, "Rota não encontrada."));
app.Run();
