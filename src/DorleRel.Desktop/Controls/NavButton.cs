/*
 * A side-menu item painted by hand. It shows a highlight pill when active or hovered and a brand
 * bar on the left when active. It draws its glyph in the icon font, or a dot when that font is
 * missing, then the text, and a lock when Locked. The Active and Locked setters repaint, and the
 * hover state comes from mouse enter and leave.
 */
namespace DorleRel.Desktop;

/// <summary>Item do menu lateral: ícone (Segoe MDL2 Assets) e texto; cadeado à direita quando bloqueado.</summary>
public sealed class NavButton : Control
{
    private readonly string _glyph;
    /// <summary>
    /// Each instance creates its own icon font and disposes it in Dispose.
    /// </summary>
    private readonly Font _icon = Theme.Icons(12f);
    private bool _active, _locked, _hover;

    public NavButton(string glyph, string text)
    {
        _glyph = glyph;
        Text = text;
        DoubleBuffered = ResizeRedraw = true;
        Dock = DockStyle.Top;
        Height = 42;
        Cursor = Cursors.Hand;
        Font = Theme.Body;
    }

    public bool Active { get => _active; set { _active = value; Invalidate(); } }

    public bool Locked { get => _locked; set { _locked = value; Invalidate(); } }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; base.OnMouseLeave(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Card);
        // The active colour takes precedence over the hover colour.
        if (_active || _hover) Theme.FillRound(g, new Rectangle(10, 3, Width - 21, Height - 7), 6, _active ? Theme.BrandSoft : Theme.Surface);
        if (_active) Theme.Fill(g, Theme.Brand, new Rectangle(10, 9, 3, Height - 19));
        var icon = _active ? Theme.Brand : Theme.Muted;
        // sem a fonte de ícones (Linux/Mono) os glifos viram quadrados: desenha um ponto e um cadeado simples
        var hasIcons = _icon.Name == "Segoe MDL2 Assets";
        if (hasIcons) Theme.Write(g, _glyph, _icon, new Rectangle(22, 0, 24, Height), icon, Theme.Line | TextFormatFlags.HorizontalCenter);
        else Theme.FillRound(g, new Rectangle(31, Height / 2 - 3, 6, 6), 3, icon);
        // The text starts at 54 px and leaves 36 px on the right for the lock.
        Theme.Write(g, Text, _active ? Theme.Label : Font, new Rectangle(54, 0, Width - 90, Height), _active ? Theme.BrandDark : Theme.Text);
        if (!_locked) return;
        // This is the lock glyph from the icon font; the else branch draws the same lock by hand.
        if (hasIcons) Theme.Write(g, "\uE72E", _icon, new Rectangle(Width - 42, 0, 24, Height), Theme.Muted, Theme.Line | TextFormatFlags.HorizontalCenter);
        else
        {
            using var pen = new Pen(Theme.Muted, 1.5f);
            // The fallback lock is a half-ellipse shackle over a small rounded body.
            g.DrawArc(pen, Width - 34, Height / 2 - 8, 8, 10, 180, 180);
            Theme.FillRound(g, new Rectangle(Width - 36, Height / 2 - 3, 12, 9), 2, Theme.Muted);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the per-instance icon font is released here; the Theme fonts are not.
        if (disposing) _icon.Dispose();
        base.Dispose(disposing);
    }
}
