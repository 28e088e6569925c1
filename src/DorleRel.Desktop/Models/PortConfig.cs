/*
 * Port setting exchanged with the service; Porta is held as text.
 */
namespace DorleRel.Desktop.Models;

public sealed class PortConfig
{
    public string Porta { get; set; } = "";
}
