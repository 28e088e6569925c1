namespace DorleRel.Desktop;

/// <summary>Linha de abas sublinhadas; só guarda o índice, quem usa mostra o conteúdo.</summary>
public sealed class TabStrip : Control
{
    private readonly List<string> _tabs = new();
    private int _selected;
    private int _hover = -1;

    public event EventHandler? SelectedIndexChanged;

    public TabStrip()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Dock = DockStyle.Top;
        Height = 42;
        Font = Theme.Label;
        Cursor = Cursors.Hand;
    }

    public int SelectedIndex
    {
        get => _selected;
        set
        {
            if (value == _selected || value < 0 || value >= _tabs.Count) return;
            _selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddTab(string text) { _tabs.Add(text); Invalidate(); }

    public void SetTabText(int index, string text) { _tabs[index] = text; Invalidate(); }

    private IEnumerable<Rectangle> TabBounds()
    {
        var x = 0;
        foreach (var tab in _tabs)
        {
            var w = TextRenderer.MeasureText(tab, Font).Width + 32;
            yield return new Rectangle(x, 0, w, Height);
            x += w;
        }
    }

    private int HitTest(Point p) => TabBounds().ToList().FindIndex(r => r.Contains(p));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left && HitTest(e.Location) is var i and >= 0) SelectedIndex = i;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = HitTest(e.Location);
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        using (var line = new SolidBrush(Theme.Border)) g.FillRectangle(line, 0, Height - 1, Width, 1);
        var i = 0;
        foreach (var r in TabBounds())
        {
            var selected = i == _selected;
            TextRenderer.DrawText(g, _tabs[i], Font, r, selected ? Theme.Brand : i == _hover ? Theme.Text : Theme.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix);
            if (selected)
                using (var accent = new SolidBrush(Theme.Brand)) g.FillRectangle(accent, r.X + 8, Height - 3, r.Width - 16, 3);
            i++;
        }
    }
}
