/*
 * A row of tabs that stores only their texts and the selected index. A click recomputes the tab
 * rectangles from the text widths and selects the tab under the pointer, which raises
 * SelectedIndexChanged. Painting marks the selected tab with the brand colour and an underline.
 */
namespace DorleRel.Desktop;

/// <summary>Linha de abas sublinhadas; só guarda o índice, quem usa mostra o conteúdo da aba.</summary>
public sealed class TabStrip : Control
{
    private readonly List<string> _tabs = new();
    private int _selected;

    public event EventHandler? SelectedIndexChanged;

    public TabStrip()
    {
        DoubleBuffered = ResizeRedraw = true;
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
            // Setting the same index or one out of range does nothing and raises no event. With no
            // tabs, every set is ignored and the index stays 0.
            if (value == _selected || value < 0 || value >= _tabs.Count) return;
            _selected = value;
            Invalidate();
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void AddTab(string text) { _tabs.Add(text); Invalidate(); }

    /// <summary>
    /// The index must refer to an existing tab; the List indexer throws otherwise.
    /// </summary>
    public void SetTabText(int index, string text) { _tabs[index] = text; Invalidate(); }

    private List<Rectangle> TabBounds()
    {
        var x = 0;
        // Tabs run left to right, each as wide as its text plus 32 px. Example: text widths 50 and
        // 70 give tabs at 0 (82 wide) and at 82 (102 wide).
        return _tabs.Select(t => { var w = TextRenderer.MeasureText(t, Font).Width + 32; x += w; return new Rectangle(x - w, 0, w, Height); }).ToList();
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // A click past the last tab yields −1 and changes nothing.
        var i = TabBounds().FindIndex(r => r.Contains(e.Location));
        if (e.Button == MouseButtons.Left && i >= 0) SelectedIndex = i;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Surface);
        Theme.Fill(g, Theme.Border, new Rectangle(0, Height - 1, Width, 1));
        var bounds = TabBounds();
        for (var i = 0; i < bounds.Count; i++)
        {
            var r = bounds[i];
            Theme.Write(g, _tabs[i], Font, r, i == _selected ? Theme.Brand : Theme.Muted, Theme.Line | TextFormatFlags.HorizontalCenter);
            if (i == _selected) Theme.Fill(g, Theme.Brand, new Rectangle(r.X + 8, Height - 3, r.Width - 16, 3));
        }
    }
}
