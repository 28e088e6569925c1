/*
 * Builds a resizable dialog that shows one execution's output text below a header of its details.
 * The constructor fills the header with Info cells, passes the content through Pretty, normalizes
 * its line breaks and wraps the read-only text box in a themed frame. Controls are added
 * fill-first, then the top-docked ones in reverse visual order, then the bottom button row,
 * because WinForms docks the last added control first.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DorleRel.Desktop;

/// <summary>Mostra o arquivo gerado por uma execução, com os dados dela no cabeçalho.</summary>
public sealed class ResultViewerForm : Form
{
    /// <summary>
    /// Monospaced, with no wrapping and both scroll bars, so wide rows and indented JSON keep their
    /// columns.
    /// </summary>
    private readonly TextBox _content = new()
    {
        Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Font = Theme.Mono, BackColor = Theme.Card
    };

    public ResultViewerForm(QueryResult result, string queryName, string razaoSocial, string content)
    {
        Text = queryName;
        ClientSize = new Size(900, 620);
        Theme.StyleDialog(this);
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        MinimumSize = new Size(560, 400);
        Padding = new Padding(24, 16, 24, 16);

        var header = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(0, 0, 0, 8) };
        // Time is stored in UTC and shown local; the razão social cell uses the razaoSocial
        // argument, not result.RazaoSocial, and empty values show a dash.
        header.Controls.AddRange([
            Info("Data/hora", result.ExecutedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm:ss"), 150),
            Info("Status", result.Success ? "Sucesso" : "Erro", 90, result.Success ? Theme.Success : Theme.Danger),
            Info("Linhas", result.RowCount.ToString("N0"), 80),
            Info("Razão social", razaoSocial.Length > 0 ? razaoSocial : "—", 260),
            Info("CNPJ", string.IsNullOrWhiteSpace(result.Cnpj) ? "—" : result.Cnpj, 160),
        ]);
        var path = new Label { Text = "Arquivo: " + result.FilePath, Dock = DockStyle.Top, Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, AutoEllipsis = true };

        // The TextBox only breaks lines on CRLF; turning CRLF into LF first and then every LF into
        // CRLF converts bare LF without doubling existing CRLF.
        _content.Text = Pretty(content).Replace("\r\n", "\n").Replace("\n", "\r\n");
        var frame = Theme.Frame(_content);
        frame.Dock = DockStyle.Fill;

        var (close, buttons) = SimplePickerForm.DialogButtons(this, "Fechar", null);
        // Close serves as both accept and cancel button, so Enter and Esc both close the dialog
        // with OK.
        close.DialogResult = DialogResult.OK;
        CancelButton = close;

        // Visual order from the top becomes title, header, path, then the frame filling the rest,
        // with the buttons docked at the bottom.
        Controls.Add(frame);
        Controls.Add(path);
        Controls.Add(header);
        Controls.Add(new Label { Text = queryName, Dock = DockStyle.Top, Height = 34, Font = Theme.CardTitle, AutoEllipsis = true });
        Controls.Add(buttons);
        // Runs once the form is first displayed: clears any highlighted text in the box and puts
        // focus on the close button.
        Shown += (_, _) => { _content.SelectionLength = 0; close.Focus(); };
    }

    /// <summary>
    /// One fixed-width header cell; the value label is added first, but the caption added after it
    /// docks above it. Long values end in an ellipsis, and the color defaults to Theme.Text.
    /// </summary>
    private static Control Info(string caption, string value, int width, Color? color = null)
    {
        var cell = new Panel { Width = width, Height = 44, Margin = new Padding(0, 0, 16, 0) };
        cell.Controls.Add(new Label { Text = value, Dock = DockStyle.Top, Height = 22, Font = Theme.Label, ForeColor = color ?? Theme.Text, AutoEllipsis = true });
        cell.Controls.Add(new Label { Text = caption, Dock = DockStyle.Top, Height = 20, Font = Theme.Small, ForeColor = Theme.Muted });
        return cell;
    }

    /// <summary>JSON volta indentado (acentos preservados); outro texto fica como veio.</summary>
    private static string Pretty(string content)
    {
        // Only text starting with { or [ after leading whitespace is tried as JSON, so other text
        // is returned untouched with no parse attempt; invalid JSON also falls back to the
        // original.
        var trimmed = content.TrimStart();
        if (!trimmed.StartsWith("{") && !trimmed.StartsWith("[")) return content;
        try
        {
            using var doc = JsonDocument.Parse(content);
            return JsonSerializer.Serialize(doc.RootElement,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        }
        catch (JsonException) { return content; }
    }
}
