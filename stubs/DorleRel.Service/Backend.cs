// Stand-in for the DorleRel service's database, TNS and GitHub work. Oracle (Arius) is replaced by PostgreSQL
// (alias of tnsnames.ora -> HOST, PORT, SERVICE_NAME as the database) and GitHub by any git repository.
using System.Diagnostics;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace DorleRel.Service;

public static class Db
{
    public static bool IsArius(DbCfg c) => c.Type.Equals("oracle", StringComparison.OrdinalIgnoreCase);

    static string ConnectionString(DbCfg c)
    {
        string host = c.Host, port = c.Port, database = c.Database;
        if (IsArius(c) && !string.IsNullOrWhiteSpace(c.TnsNames))
        {
            var dir = string.IsNullOrWhiteSpace(c.TnsAdminPath) ? Tns.Detect() ?? "" : c.TnsAdminPath;
            var file = Tns.FileIn(dir) ?? throw new Exception($"tnsnames.ora não encontrado em \"{dir}\".");
            var e = Tns.Parse(File.ReadAllText(file)).Find(x => x.Name.Equals(c.TnsNames.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception($"Alias \"{c.TnsNames}\" não encontrado em {file}.");
            (host, port, database) = (e.Host, e.Port, e.Service);
        }
        if (string.IsNullOrWhiteSpace(host)) throw new Exception("Informe o host do banco.");
        return new NpgsqlConnectionStringBuilder
        {
            Host = host, Port = int.TryParse(port, out var p) ? p : 5432, Database = database,
            Username = c.Username, Password = c.Password, Timeout = 10,
            SslMode = Enum.TryParse<SslMode>(c.SslMode.Replace("-", ""), true, out var m) ? m : SslMode.Prefer
        }.ConnectionString;
    }

    // Roda o SQL e devolve as linhas; :empresa vira parâmetro inteiro (null = sem filtro).
    public static async Task<List<Dictionary<string, object?>>> Rows(DbCfg c, string sql, int? empresa)
    {
        await using var conn = new NpgsqlConnection(ConnectionString(c));
        await conn.OpenAsync();
        await using var cmd = new NpgsqlCommand(sql, conn);
        if (Regex.IsMatch(sql, @"(?<![:\w]):empresa\b", RegexOptions.IgnoreCase))
            cmd.Parameters.Add(new NpgsqlParameter("empresa", NpgsqlDbType.Integer) { Value = (object?)empresa ?? DBNull.Value });
        await using var reader = await cmd.ExecuteReaderAsync();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync())
        {
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    public static async Task<List<Empresa>> Empresas(DbCfg c) =>
        (await Rows(c, "SELECT ID, DESCRITIVO, CNPJ_CPF, FANTASIA FROM EMPRESAS ORDER BY ID", null))
        .Select(r => new Empresa(Convert.ToInt32(r["ID"]), $"{r["DESCRITIVO"]}", $"{r["CNPJ_CPF"]}", $"{r["FANTASIA"]}")).ToList();
}

public static class Tns
{
    // Primeira pasta com tnsnames.ora entre TNS_ADMIN e $ORACLE_HOME/network/admin.
    public static string? Detect() =>
        new[] { Environment.GetEnvironmentVariable("TNS_ADMIN"),
                Environment.GetEnvironmentVariable("ORACLE_HOME") is { Length: > 0 } home ? Path.Combine(home, "network", "admin") : null }
        .FirstOrDefault(d => !string.IsNullOrWhiteSpace(d) && File.Exists(Path.Combine(d, "tnsnames.ora")));

    // O tnsnames.ora de uma pasta (ou o próprio arquivo); null quando não existe.
    public static string? FileIn(string path) =>
        Directory.Exists(path) ? (File.Exists(Path.Combine(path, "tnsnames.ora")) ? Path.Combine(path, "tnsnames.ora") : null)
        : File.Exists(path) ? path : null;

    public static List<TnsEntry> Parse(string text)
    {
        var s = Regex.Replace(text, "#.*", "");
        var list = new List<TnsEntry>();
        for (int i = 0; i < s.Length;)
        {
            int eq = s.IndexOf('=', i), open = eq < 0 ? -1 : s.IndexOf('(', eq);
            if (open < 0) break;
            int j = open, depth = 0;
            for (; j < s.Length; j++)
                if (s[j] == '(') depth++;
                else if (s[j] == ')' && --depth == 0) break;
            var body = s[open..Math.Min(j + 1, s.Length)];
            string V(string key) => Regex.Match(body, $@"\(\s*{key}\s*=\s*([^)\s]+)", RegexOptions.IgnoreCase).Groups[1].Value;
            foreach (var name in s[i..eq].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                if (!name.Contains('(')) list.Add(new(name, V("HOST"), V("PORT"), V("SERVICE_NAME") is { Length: > 0 } sn ? sn : V("SID")));
            i = j + 1;
        }
        return list;
    }
}

public static class Git
{
    // Clona o repositório; devolve null quando deu certo, senão a mensagem do git.
    public static async Task<string?> Clone(string url, string token, string dir)
    {
        if (token.Length > 0 && url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) && !url.Contains('@'))
            url = "https://x-access-token:" + Uri.EscapeDataString(token) + "@" + url[8..];
        var psi = new ProcessStartInfo("git") { RedirectStandardError = true, ArgumentList = { "clone", "-q", url, dir } };
        psi.Environment["GIT_TERMINAL_PROMPT"] = "0";
        using var p = Process.Start(psi)!;
        var error = p.StandardError.ReadToEndAsync();
        try { await p.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token); }
        catch (OperationCanceledException) { p.Kill(true); return "Tempo esgotado ao clonar o repositório."; }
        var msg = (await error).Trim();
        if (token.Length > 0) msg = msg.Replace(Uri.EscapeDataString(token), "***").Replace(token, "***");
        return p.ExitCode == 0 ? null : msg.Length > 0 ? msg : $"git terminou com código {p.ExitCode}.";
    }
}
