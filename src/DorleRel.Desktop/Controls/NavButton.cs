namespace DorleRel.Desktop;

/// <summary>Item do menu lateral: ícone (Segoe MDL2 Assets) e texto; cadeado à direita quando bloqueado.</summary>
public sealed class NavButton : Control
{
    private readonly string _glyph;
    private readonly Font _icon = Theme.Icons(12f);
    private bool _active, _locked, _hover;

    public NavButton(string glyph, string text)
    {
        _glyph = glyph;
        Text = text;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = 42;
        Cursor = Cursors.Hand;
        Font = Theme.Body;
    }

    private bool HasIconFont => _icon.Name == "Segoe MDL2 Assets";

    public bool Active { get => _active; set { _active = value; Invalidate(); } }

    public bool Locked { get => _locked; set { _locked = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Card);
        var fore = _active ? Theme.BrandDark : Theme.Text;
        if (_active || _hover)
        {
            Theme.FillRound(g, new Rectangle(10, 3, Width - 21, Height - 7), 6, _active ? Theme.BrandSoft : Theme.Surface);
            if (_active)
                using (var accent = new SolidBrush(Theme.Brand)) g.FillRectangle(accent, 10, 9, 3, Height - 19);
        }
        const TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix;
        var iconColor = _active ? Theme.Brand : Theme.Muted;
        if (HasIconFont) TextRenderer.DrawText(g, _glyph, _icon, new Rectangle(22, 0, 24, Height), iconColor, flags | TextFormatFlags.HorizontalCenter);
        else Theme.FillRound(g, new Rectangle(31, Height / 2 - 3, 6, 6), 3, iconColor); // sem a fonte de ícones (Mono): um ponto
        TextRenderer.DrawText(g, Text, _active ? Theme.Label : Font, new Rectangle(54, 0, Width - 90, Height), fore, flags | TextFormatFlags.EndEllipsis);
        if (!_locked) return;
        if (HasIconFont)
        {
            TextRenderer.DrawText(g, "\uE72E", _icon, new Rectangle(Width - 42, 0, 24, Height), Theme.Muted, flags | TextFormatFlags.HorizontalCenter);
            return;
        }
        // cadeado desenhado: arco e corpo
        using var pen = new Pen(Theme.Muted, 1.5f);
        g.DrawArc(pen, Width - 34, Height / 2 - 8, 8, 10, 180, 180);
        Theme.FillRound(g, new Rectangle(Width - 36, Height / 2 - 3, 12, 9), 2, Theme.Muted);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _icon.Dispose();
        base.Dispose(disposing);
    }
}
