using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;

namespace DorleRel.Desktop.Services;

/// <summary>Atualização automática: manifesto no site (UPDATE_URL do .env), download e instalador.</summary>
public static class Updater
{
    private const string DefaultManifestUrl = "https://vendor.example/dorlerel/manifest.json";
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(30) };

    public static string CurrentVersionText => Application.ProductVersion.Split('+')[0];

    /// <summary>O manifesto quando ele traz uma versão mais nova que a atual; senão null. Erro de rede lança.</summary>
    public static async Task<UpdateManifest?> CheckAsync()
    {
        var url = EnvHelper.Read("UPDATE_URL", DefaultManifestUrl);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var resp = await Http.GetAsync(SecureUri(url), cts.Token);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync();
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        var latest = ParseVersion(manifest?.Version);
        var current = ParseVersion(CurrentVersionText);
        return latest != null && current != null && latest > current && !string.IsNullOrWhiteSpace(manifest!.Url) ? manifest : null;
    }

    /// <summary>Baixa o instalador para a pasta temporária; o arquivo parcial é apagado se cancelar ou falhar.</summary>
    // ConfigureAwait(false): o fim chega à janela depois dos avisos de progresso já na fila, sem sobrescrever o texto dela.
    public static async Task<string> DownloadAsync(UpdateManifest manifest, IProgress<(long Read, long? Total)> progress, CancellationToken token)
    {
        var uri = SecureUri(manifest.Url);
        var name = Path.GetFileName(Uri.UnescapeDataString(uri.AbsolutePath));
        var path = Path.Combine(Path.GetTempPath(), string.IsNullOrWhiteSpace(name) ? "DorleRel-Setup.exe" : name);
        try
        {
            using var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            using (var source = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long read = 0;
                int n;
                progress.Report((0, total));
                while ((n = await source.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    await target.WriteAsync(buffer, 0, n, token).ConfigureAwait(false);
                    read += n;
                    progress.Report((read, total));
                }
            }
            return path;
        }
        catch
        {
            try { File.Delete(path); } catch { }
            throw;
        }
    }

    /// <summary>Executa o instalador pedindo elevação; false quando o Windows recusa (UAC negado).</summary>
    public static bool RunInstaller(string path)
    {
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" })?.Dispose();
            return true;
        }
        catch (Win32Exception)
        {
            return false;
        }
    }

    // O instalador roda como administrador: manifesto e instalador só por HTTPS, que não pode ser trocado no caminho (ou deste PC).
    private static Uri SecureUri(string url)
    {
        var uri = new Uri(url);
        if (uri.Scheme != Uri.UriSchemeHttps && !uri.IsLoopback)
            throw new InvalidOperationException("o endereço " + uri.GetLeftPart(UriPartial.Authority) + " não usa HTTPS.");
        return uri;
    }

    // "v1.2" / "1.2.0-beta+abc" -> 1.2.0.0, para comparar versões de tamanhos diferentes
    private static Version? ParseVersion(string? text)
    {
        var s = (text ?? "").Trim().TrimStart('v', 'V').Split('+', '-')[0];
        if (!s.Contains('.')) s += ".0";
        return Version.TryParse(s, out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0))
            : null;
    }
}
