namespace DorleRel.Desktop.Models;

/// <summary>Contadores de um dia do painel (Date "yyyy-MM-dd").</summary>
public sealed class DashboardDay
{
    public string Date { get; set; } = "";
    public int Rows { get; set; }
    public int Success { get; set; }
    public int Errors { get; set; }
}
