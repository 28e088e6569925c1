/*
 * One execution record from api/results; ResultViewerForm shows ExecutedAt converted to local
 * time, plus Success, RowCount, Cnpj and FilePath in its header.
 */
namespace DorleRel.Desktop.Models;

/// <summary>Uma execução registrada pelo serviço (ExecutedAt em UTC).</summary>
public sealed class QueryResult
{
    public string QueryId { get; set; } = "";
    public DateTime ExecutedAt { get; set; }
    public bool Success { get; set; }
    public int RowCount { get; set; }
    public string RazaoSocial { get; set; } = "";
    public string Cnpj { get; set; } = "";
    public string FilePath { get; set; } = "";
    public string Error { get; set; } = "";
}
