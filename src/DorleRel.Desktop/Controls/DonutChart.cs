/*
 * Draws a ring from the slices given to SetData. It paints a grey full circle, then coloured pies
 * for the positive values clockwise from the top, then fills the hole with the back colour to
 * leave a ring. The centre shows the total and CenterCaption, or EmptyText when the total is not
 * positive. The legend on the right lists every slice, including zero or negative ones.
 */
namespace DorleRel.Desktop;

/// <summary>Rosca com o total e CenterCaption no meio e a legenda ao lado; sem dados mostra EmptyText.</summary>
public sealed class DonutChart : Control
{
    private static readonly Font TotalFont = Theme.MakeFont(20f, true);
    private (ChartSeries Series, double Value)[] _slices = [];

    public DonutChart()
    {
        DoubleBuffered = ResizeRedraw = true;
        Height = 220;
        Font = Theme.Small;
    }

    public string CenterCaption { get; set; } = "";

    public string EmptyText { get; set; } = "";

    public void SetData(params (ChartSeries Series, double Value)[] slices)
    {
        _slices = slices;
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Negative values count as zero in the total.
        var total = _slices.Sum(s => Math.Max(0, s.Value));
        // There is no legend column without slices; otherwise it takes half the width, capped at
        // 150 px.
        var legendW = _slices.Length == 0 ? 0 : Math.Min(150, Width / 2);
        var d = Math.Min(Height - 16, Width - legendW - 16);
        // When the diameter drops below 40 px, nothing but the cleared background is drawn, not
        // even the legend.
        if (d < 40) return;
        var ring = new Rectangle((Width - legendW - d) / 2, (Height - d) / 2, d, d);
        // The hole is inset by d/7 on each side. Example: d = 140 gives a 20 px thick ring.
        var hole = Rectangle.Inflate(ring, -d / 7, -d / 7);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (var empty = new SolidBrush(Theme.Border)) g.FillEllipse(empty, ring);
        float angle = -90;
        // Only positive values are drawn, so whenever this loop runs the total is above zero and
        // the division is defined.
        foreach (var (series, value) in _slices.Where(s => s.Value > 0))
        {
            // Example: values 30 and 10 give a total of 40, so the sweeps are 270° and 90°, the
            // first starting at −90° (the top).
            var sweep = (float)(360 * value / total);
            using var brush = new SolidBrush(series.Color);
            // A slice covering essentially the whole total is drawn as a full ellipse instead of a
            // pie.
            if (sweep >= 359.9f) g.FillEllipse(brush, ring);
            else g.FillPie(brush, ring, angle, sweep);
            angle += sweep;
        }
        using (var back = new SolidBrush(BackColor)) g.FillEllipse(back, hole);
        g.SmoothingMode = default;

        const TextFormatFlags center = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak;
        var mid = hole.Y + hole.Height / 2;
        if (total <= 0) Theme.Write(g, EmptyText, Font, Rectangle.Inflate(hole, -8, 0), Theme.Muted, center | TextFormatFlags.VerticalCenter);
        else
        {
            Theme.Write(g, total.ToString("N0"), TotalFont, new Rectangle(hole.X, mid - 34, hole.Width, 40), Theme.Text, center | TextFormatFlags.Bottom);
            Theme.Write(g, CenterCaption, Font, new Rectangle(hole.X + 6, mid + 6, hole.Width - 12, 34), Theme.Muted, center);
        }
        // legenda: ponto, nome, valor e porcentagem
        var y = Height / 2 - _slices.Length * 12;
        // Each legend row is 24 px high, and starting at half the height minus n × 12 centres the
        // rows vertically.
        foreach (var (series, value) in _slices)
        {
            var x = Width - legendW;
            Theme.FillRound(g, new Rectangle(x, y + 7, 10, 10), 5, series.Color);
            // The percentage appears only when the total is positive. Example: 10 out of 40 is
            // shown with P0 as 25%.
            Theme.Write(g, $"{series.Name}: {value:N0}" + (total > 0 ? $" ({value / total:P0})" : ""), Font, new Rectangle(x + 16, y, legendW - 16, 24), Theme.Text);
            y += 24;
        }
    }
}
