namespace DorleRel.Desktop;

/// <summary>Botão plano arredondado, colorido pelo tipo.</summary>
public sealed class ModernButton : Button
{
    private readonly ButtonKind _kind;
    private bool _hover, _down;

    public ModernButton(string text, ButtonKind kind)
    {
        _kind = kind;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        Font = Theme.Label;
        Height = 34;
        Margin = new Padding(0, 0, 8, 0);
        Text = text;
    }

    // largura acompanha o texto (ex.: "Marcar todos" -> "Desmarcar todos")
    private void FitWidth() => Width = Math.Max(TextRenderer.MeasureText(Text, Font).Width + 36, 84);

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitWidth(); Invalidate(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitWidth(); }
    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { _hover = _down = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _down = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        var parentBack = Parent?.BackColor ?? Theme.Surface;
        if (parentBack.A < 255) parentBack = Theme.Card;
        g.Clear(parentBack);
        var (back, fore) = _kind switch
        {
            ButtonKind.Primary => (Theme.Brand, Color.White),
            ButtonKind.Success => (Theme.Success, Color.White),
            ButtonKind.Danger => (Theme.Danger, Color.White),
            ButtonKind.Secondary => (Theme.Card, Theme.Text),
            _ => (parentBack, Theme.Brand),
        };
        if (Enabled && (_hover || _down))
        {
            back = _kind is ButtonKind.Secondary or ButtonKind.Ghost
                ? (_down ? Theme.Border : _kind == ButtonKind.Ghost ? Theme.BrandSoft : Theme.Surface)
                : Theme.Blend(back, Color.Black, _down ? 0.25 : 0.12);
        }
        if (!Enabled)
        {
            back = Theme.Blend(back, parentBack, 0.55);
            fore = Theme.Blend(fore, back, 0.45);
        }
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        Color? border = _kind == ButtonKind.Secondary ? Theme.Border : null;
        if (Focused && ShowFocusCues && Enabled) border = _kind == ButtonKind.Secondary || _kind == ButtonKind.Ghost ? Theme.Brand : Theme.Blend(back, Color.Black, 0.3);
        Theme.FillRound(g, rect, 6, back, border);
        TextRenderer.DrawText(g, Text, Font, rect, fore,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
    }
}
