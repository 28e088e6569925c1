namespace DorleRel.Desktop;

/// <summary>Pílula arredondada com um ponto colorido e um texto (estado da conexão no cabeçalho escuro).</summary>
public sealed class StatusPill : Control
{
    private Color _dot = Theme.Muted;

    public StatusPill()
    {
        DoubleBuffered = ResizeRedraw = true;
        Font = Theme.Small;
        ForeColor = Color.White;
        Height = 28;
    }

    public void Set(string text, Color color)
    {
        _dot = color;
        Text = text;
        Invalidate();
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // ancorada à direita cresce para a esquerda numa só mudança de limites
        // (no Mono, mudar o tamanho e reposicionar no Resize deixava a pílula cortada)
        var width = TextRenderer.MeasureText(Text, Font).Width + 40;
        if (Parent != null && (Anchor & AnchorStyles.Right) != 0) SetBounds(Right - width, Top, width, 28);
        else Size = new Size(width, 28);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var back = Parent?.BackColor ?? Theme.BrandDark;
        e.Graphics.Clear(back);
        Theme.FillRound(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2, Theme.Blend(back, Color.White, 0.14), Theme.Blend(back, Color.White, 0.3));
        Theme.FillRound(e.Graphics, new Rectangle(13, Height / 2 - 4, 8, 8), 4, _dot);
        Theme.Write(e.Graphics, Text, Font, new Rectangle(28, 0, Width - 34, Height), ForeColor);
    }
}
