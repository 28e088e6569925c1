/*
 * Draws a grouped bar chart. SetData stores the day labels and one value list per series, then
 * invalidates, and OnPaint redraws everything from those two fields. OnPaint first picks a rounded
 * axis step from the largest value. It then draws the unit, a right-aligned legend, five gridlines
 * with abbreviated values, and finally one group of side-by-side bars per label. Labels are
 * thinned when they don't fit.
 */
namespace DorleRel.Desktop;

/// <summary>Barras agrupadas por dia, com eixo de valores, rótulos dos dias, unidade e legenda.</summary>
public sealed class BarChart : Control
{
    private IReadOnlyList<string> _labels = [];
    private (ChartSeries Series, IReadOnlyList<double> Values)[] _series = [];

    public BarChart()
    {
        DoubleBuffered = ResizeRedraw = true;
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

    /// <summary>
    /// Values from 1,000,000 up are shown in millions with one decimal (2,500,000 → "2,5 mi" or
    /// "2.5 mi" depending on culture). Values from 10,000 up are shown in thousands (12,345 → "12,3
    /// mil"). Smaller values are whole numbers with group separators.
    /// </summary>
    private static string Short(double v) => v >= 1e6 ? (v / 1e6).ToString("0.#") + " mi" : v >= 1e4 ? (v / 1e3).ToString("0.#") + " mil" : v.ToString("N0");

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        var plot = Rectangle.FromLTRB(52, 28, Width - 8, Height - 24);
        if (plot.Width < 20 || plot.Height < 20) return;
        // passo "redondo" do eixo (1, 2, 2,5 ou 5 x 10^n) para 4 divisões
        var raw = Math.Max(_series.SelectMany(s => s.Values).DefaultIfEmpty(0).Max(), 4) / 4;
        // Because the maximum is clamped to at least 4, raw is at least 1, so Log10 is defined and
        // empty data gives a step of 1. Example: a largest value of 730 gives raw 182.5 and pow
        // 100. The first multiple not below raw is then 200, so the axis tops out at 800.
        var pow = Math.Pow(10, Math.Floor(Math.Log10(raw)));
        // The final multiplier of 10 always reaches raw, since raw is below 10 × pow, so First
        // always finds a step.
        var step = new[] { 1, 2, 2.5, 5, 10 }.Select(m => m * pow).First(s => s >= raw);

        // unidade à esquerda e legenda à direita, acima do gráfico
        Theme.Write(g, Unit, Font, new Rectangle(0, 0, 200, 20), Theme.Muted);
        var x = Width - 8;
        // The series are walked in reverse so the last series ends at the right edge. Each entry
        // moves x left by its text width, puts the colour square 14 px left of the text, then
        // leaves a 30 px gap.
        foreach (var (series, _) in _series.Reverse())
        {
            var w = TextRenderer.MeasureText(series.Name, Font).Width;
            x -= w;
            Theme.Write(g, series.Name, Font, new Rectangle(x, 0, w + 4, 20), Theme.Text);
            Theme.Fill(g, series.Color, new Rectangle(x - 14, 5, 10, 10));
            x -= 30;
        }
        for (var i = 0; i <= 4; i++)
        {
            // Lines are placed from the bottom up at quarters of the plot height. Line i = 0 is
            // the baseline and gets the Border colour; the others get the lighter grid colour.
            var y = plot.Bottom - plot.Height * i / 4;
            Theme.Fill(g, i == 0 ? Theme.Border : Color.FromArgb(236, 240, 245), new Rectangle(plot.Left, y, plot.Width, 1));
            Theme.Write(g, Short(step * i), Font, new Rectangle(0, y - 10, plot.Left - 8, 20), Theme.Muted, Theme.Line | TextFormatFlags.Right);
        }
        if (_labels.Count == 0) return;

        var group = (float)plot.Width / _labels.Count;
        // Bars share 70% of each day's slot among the series, clamped to 2–28 px. Example: a 600
        // px plot with 30 labels gives group = 20; with 2 series that is 20 × 0.7 / 2 = 7 px per
        // bar.
        var barW = Math.Max(2f, Math.Min(28f, group * 0.7f / Math.Max(1, _series.Length)));
        var labelW = _labels.Max(l => TextRenderer.MeasureText(l, Font).Width) + 6;
        // every is how many slots one label needs. Example: labelW 40 and group 20 give every = 2,
        // so every second day gets a label.
        var every = Math.Max(1, (int)Math.Ceiling(labelW / group)); // sem espaço, rotula dia sim, dia não (a partir do último)
        for (var d = 0; d < _labels.Count; d++)
        {
            var center = plot.Left + group * (d + 0.5f);
            for (var s = 0; s < _series.Length; s++)
            {
                // A series with fewer values than there are labels is padded with zeros for the
                // missing days.
                var v = d < _series[s].Values.Count ? _series[s].Values[d] : 0;
                var h = (float)(v / (step * 4) * plot.Height);
                // Bars are offset from the slot centre by (s − n/2) bar widths, so the group is
                // centred on the slot. Any positive value gets at least 1 px of height, and each
                // bar is 1 px narrower than its step to leave a gap.
                if (v > 0) Theme.Fill(g, _series[s].Series.Color, new RectangleF(center + barW * (s - _series.Length / 2f), plot.Bottom - Math.Max(h, 1), Math.Max(1, barW - 1), Math.Max(h, 1)));
            }
            // Counting from the last index means the most recent day is always labelled, and the
            // thinning runs backwards from it.
            if ((_labels.Count - 1 - d) % every == 0)
                Theme.Write(g, _labels[d], Font, new Rectangle((int)(center - labelW / 2f), plot.Bottom + 2, labelW, 20), Theme.Muted, Theme.Line | TextFormatFlags.HorizontalCenter);
        }
    }
}
