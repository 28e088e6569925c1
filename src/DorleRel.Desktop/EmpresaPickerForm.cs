/*
 * A dialog that lists the given Empresa objects, in id order, in a CheckedListBox, with a link to
 * check or uncheck all and a hint line showing the count. Confirm copies the checked ids into
 * SelectedIds and closes with OK. With nothing checked it warns and stays open, so SelectedIds
 * stays empty unless the user confirms.
 */
namespace DorleRel.Desktop;

/// <summary>Marca as empresas que um sistema (Arius) atende.</summary>
public sealed class EmpresaPickerForm : Form
{
    private readonly CheckedListBox _list = new() { CheckOnClick = true, IntegralHeight = false, FormattingEnabled = true, Height = 260 };
    private readonly LinkLabel _toggleAll = new() { Text = "Marcar todas", AutoSize = true, Dock = DockStyle.Right, LinkColor = Theme.Brand };

    public List<int> SelectedIds { get; private set; } = new();

    public EmpresaPickerForm(List<Empresa> empresas)
    {
        Text = "Empresas do sistema";
        ClientSize = new Size(560, 480);
        Theme.StyleDialog(this);
        Padding = new Padding(24, 20, 24, 16);

        // id, descritivo e CNPJ/CPF na mesma linha; os itens continuam sendo Empresa
        _list.Format += (_, e) =>
        {
            if (e.ListItem is Empresa emp)
                e.Value = $"{emp.Id} - {emp.Descritivo}" + (string.IsNullOrWhiteSpace(emp.CnpjCpf) ? "" : $"  ·  {emp.CnpjCpf}");
        };
        foreach (var empresa in empresas.OrderBy(e => e.Id)) _list.Items.Add(empresa);
        // ItemCheck fires before the check state changes, so the link text update is deferred with
        // BeginInvoke until CheckedItems reflects the new state.
        _list.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateToggleText));
        _toggleAll.LinkClicked += (_, _) =>
        {
            // If any item is unchecked the link checks all items; if all are checked it unchecks
            // them.
            var check = _list.CheckedItems.Count < _list.Items.Count;
            for (var i = 0; i < _list.Items.Count; i++) _list.SetItemChecked(i, check);
            UpdateToggleText();
        };
        // The link is hidden when there is nothing to check.
        _toggleAll.Visible = empresas.Count > 0;

        var (ok, buttons) = SimplePickerForm.DialogButtons(this, "Confirmar", "Cancelar");
        ok.Click += (_, _) =>
        {
            var ids = _list.CheckedItems.OfType<Empresa>().Select(e => e.Id).ToList();
            if (ids.Count == 0) { SimplePickerForm.Warn(this, "Marque ao menos uma empresa."); return; }
            SelectedIds = ids;
            DialogResult = DialogResult.OK;
            Close();
        };

        var frame = Theme.Frame(_list);
        frame.Dock = DockStyle.Fill;
        var hint = new Label
        {
            Dock = DockStyle.Fill, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft,
            Text = empresas.Count == 0 ? "O sistema não retornou nenhuma empresa." : $"{empresas.Count} empresa(s) encontrada(s).",
            ForeColor = empresas.Count == 0 ? Theme.Danger : Theme.Muted,
        };
        var bar = new Panel { Dock = DockStyle.Top, Height = 28 };
        bar.Controls.Add(hint);
        bar.Controls.Add(_toggleAll);

        // The Fill frame is added first and the Top-docked controls after it, so they take their
        // space first. Each later Top control sits above the earlier ones, putting the title above
        // the description and the bar.
        Controls.Add(frame);
        Controls.Add(bar);
        Controls.Add(new Label { Text = "Marque as empresas cujos dados este sistema envia.", Dock = DockStyle.Top, Height = 30, ForeColor = Theme.Muted });
        Controls.Add(new Label { Text = "Empresas do sistema", Dock = DockStyle.Top, Height = 32, Font = Theme.CardTitle });
        Controls.Add(buttons);
    }

    /// <summary>
    /// "Desmarcar todas" appears only when the list is non-empty and every item is checked.
    /// </summary>
    private void UpdateToggleText() =>
        _toggleAll.Text = _list.Items.Count > 0 && _list.CheckedItems.Count == _list.Items.Count ? "Desmarcar todas" : "Marcar todas";
}
