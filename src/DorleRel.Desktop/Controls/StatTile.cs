/*
 * An indicator tile painted as a rounded card with an accent stripe on the left, a small muted
 * caption and a large value in the accent colour. Setting Value repaints it.
 */
namespace DorleRel.Desktop;

/// <summary>Bloco de indicador: legenda pequena e um valor grande na cor de destaque.</summary>
public sealed class StatTile : Control
{
    /// <summary>
    /// This font is static and shared by every tile, so it is never disposed per instance.
    /// </summary>
    private static readonly Font ValueFont = Theme.MakeFont(18f, true);
    private readonly string _caption;
    private readonly Color _accent;
    /// <summary>
    /// The dash is shown until Value is first assigned.
    /// </summary>
    private string _value = "—";

    public StatTile(string caption, Color accent)
    {
        _caption = caption;
        _accent = accent;
        DoubleBuffered = ResizeRedraw = true;
        Size = new Size(200, 76);
        Margin = new Padding(0, 0, 14, 0);
    }

    public string Value { get => _value; set { _value = value; Invalidate(); } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), 8, Theme.Card, Theme.Border);
        Theme.Fill(g, _accent, new Rectangle(0, 12, 4, Height - 24));
        Theme.Write(g, _caption, Theme.Small, new Rectangle(18, 8, Width - 26, 22), Theme.Muted);
        Theme.Write(g, _value, ValueFont, new Rectangle(16, 30, Width - 24, Height - 36), _accent);
    }
}
