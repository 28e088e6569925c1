/*
 * One entry as returned by api/tns/entries; ToString gives e.g. "ORCL  (dbhost:1521/orclsvc)",
 * with two spaces after the name.
 */
namespace DorleRel.Desktop.Models;

/// <summary>Entrada do tnsnames.ora.</summary>
public sealed class TnsEntry
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public string Port { get; set; } = "";
    public string Service { get; set; } = "";

    public override string ToString() => $"{Name}  ({Host}:{Port}/{Service})";
}
