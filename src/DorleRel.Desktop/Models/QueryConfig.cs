/*
 * Query record exchanged with the service's api/queries endpoints; DbConfigId refers to a
 * DatabaseConfig by its id, and EmpresaIds lists Empresa ids, empty by default.
 */
namespace DorleRel.Desktop.Models;

/// <summary>Consulta SQL agendada (Schedule em cron de 5 campos).</summary>
public sealed class QueryConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string DbConfigId { get; set; } = "";
    public string Sql { get; set; } = "";
    public string Schedule { get; set; } = "";
    public bool Enabled { get; set; }
    public string WebhookUrl { get; set; } = "";
    public List<int> EmpresaIds { get; set; } = new();
}
