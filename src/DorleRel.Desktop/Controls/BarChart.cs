namespace DorleRel.Desktop;

/// <summary>Barras agrupadas por dia, com eixo de valores, rótulos dos dias, unidade e legenda.</summary>
public sealed class BarChart : Control
{
    private IReadOnlyList<string> _labels = Array.Empty<string>();
    private (ChartSeries Series, IReadOnlyList<double> Values)[] _series = [];

    public BarChart()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Height = 220;
        Font = Theme.Small;
    }

    public string Unit { get; set; } = "";

    public void SetData(IReadOnlyList<string> labels, params (ChartSeries Series, IReadOnlyList<double> Values)[] series)
    {
        _labels = labels;
        _series = series;
        Invalidate();
    }

    // teto "redondo" do eixo: 1, 2, 2.5 ou 5 vezes uma potência de 10, por 4 divisões
    private static double NiceStep(double max)
    {
        if (max <= 0) return 1;
        var raw = max / 4;
        var pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        return new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * pow).First(s => s >= raw);
    }

    private static string Short(double v) =>
        v >= 1_000_000 ? (v / 1_000_000).ToString("0.#") + " mi" : v >= 10_000 ? (v / 1000).ToString("0.#") + " mil" : v.ToString("N0");

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        const TextFormatFlags one = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter;
        var max = _series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max();
        var step = NiceStep(max);
        var plot = Rectangle.FromLTRB(52, 28, Width - 8, Height - 24);
        if (plot.Width < 20 || plot.Height < 20) return;

        // unidade à esquerda e legenda à direita, acima do gráfico
        TextRenderer.DrawText(g, Unit, Font, new Rectangle(0, 0, 200, 20), Theme.Muted, one);
        var x = Width - 8;
        foreach (var (series, _) in _series.Reverse())
        {
            var w = TextRenderer.MeasureText(series.Name, Font).Width;
            x -= w;
            TextRenderer.DrawText(g, series.Name, Font, new Rectangle(x, 0, w + 4, 20), Theme.Text, one);
            using (var dot = new SolidBrush(series.Color)) g.FillRectangle(dot, x - 14, 6, 10, 10);
            x -= 30;
        }

        // grade e valores do eixo
        using (var grid = new Pen(Color.FromArgb(234, 238, 243)))
        using (var axis = new Pen(Theme.Border))
        {
            for (var i = 0; i <= 4; i++)
            {
                var y = plot.Bottom - plot.Height * i / 4;
                g.DrawLine(i == 0 ? axis : grid, plot.Left, y, plot.Right, y);
                TextRenderer.DrawText(g, Short(step * i), Font, new Rectangle(0, y - 10, plot.Left - 8, 20), Theme.Muted,
                    one | TextFormatFlags.Right);
            }
        }
        if (_labels.Count == 0) return;

        var group = (float)plot.Width / _labels.Count;
        var barW = Math.Max(2f, Math.Min(28f, group * 0.7f / Math.Max(1, _series.Length)));
        var labelW = _labels.Max(l => TextRenderer.MeasureText(l, Font).Width) + 6;
        var every = Math.Max(1, (int)Math.Ceiling(labelW / group));
        for (var d = 0; d < _labels.Count; d++)
        {
            var center = plot.Left + group * (d + 0.5f);
            var left = center - barW * _series.Length / 2f;
            for (var s = 0; s < _series.Length; s++)
            {
                var values = _series[s].Values;
                var v = d < values.Count ? values[d] : 0;
                if (v <= 0) continue;
                var h = Math.Max(1f, (float)(v / (step * 4) * plot.Height));
                using var brush = new SolidBrush(_series[s].Series.Color);
                g.FillRectangle(brush, left + s * barW, plot.Bottom - h, Math.Max(1f, barW - 1), h);
            }
            if ((_labels.Count - 1 - d) % every == 0)
                TextRenderer.DrawText(g, _labels[d], Font, new Rectangle((int)(center - labelW / 2f), plot.Bottom + 2, labelW, 20),
                    Theme.Muted, one | TextFormatFlags.HorizontalCenter);
        }
    }
}
