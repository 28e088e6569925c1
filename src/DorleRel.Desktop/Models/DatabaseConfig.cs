using System.Text.Json.Serialization;

namespace DorleRel.Desktop.Models;

/// <summary>Sistema (banco da loja) cadastrado no serviço: "oracle" = Arius, "postgresql" = VR.</summary>
public sealed class DatabaseConfig
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public string Description { get; set; } = "";
    public string Host { get; set; } = "";
    public string Port { get; set; } = "";
    public string Database { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string SslMode { get; set; } = "";
    public string TnsNames { get; set; } = "";
    public string TnsAdminPath { get; set; } = "";
    public List<int>? EmpresaIds { get; set; }

    // Só para a tela: não vão para o serviço
    [JsonIgnore]
    public string DisplayName =>
        Description.Length > 0 ? Description : TnsNames.Length > 0 ? TnsNames : Database.Length > 0 ? Database : Host;

    [JsonIgnore]
    public string RunLabel => DisplayName + (Type == "oracle" ? " (Arius)" : " (VR)");
}
