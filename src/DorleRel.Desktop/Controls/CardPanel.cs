namespace DorleRel.Desktop;

/// <summary>Cartão branco arredondado; título e subtítulo opcionais e controles empilhados abaixo.</summary>
public class CardPanel : Panel
{
    public CardPanel()
    {
        DoubleBuffered = ResizeRedraw = true;
        Dock = DockStyle.Top;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Theme.Card;
        Padding = new Padding(22, 16, 22, 18);
    }

    public CardPanel(string title, string subtitle) : this() => Stack(
        new Label { Text = title, Height = 30, Font = Theme.CardTitle, ForeColor = Theme.Text, AutoEllipsis = true },
        new Label { Text = subtitle, Height = 28, ForeColor = Theme.Muted, AutoEllipsis = true });

    /// <summary>Empilha os controles (Dock Top) na ordem dada, abaixo do que já está no cartão.</summary>
    public CardPanel Stack(params Control[] controls)
    {
        foreach (var control in controls)
        {
            control.Dock = DockStyle.Top;
            Controls.Add(control);
            control.BringToFront();
        }
        return this;
    }

    // Altura = soma dos filhos empilhados, sem depender do AutoSize de Panel (difere entre WinForms e Mono).
    // Escondido, os filhos dizem Visible = false: mantém a altura até voltar a aparecer.
    private int ContentHeight() => !Visible ? Height : Padding.Vertical + Controls.Cast<Control>()
        .Where(c => c.Visible && c.Dock is DockStyle.Top or DockStyle.Bottom).Sum(c => c.Height);

    public override Size GetPreferredSize(Size proposedSize) => new(Width, ContentHeight());

    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);
        if (AutoSize && Dock is DockStyle.Top or DockStyle.None && Height != ContentHeight()) Height = ContentHeight();
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        if (Visible) PerformLayout();
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.FillRound(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 8, BackColor, Theme.Border);
    }
}
