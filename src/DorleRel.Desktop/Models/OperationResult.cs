namespace DorleRel.Desktop.Models;

/// <summary>Resposta de teste, preview, execução e sincronização.</summary>
public sealed class OperationResult
{
    public bool Success { get; set; }
    public int RowCount { get; set; }
    public string Message { get; set; } = "";
    public string Error { get; set; } = "";
}
