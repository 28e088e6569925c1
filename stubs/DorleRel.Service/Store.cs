// Stand-in for the DorleRel service's models and storage: the state (systems, queries, empresas, results,
// GitHub settings, counters) lives as JSON files in the data folder; PORT lives in the client's .env.
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DorleRel.Service;

public interface IHasId { string Id { get; set; } }

public class DbCfg : IHasId
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "postgresql"; // "oracle" = Arius, "postgresql" = VR
    public string Description { get; set; } = "";
    public string Host { get; set; } = ""; public string Port { get; set; } = ""; public string Database { get; set; } = "";
    public string Username { get; set; } = ""; public string Password { get; set; } = ""; public string SslMode { get; set; } = "";
    public string TnsNames { get; set; } = ""; public string TnsAdminPath { get; set; } = "";
    public List<int>? EmpresaIds { get; set; }
    public string Label() => new[] { Description, TnsNames, Database, Host }.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "sistema";
}

public class Query : IHasId
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = ""; public string Description { get; set; } = ""; public string DbConfigId { get; set; } = "";
    public string Sql { get; set; } = ""; public string Schedule { get; set; } = ""; public string WebhookUrl { get; set; } = "";
    public bool Enabled { get; set; }
    public List<int> EmpresaIds { get; set; } = [];
}

public class GitHub
{
    public string RepositoryUrl { get; set; } = ""; public string PersonalToken { get; set; } = ""; public string LastSync { get; set; } = "";
    public bool AutoSync { get; set; }
    public int SyncInterval { get; set; } = 60;
}

public record Empresa(int Id, string Descritivo, string CnpjCpf, string Fantasia)
{
    // Linha do cliente: chaves ID, DESCRITIVO, CNPJ_CPF, FANTASIA (sem diferenciar maiúsculas).
    public static Empresa FromRow(JsonElement row)
    {
        string V(string key) => row.EnumerateObject().FirstOrDefault(p => p.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value
            is { ValueKind: not JsonValueKind.Undefined and not JsonValueKind.Null } v ? (v.ValueKind == JsonValueKind.String ? v.GetString()! : v.GetRawText()) : "";
        return int.TryParse(V("ID"), out var id) ? new(id, V("DESCRITIVO"), V("CNPJ_CPF"), V("FANTASIA"))
            : throw new BadHttpRequestException("Empresa sem ID válido.");
    }
}

public record QResult(string QueryId, DateTime ExecutedAt, bool Success, int RowCount, string RazaoSocial, string Cnpj, string FilePath, string Error);
public record TnsEntry(string Name, string Host, string Port, string Service);
public record Day(int Rows, int Success, int Errors);
public record Op(bool Success, int RowCount = 0, string Message = "", string Error = "");
public record PreviewReq(string? DbConfigId, string? Sql);
public record ExecReq(string? DbConfigId, List<int>? EmpresaIds);
public record GenReq(string? DbConfigId, DbCfg? DbConfig, List<JsonElement>? Empresas, List<int>? EmpresaIds);
public record PortCfg(string? Porta);

public sealed class Store
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, WriteIndented = true };

    readonly string _dir;
    readonly object _gate = new();
    public string EnvPath { get; }
    public string ResultsDir => Path.Combine(_dir, "results");
    public List<DbCfg> Databases;
    public List<Query> Queries;
    public List<Empresa> Empresas;
    public List<QResult> QueryResults;
    public GitHub GitHub;
    public Dictionary<string, Day> Counters; // "yyyy-MM-dd" -> contadores do dia

    public Store(string dir, string envPath)
    {
        _dir = dir;
        EnvPath = envPath;
        Directory.CreateDirectory(ResultsDir);
        Databases = Load<List<DbCfg>>("databases");
        Queries = Load<List<Query>>("queries");
        Empresas = Load<List<Empresa>>("empresas");
        QueryResults = Load<List<QResult>>("results");
        GitHub = Load<GitHub>("github");
        Counters = Load<Dictionary<string, Day>>("counters");
    }

    T Load<T>(string name) where T : new()
    {
        var file = Path.Combine(_dir, name + ".json");
        return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) ?? new() : new();
    }

    void Save(string name, object value)
    {
        var file = Path.Combine(_dir, name + ".json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(value, Json));
        File.Move(file + ".tmp", file, true);
    }

    // Get: lê sob a trava (devolva cópias); Do: altera sob a trava e grava tudo.
    public T Get<T>(Func<Store, T> read) { lock (_gate) return read(this); }

    public T Do<T>(Func<Store, T> change)
    {
        lock (_gate)
        {
            var r = change(this);
            Save("databases", Databases); Save("queries", Queries); Save("empresas", Empresas);
            Save("results", QueryResults); Save("github", GitHub); Save("counters", Counters);
            return r;
        }
    }

    public void Do(Action<Store> change) => Do(s => { change(s); return 0; });

    static bool IsPort(string line) => line.Split('=', 2) is [var k, _] && k.Trim() == "PORT";

    public string ReadPort() => (File.Exists(EnvPath) ? File.ReadAllLines(EnvPath) : []).Where(IsPort)
        .Select(l => l.Split('=', 2)[1].Trim().Trim('"')).LastOrDefault(v => v.Length > 0) ?? "8080";

    // Troca (ou acrescenta) PORT no .env, mantendo as outras linhas.
    public void WritePort(int port)
    {
        var lines = File.Exists(EnvPath) ? File.ReadAllLines(EnvPath).ToList() : [];
        var i = lines.FindIndex(IsPort);
        if (i >= 0) lines[i] = $"PORT={port}"; else lines.Add($"PORT={port}");
        File.WriteAllLines(EnvPath, lines);
    }
}
