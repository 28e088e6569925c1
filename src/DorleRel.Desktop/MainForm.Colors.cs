/*
 * Shared colours and chart series for the main form, each taken from Theme so the whole window
 * draws from one palette.
 */
namespace DorleRel.Desktop;

public sealed partial class MainForm : Form
{
    private static readonly Color Brand = Theme.Brand;
    private static readonly Color BrandDark = Theme.BrandDark;
    private static readonly ChartSeries RowsSeries = new("Linhas enviadas", Theme.Brand);
    private static readonly ChartSeries OkSeries = new("Sucesso", Theme.Success);
    private static readonly ChartSeries ErrorSeries = new("Erro", Theme.Danger);
}
