namespace DorleRel.Desktop.Models;

/// <summary>Manifesto de atualização publicado no site (version, publishedAt, notes, url).</summary>
public sealed class UpdateManifest
{
    public string Version { get; set; } = "";
    public string PublishedAt { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Url { get; set; } = "";
}
