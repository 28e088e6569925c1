/*
 * A field that paints the labels of the checked items, or the placeholder when none are checked,
 * plus a down arrow. A left click builds a fresh ContextMenuStrip with one checkable entry per
 * item. Each entry's CheckedChanged writes straight into the _checked set and repaints the field.
 * _checked is the only selection state, while _items fixes the order and the display text. The
 * menu stays open while items are clicked, and its Closed event repaints so the border returns to
 * normal.
 */
namespace DorleRel.Desktop;

/// <summary>Campo que abre uma lista de caixas de seleção; mostra os itens marcados ou o Placeholder.</summary>
public sealed class CheckDropDown : Control
{
    private List<(string Id, string Label)> _items = new();
    /// <summary>
    /// Holds only ids, not positions. SetItems trims it to ids still present in the list.
    /// </summary>
    private readonly HashSet<string> _checked = new();
    private ContextMenuStrip? _menu;
    private string _placeholder = "";

    public CheckDropDown()
    {
        DoubleBuffered = ResizeRedraw = true;
        Size = new Size(240, 32);
        Font = Theme.Body;
        Cursor = Cursors.Hand;
    }

    public string Placeholder { get => _placeholder; set { _placeholder = value; Invalidate(); } }

    /// <summary>
    /// Results follow the order of _items, not the order in which the entries were checked.
    /// </summary>
    public List<string> CheckedIds => _items.Where(i => _checked.Contains(i.Id)).Select(i => i.Id).ToList();

    /// <summary>Troca os itens mantendo marcados os ids que continuam na lista.</summary>
    public void SetItems(IEnumerable<(string Id, string Label)> items)
    {
        _items = items.ToList();
        // Ids no longer offered are dropped. Example: checked {a, b} with new items {b, c} leaves
        // {b} checked.
        _checked.IntersectWith(_items.Select(i => i.Id));
        Invalidate();
    }

    /// <summary>
    /// For an unknown id, FirstOrDefault yields the default tuple, whose Label is null, so the id
    /// itself is returned.
    /// </summary>
    public string LabelOf(string id) => _items.FirstOrDefault(i => i.Id == id).Label ?? id;

    protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button != MouseButtons.Left) return;
        // The previous menu is disposed and the menu is rebuilt on every click, so it always
        // reflects the current items and checks.
        _menu?.Dispose();
        // MinimumSize makes the menu at least as wide as the field.
        _menu = new ContextMenuStrip { ShowImageMargin = false, ShowCheckMargin = true, Font = Font, MinimumSize = new Size(Width, 0) };
        foreach (var (id, label) in _items)
        {
            var entry = new ToolStripMenuItem(label) { CheckOnClick = true, Checked = _checked.Contains(id) };
            entry.CheckedChanged += (_, _) =>
            {
                if (entry.Checked) _checked.Add(id); else _checked.Remove(id);
                Invalidate();
            };
            _menu.Items.Add(entry);
        }
        if (_items.Count == 0) _menu.Items.Add(new ToolStripMenuItem("Nenhuma opção disponível") { Enabled = false });
        // a lista fica aberta enquanto se marcam os itens
        _menu.Closing += (_, ce) => ce.Cancel = ce.CloseReason == ToolStripDropDownCloseReason.ItemClicked;
        // OnPaint picks the border colour from _menu.Visible, so this repaint is what puts the
        // border back when the menu closes.
        _menu.Closed += (_, _) => Invalidate();
        _menu.Show(this, new Point(0, Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Parent?.BackColor ?? Theme.Card);
        // The border uses the brand colour while the menu is open. The fill is Surface when the
        // control is disabled.
        Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), 4, Enabled ? Theme.Card : Theme.Surface, _menu?.Visible == true ? Theme.Brand : Theme.Border);
        var labels = CheckedIds.Select(LabelOf).ToList();
        // The text box stops 30 px short of the right edge to leave room for the arrow. The text
        // is muted when it shows the placeholder or the control is disabled.
        Theme.Write(g, labels.Count == 0 ? _placeholder : string.Join(", ", labels), Font, Rectangle.FromLTRB(10, 0, Width - 30, Height),
            labels.Count == 0 || !Enabled ? Theme.Muted : Theme.Text);
        using var pen = new Pen(Theme.Muted, 1.6f); // seta para baixo
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        g.DrawLines(pen, new Point[] { new(Width - 20, Height / 2 - 2), new(Width - 16, Height / 2 + 2), new(Width - 12, Height / 2 - 2) });
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _menu?.Dispose();
        base.Dispose(disposing);
    }
}
