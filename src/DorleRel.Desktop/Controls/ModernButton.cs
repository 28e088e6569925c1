/*
 * A flat button that paints itself. Its colours come from ButtonKind, darken on hover and are
 * blended with the parent colour when disabled. Its width follows the text, because text and font
 * changes call FitWidth.
 */
namespace DorleRel.Desktop;

/// <summary>Botão plano arredondado, colorido pelo tipo; a largura acompanha o texto.</summary>
public sealed class ModernButton : Button
{
    private readonly ButtonKind _kind;
    private bool _hover;

    public ModernButton(string text, ButtonKind kind)
    {
        _kind = kind;
        DoubleBuffered = ResizeRedraw = true;
        FlatStyle = FlatStyle.Flat;
        Cursor = Cursors.Hand;
        Font = Theme.Label;
        Height = 34;
        Margin = new Padding(0, 0, 8, 0);
        // Assigning Text runs OnTextChanged → FitWidth, which sets the width to the text width
        // plus 36, with a minimum of 84. Example: 60 px of text gives 96.
        Text = text;
    }

    private void FitWidth() => Width = Math.Max(TextRenderer.MeasureText(Text, Font).Width + 36, 84);

    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); FitWidth(); }
    protected override void OnFontChanged(EventArgs e) { base.OnFontChanged(e); FitWidth(); }
    protected override void OnMouseEnter(EventArgs e) { _hover = true; base.OnMouseEnter(e); Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { _hover = false; base.OnMouseLeave(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // The parent colour is used only when fully opaque; otherwise Card is used. This colour is
        // also the Ghost kind's background.
        var parent = Parent?.BackColor is { A: 255 } p ? p : Theme.Card;
        e.Graphics.Clear(parent);
        var (back, fore) = _kind switch
        {
            ButtonKind.Primary => (Theme.Brand, Color.White),
            ButtonKind.Success => (Theme.Success, Color.White),
            ButtonKind.Danger => (Theme.Danger, Color.White),
            ButtonKind.Secondary => (Theme.Card, Theme.Text),
            _ => (parent, Theme.Brand),
        };
        // When disabled, both colours are mixed with the parent colour through Theme.Blend. Hover
        // applies only when enabled.
        if (!Enabled) (back, fore) = (Theme.Blend(back, parent, 0.55), Theme.Blend(fore, parent, 0.5)); // aparência desabilitada
        else if (_hover) back = _kind switch { ButtonKind.Secondary => Theme.Surface, ButtonKind.Ghost => Theme.BrandSoft, _ => Theme.Blend(back, Color.Black, 0.12) };
        var rect = new Rectangle(0, 0, Width - 1, Height - 1);
        // The focus border appears only when focused and focus cues are shown. Otherwise only
        // Secondary gets a Border outline, and the other kinds get none.
        Theme.FillRound(e.Graphics, rect, 6, back, Focused && ShowFocusCues ? Theme.BrandDark : _kind == ButtonKind.Secondary ? Theme.Border : null);
        Theme.Write(e.Graphics, Text, Font, rect, fore, Theme.Line | TextFormatFlags.HorizontalCenter);
    }
}
