/*
 * Empresa record exchanged with the service; ToString joins Id and Descritivo, e.g. "7 -
 * Descritivo".
 */
namespace DorleRel.Desktop.Models;

public sealed class Empresa
{
    public int Id { get; set; }
    public string Descritivo { get; set; } = "";
    public string CnpjCpf { get; set; } = "";
    public string Fantasia { get; set; } = "";

    public override string ToString() => $"{Id} - {Descritivo}";
}
