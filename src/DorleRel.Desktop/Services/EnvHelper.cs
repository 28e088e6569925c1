/*
 * Reads and rewrites the .env file beside the executable. Keys are matched through KeyOf, which
 * skips # comment lines and lines with no key before '='. Read returns the first matching line;
 * WritePort keeps every other line in its place.
 */
namespace DorleRel.Desktop.Services;

/// <summary>Arquivo .env ao lado do executável (linhas CHAVE=VALOR), lido também pelo serviço.</summary>
public static class EnvHelper
{
    private static string FilePath => Path.Combine(AppContext.BaseDirectory, ".env");

    public static string Read(string key, string fallback)
    {
        if (!File.Exists(FilePath)) return fallback;
        foreach (var line in File.ReadAllLines(FilePath))
        {
            if (KeyOf(line) != key) continue;
            // The value is everything after the first '=', trimmed and stripped of surrounding
            // quotes, e.g. PORT = "5080" gives 5080. The first matching line decides even when its
            // value is empty and the fallback is returned.
            var value = line.Substring(line.IndexOf('=') + 1).Trim().Trim('"', '\'');
            return value.Length > 0 ? value : fallback;
        }
        return fallback;
    }

    public static string ReadPort(string fallback) => Read("PORT", fallback);

    // Troca (ou acrescenta) a linha PORT, mantendo todas as outras
    public static void WritePort(string port)
    {
        var lines = new List<string>();
        var done = false;
        // A missing file starts from no lines, so the file is created holding only the PORT line.
        foreach (var line in File.Exists(FilePath) ? File.ReadAllLines(FilePath) : [])
        {
            if (KeyOf(line) != "PORT") lines.Add(line);
            else if (!done) { lines.Add("PORT=" + port); done = true; } // repetidas saem
        }
        if (!done) lines.Add("PORT=" + port);
        File.WriteAllLines(FilePath, lines);
    }

    private static string? KeyOf(string line)
    {
        var eq = line.IndexOf('=');
        // eq > 0 rejects lines that start with '='; keys compare case-sensitively, so port=1 does
        // not match PORT.
        return eq > 0 && !line.TrimStart().StartsWith("#") ? line.Substring(0, eq).Trim() : null;
    }
}
