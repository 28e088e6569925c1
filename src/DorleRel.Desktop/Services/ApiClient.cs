using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleRel.Desktop.Services;

/// <summary>Cliente HTTP do serviço DorleRel em localhost (contrato em shared/api.md).</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Web defaults mean camelCase names and case-insensitive matching; one options instance is
    /// reused, because building options per call repeats costly metadata work.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { Converters = { new LenientString() } };
    private readonly HttpClient _http;
    /// <summary>
    /// Used only in the connection error message.
    /// </summary>
    private readonly string _port;

    public ApiClient(string port)
    {
        _port = port;
        // consultas longas podem demorar: o limite geral é folgado, o health check tem o seu
        _http = new HttpClient { BaseAddress = new Uri($"http://localhost:{port}/"), Timeout = TimeSpan.FromMinutes(10) };
    }

    public void Dispose() => _http.Dispose();

    public async Task<bool> IsOnlineAsync()
    {
        try
        {
            // The token cancels the request after 3 s; the 3.5 s WhenAny is a backstop that
            // returns false without waiting longer if the send does not stop. Any exception,
            // cancellation included, counts as offline.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            var get = _http.GetAsync("api/health", cts.Token);
            if (await Task.WhenAny(get, Task.Delay(3500)) != get) return false;
            using var resp = await get;
            return resp.IsSuccessStatusCode;
        }
        catch
        {
            return false;
        }
    }

    // Sistemas (bancos das lojas)
    public Task<List<DatabaseConfig>> GetDatabasesAsync() => SendAsync<List<DatabaseConfig>>(HttpMethod.Get, "api/databases");
    public Task<DatabaseConfig> CreateDatabaseAsync(DatabaseConfig cfg) => SendAsync<DatabaseConfig>(HttpMethod.Post, "api/databases", cfg);
    /// <summary>
    /// Ids pass through Esc, so characters such as / or spaces stay inside one path segment.
    /// </summary>
    public Task UpdateDatabaseAsync(string id, DatabaseConfig cfg) => SendAsync(HttpMethod.Put, "api/databases/" + Esc(id), cfg);
    public Task DeleteDatabaseAsync(string id) => SendAsync(HttpMethod.Delete, "api/databases/" + Esc(id));
    public Task<OperationResult> TestDatabaseAsync(string id, DatabaseConfig cfg) =>
        SendAsync<OperationResult>(HttpMethod.Post, $"api/databases/{Esc(id)}/test", cfg);

    /// <summary>
    /// The service answers this endpoint with either a list or an Error text; a missing list
    /// becomes empty, so callers can check Error alone.
    /// </summary>
    public async Task<(List<Empresa> Empresas, string Error)> GetEmpresasFromDbAsync(DatabaseConfig cfg)
    {
        var r = await SendAsync<EmpresasAnswer>(HttpMethod.Post, "api/databases/empresas", cfg);
        return (r.Empresas ?? new(), r.Error);
    }

    public Task<TnsDetectResult> DetectTnsAdminAsync() => SendAsync<TnsDetectResult>(HttpMethod.Get, "api/tns/detect");
    /// <summary>
    /// The path goes in the query string, escaped the same way as ids.
    /// </summary>
    public Task<List<TnsEntry>> ListTnsEntriesAsync(string path) => SendAsync<List<TnsEntry>>(HttpMethod.Get, "api/tns/entries?path=" + Esc(path));

    // Consultas
    public Task<List<QueryConfig>> GetQueriesAsync() => SendAsync<List<QueryConfig>>(HttpMethod.Get, "api/queries");
    public Task<QueryConfig> CreateQueryAsync(QueryConfig q) => SendAsync<QueryConfig>(HttpMethod.Post, "api/queries", q);
    public Task UpdateQueryAsync(string id, QueryConfig q) => SendAsync(HttpMethod.Put, "api/queries/" + Esc(id), q);
    public Task DeleteQueryAsync(string id) => SendAsync(HttpMethod.Delete, "api/queries/" + Esc(id));
    /// <summary>
    /// Anonymous body, serialized by its runtime type, so it goes out as dbConfigId and sql.
    /// </summary>
    public Task<OperationResult> PreviewQueryAsync(string dbId, string sql) =>
        SendAsync<OperationResult>(HttpMethod.Post, "api/queries/preview", new { dbConfigId = dbId, sql });
    /// <summary>
    /// A null empresaIds is sent as JSON null rather than left out, since the options do not ignore
    /// null values.
    /// </summary>
    public Task<OperationResult> ExecuteQueryAsync(string queryId, string dbId, List<int>? empresaIds) =>
        SendAsync<OperationResult>(HttpMethod.Post, $"api/queries/{Esc(queryId)}/execute", new { dbConfigId = dbId, empresaIds });

    /// <summary>
    /// Without dbId the whole export is requested. The file name comes from Content-Disposition,
    /// preferring the filename* form, and is stripped of quotes and reduced by Path.GetFileName,
    /// e.g. "..\x\a.json" gives a.json; with no name it is consultas.json.
    /// </summary>
    public async Task<(byte[] Bytes, string FileName)> ExportQueriesAsync(string? dbId)
    {
        using var resp = await SendRawAsync(HttpMethod.Get,
            "api/queries/export" + (string.IsNullOrEmpty(dbId) ? "" : "?dbConfigId=" + Esc(dbId!)), null);
        var cd = resp.Content.Headers.ContentDisposition;
        var name = (cd?.FileNameStar ?? cd?.FileName ?? "").Trim('"', ' ');
        return (await resp.Content.ReadAsByteArrayAsync(), name.Length > 0 ? Path.GetFileName(name) : "consultas.json");
    }

    /// <summary>
    /// Sends multipart form data with the fields file, dbConfigId and empresaIds, the ids joined by
    /// commas, e.g. [3, 7] becomes "3,7" and an empty list an empty string. The response body is
    /// discarded.
    /// </summary>
    public async Task ImportQueriesAsync(string dbId, byte[] bytes, string fileName, List<int> empresaIds)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var form = new MultipartFormDataContent
        {
            { file, "file", fileName },
            { new StringContent(dbId), "dbConfigId" },
            { new StringContent(string.Join(",", empresaIds)), "empresaIds" }
        };
        (await SendRawAsync(HttpMethod.Post, "api/queries/import", form)).Dispose();
    }

    // Resultados e empresas
    public Task<List<QueryResult>> GetResultsAsync() => SendAsync<List<QueryResult>>(HttpMethod.Get, "api/results");

    public async Task<string> GetResultFileAsync(string path)
    {
        // Reads the body as text, using the charset the response declares.
        using var resp = await SendRawAsync(HttpMethod.Get, "api/results/file?path=" + Esc(path), null);
        return await resp.Content.ReadAsStringAsync();
    }

    public Task<List<Empresa>> GetEmpresasAsync() => SendAsync<List<Empresa>>(HttpMethod.Get, "api/empresas");
    public Task GenerateEmpresasAsync(GenerateEmpresasRequest req) => SendAsync(HttpMethod.Post, "api/empresas/generate", req);

    // Configurações
    public Task<GitHubConfig> GetGitHubConfigAsync() => SendAsync<GitHubConfig>(HttpMethod.Get, "api/config/github");
    public Task UpdateGitHubConfigAsync(GitHubConfig c) => SendAsync(HttpMethod.Put, "api/config/github", c);
    public Task<OperationResult> SyncGitHubAsync() => SendAsync<OperationResult>(HttpMethod.Post, "api/github/sync");
    public Task<PortConfig> GetPortConfigAsync() => SendAsync<PortConfig>(HttpMethod.Get, "api/config/port");
    public Task UpdatePortConfigAsync(PortConfig c) => SendAsync(HttpMethod.Put, "api/config/port", c);

    // Painel
    public Task<List<DashboardDay>> GetDashboardAsync(int days) => SendAsync<List<DashboardDay>>(HttpMethod.Get, "api/dashboard?days=" + days);
    public Task ResetDashboardAsync() => SendAsync(HttpMethod.Post, "api/dashboard/reset");

    // ---------------------------------------------------------------- HTTP

    private async Task SendAsync(HttpMethod method, string url, object? body = null) =>
        (await SendRawAsync(method, url, body == null ? null : JsonBody(body))).Dispose();

    /// <summary>
    /// Empty or whitespace bodies and JSON null give new T() instead of null, which is why T needs
    /// a parameterless constructor; e.g. a 204 reply to a typed call returns a default object.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string url, object? body = null) where T : new()
    {
        using var resp = await SendRawAsync(method, url, body == null ? null : JsonBody(body));
        var text = await resp.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? new T() : JsonSerializer.Deserialize<T>(text, Json) ?? new T();
    }

    // Resposta fora de 2xx vira HttpRequestException com o "error" do serviço
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string url, HttpContent? content)
    {
        // Disposing the request also disposes the content passed in; the response is handed back
        // to the caller, who must dispose it.
        HttpResponseMessage resp;
        using (var req = new HttpRequestMessage(method, url) { Content = content })
        {
            try
            {
                // ResponseContentRead buffers the whole body before returning, so the 10-minute
                // timeout covers the download and later reads need no network.
                resp = await _http.SendAsync(req, HttpCompletionOption.ResponseContentRead);
            }
            catch (HttpRequestException ex)
            {
                // The original exception is kept as InnerException, and the message names the port
                // in use.
                throw new HttpRequestException($"Não foi possível falar com o serviço em localhost:{_port}.", ex);
            }
            catch (TaskCanceledException ex)
            {
                // HttpClient reports its Timeout as TaskCanceledException; mapping it to
                // HttpRequestException lets callers catch a single exception type.
                throw new HttpRequestException("O serviço não respondeu a tempo.", ex);
            }
        }
        if (resp.IsSuccessStatusCode) return resp;

        // A failed response is never returned, so it is disposed here.
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync();
            string? error = null;
            try
            {
                using var doc = JsonDocument.Parse(text);
                // Only a JSON object with an error property supplies the message: a string is used
                // as is, other values as raw JSON, e.g. {"error":{"code":1}} gives {"code":1}.
                // Non-JSON or empty bodies fall through to the status text, e.g. "O serviço
                // respondeu 500 (Internal Server Error)."
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("error", out var e))
                    error = e.ValueKind == JsonValueKind.String ? e.GetString() : e.ToString();
            }
            catch (JsonException) { }
            throw new HttpRequestException(string.IsNullOrWhiteSpace(error)
                ? $"O serviço respondeu {(int)resp.StatusCode} ({resp.ReasonPhrase})."
                : error);
        }
    }

    /// <summary>
    /// Serializes by the body's runtime type with the shared options and sends it as UTF-8
    /// application/json.
    /// </summary>
    private static StringContent JsonBody(object body) =>
        new(JsonSerializer.Serialize(body, body.GetType(), Json), Encoding.UTF8, "application/json");

    /// <summary>
    /// Null becomes an empty string, so a null id yields a URL ending in a slash instead of an
    /// ArgumentNullException.
    /// </summary>
    private static string Esc(string value) => Uri.EscapeDataString(value ?? "");

    /// <summary>
    /// Shape of the api/databases/empresas reply; Empresas stays null when the key is absent, which
    /// GetEmpresasFromDbAsync replaces with an empty list.
    /// </summary>
    private sealed class EmpresasAnswer
    {
        public List<Empresa>? Empresas { get; set; }
        public string Error { get; set; } = "";
    }

    // null vira "" e número vira texto: os chamadores usam .Length direto
    private sealed class LenientString : JsonConverter<string>
    {
        /// <summary>
        /// Without HandleNull the serializer assigns null itself and never calls Read for null
        /// tokens.
        /// </summary>
        public override bool HandleNull => true;

        /// <summary>
        /// Numbers and booleans keep their raw JSON text, e.g. 1.50 stays "1.50" and true becomes
        /// "true"; arrays and objects throw.
        /// </summary>
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => reader.TokenType switch
        {
            JsonTokenType.Null => "",
            JsonTokenType.String => reader.GetString() ?? "",
            JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False => Encoding.UTF8.GetString(reader.ValueSpan.ToArray()),
            _ => throw new JsonException("Texto esperado.")
        };

        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) => writer.WriteStringValue(value);
    }
}
