namespace DorleRel.Desktop.Models;

/// <summary>Pedido para o serviço gravar empresas (linhas com chaves ID, DESCRITIVO, CNPJ_CPF, FANTASIA).</summary>
public sealed class GenerateEmpresasRequest
{
    public string DbConfigId { get; set; } = "";
    public DatabaseConfig? DbConfig { get; set; }
    public List<object> Empresas { get; set; } = new();
    public List<int>? EmpresaIds { get; set; }
}
