/*
 * Builds a small modal picker over a list of (Id, Name) pairs. It also provides shared helpers for
 * labelled fields, the bottom button row and validation warnings, which ResultViewerForm uses too.
 * The combo holds only names, so on confirm the selected index is shifted past the optional
 * (todas) row and mapped back to items to get the Id.
 */
namespace DorleRel.Desktop;

/// <summary>Escolha de um item numa lista suspensa (ex.: o sistema de uma exportação ou importação).</summary>
public sealed class SimplePickerForm : Form
{
    private readonly ComboBox _combo = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 372 };

    /// <summary>Id escolhido; null quando a opção vazia ("(todas)") foi confirmada.</summary>
    public string? SelectedId { get; private set; }

    public SimplePickerForm(string title, string label, List<(string Id, string Name)> items, bool allowEmpty)
    {
        Text = title;
        ClientSize = new Size(440, 210);
        Theme.StyleDialog(this);
        Padding = new Padding(24, 20, 24, 16);

        if (allowEmpty) _combo.Items.Add("(todas)");
        foreach (var item in items) _combo.Items.Add(item.Name);
        // With allowEmpty the (todas) row starts selected; otherwise nothing is selected, forcing
        // an explicit choice.
        _combo.SelectedIndex = allowEmpty ? 0 : -1;

        var (ok, buttons) = DialogButtons(this, "Confirmar", "Cancelar");
        ok.Click += (_, _) =>
        {
            // E.g. with allowEmpty, combo index 3 maps to items[2] and index 0 to null; without
            // it, an unselected index of -1 triggers the warning and the form stays open.
            var index = _combo.SelectedIndex - (allowEmpty ? 1 : 0);
            if (index < 0 && !allowEmpty) { Warn(this, "Escolha uma opção da lista."); return; }
            SelectedId = index < 0 ? null : items[index].Id;
            DialogResult = DialogResult.OK;
            Close();
        };

        // The title label, added after the field, docks above it; the button row docks at the
        // bottom.
        Controls.Add(Field(label, _combo));
        Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 36, Font = Theme.CardTitle });
        Controls.Add(buttons);
    }

    // Peças comuns aos diálogos desta pasta (mesmo desenho do ManualEmpresaForm).

    internal static Control Field(string text, Control control)
    {
        // Panel height is the 24 of the label plus the frame plus 8 of spacing; TextBox frames are
        // fixed at 32, while other controls keep the height Theme.Frame gives them.
        var frame = Theme.Frame(control);
        frame.Dock = DockStyle.Top;
        if (control is TextBox) frame.Height = 32;
        var panel = new Panel { Dock = DockStyle.Top, Height = 24 + frame.Height + 8 };
        panel.Controls.Add(frame);
        // Added after the frame, so it docks above it.
        panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, Height = 24, Font = Theme.Label });
        return panel;
    }

    /// <summary>Botões da base: confirmar (AcceptButton) e, quando houver texto, cancelar (CancelButton).</summary>
    internal static (ModernButton Ok, FlowLayoutPanel Row) DialogButtons(Form form, string okText, string? cancelText)
    {
        var ok = new ModernButton(okText, ButtonKind.Primary);
        // A right-to-left flow puts the first added button, ok, at the right edge, with cancel to
        // its left.
        var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        row.Controls.Add(ok);
        form.AcceptButton = ok;
        if (cancelText != null)
        {
            // Cancel closes through its DialogResult alone and has no click handler.
            var cancel = new ModernButton(cancelText, ButtonKind.Secondary) { DialogResult = DialogResult.Cancel };
            row.Controls.Add(cancel);
            form.CancelButton = cancel;
        }
        return (ok, row);
    }

    internal static void Warn(IWin32Window owner, string text) =>
        MessageBox.Show(owner, text, "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning);
}
