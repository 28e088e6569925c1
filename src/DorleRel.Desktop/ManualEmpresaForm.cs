/*
 * A modal dialog for entering an empresa by hand, exposing the result through the Empresa
 * property. Confirmar requires a non-blank descritivo, builds a new Empresa from the trimmed field
 * values, sets DialogResult to OK and closes. Cancelar returns Cancel through CancelButton. Until
 * Confirmar succeeds, Empresa stays the default empty instance, so callers should read it only
 * after OK.
 */
namespace DorleRel.Desktop;

public sealed class ManualEmpresaForm : Form
{
    private readonly NumericUpDown _id = new() { Minimum = 1, Maximum = 999999, Value = 1, Width = 140 };
    private readonly TextBox _descritivo = new() { Width = 372, PlaceholderText = "Razão social" };
    private readonly TextBox _cnpj = new() { Width = 372, PlaceholderText = "Somente números" };
    private readonly TextBox _fantasia = new() { Width = 372 };

    /// <summary>
    /// Confirmar replaces this with a new object rather than editing it.
    /// </summary>
    public Empresa Empresa { get; private set; } = new();

    public ManualEmpresaForm()
    {
        Text = "Cadastrar empresa";
        ClientSize = new Size(440, 430);

        Theme.StyleDialog(this);

        Padding = new Padding(24, 20, 24, 16);

        var fields = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        fields.Controls.Add(MakeLabeled("ID da empresa *", _id));
        fields.Controls.Add(MakeLabeled("Descritivo *", _descritivo));
        fields.Controls.Add(MakeLabeled("CNPJ/CPF", _cnpj));
        fields.Controls.Add(MakeLabeled("Nome fantasia", _fantasia));

        var ok = new ModernButton("Confirmar", ButtonKind.Primary);
        var cancel = new ModernButton("Cancelar", ButtonKind.Secondary) { DialogResult = DialogResult.Cancel };
        ok.Click += (_, _) =>
        {
            // Only descritivo is checked, because the NumericUpDown cannot drop below 1 or go
            // above 999999.
            if (string.IsNullOrWhiteSpace(_descritivo.Text)) { MessageBox.Show(this, "Informe o descritivo.", "Validação", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            Empresa = new Empresa { Id = (int)_id.Value, Descritivo = _descritivo.Text.Trim(), CnpjCpf = _cnpj.Text.Trim(), Fantasia = _fantasia.Text.Trim() };
            DialogResult = DialogResult.OK;
            Close();
        };

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 0, 0) };
        buttons.Controls.Add(ok);
        // With right-to-left flow, Confirmar sits at the right edge and Cancelar to its left.
        buttons.Controls.Add(cancel);

        // Controls added later dock first, so the buttons take the bottom, the title takes the top
        // with the subtitle under it, and the fields fill the rest.
        Controls.Add(fields);
        Controls.Add(new Label { Text = "Use quando a empresa não vem automaticamente do banco.", Dock = DockStyle.Top, Height = 30, ForeColor = Theme.Muted });
        Controls.Add(new Label { Text = "Nova empresa", Dock = DockStyle.Top, Height = 32, Font = Theme.CardTitle });
        Controls.Add(buttons);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private static Control MakeLabeled(string text, Control control)
    {
        var frame = Theme.Frame(control);
        var panel = new Panel { Width = 380, Margin = new Padding(0, 0, 0, 6) };
        frame.Dock = DockStyle.Top;
        if (control is TextBox)
        {
            frame.Height = 32;
        }
        panel.Controls.Add(frame);
        panel.Controls.Add(new Label { Text = text, Dock = DockStyle.Top, Height = 24, Font = Theme.Label });
        // Label height plus frame height plus a gap; a text box frame of 32 gives 64.
        panel.Height = 24 + frame.Height + 8;
        return panel;
    }
}
