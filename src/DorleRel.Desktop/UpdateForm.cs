/*
 * Shows an update offer built from an UpdateManifest and, if the user accepts, downloads the
 * installer through Updater with live progress and then launches it. A CancellationTokenSource in
 * _cts marks a download in progress: while it is set, the secondary button and the window close
 * both cancel the download instead of closing. Any failure or cancellation goes through Fail,
 * which clears _cts and restores the buttons for a retry. On a successful launch the form sets
 * InstallerStarted, returns DialogResult.OK and closes.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorleRel.Desktop;

/// <summary>Janela de atualização: baixa o instalador, mostra o progresso e o executa.</summary>
public sealed class UpdateForm : Form
{
    private readonly UpdateManifest _manifest;
    private readonly ModernButton _btnUpdate;
    private readonly ModernButton _btnLater;
    private readonly ProgressBar _progress;
    private readonly Label _status;
    private CancellationTokenSource? _cts;

    /// <summary>Verdadeiro quando o instalador foi lançado (a aplicação deve fechar para ser substituída).</summary>
    public bool InstallerStarted { get; private set; }

    public UpdateForm(UpdateManifest manifest)
    {
        _manifest = manifest;
        Text = "Atualização do DorleRel";
        ClientSize = new Size(500, 380);
        Theme.StyleDialog(this);

        var icon = new Label
        {
            Text = "\uE896",
            Font = Theme.Icons(16),
            ForeColor = Theme.Brand,
            BackColor = Theme.BrandSoft,
            TextAlign = ContentAlignment.MiddleCenter,
            Size = new Size(44, 44),
            Location = new Point(24, 24)
        };

        var title = new Label
        {
            Text = "Nova versão " + manifest.Version + " disponível",
            Font = Theme.CardTitle,
            AutoSize = true,
            Location = new Point(82, 22)
        };

        var sub = new Label
        {
            Text = "Você está usando a versão " + Updater.CurrentVersionText +
                   "." + (DateTime.TryParse(manifest.PublishedAt, out var published)
                       ? $" Publicada em {published:dd/MM/yyyy}." : ""),
            ForeColor = Theme.Muted,
            Font = Theme.Small,
            AutoSize = true,
            Location = new Point(83, 50)
        };

        var notesLabel = new Label
        {
            Text = "O que mudou",
            Font = Theme.Label,
            AutoSize = true,
            Location = new Point(24, 88)
        };

        var notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Text = string.IsNullOrWhiteSpace(manifest.Notes) ? "Melhorias e correções." : manifest.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n"),
            Size = new Size(452, 130)
        };
        var notesFrame = Theme.Frame(notes);
        notesFrame.Location = new Point(24, 112);

        var serviceNote = new Label
        {
            Text = "O serviço é reiniciado durante a atualização, que leva cerca de 1 minuto. Configurações, consultas e bancos cadastrados são mantidos.",
            ForeColor = Theme.Muted,
            Font = Theme.Small,
            Location = new Point(24, 252),
            Size = new Size(452, 36)
        };

        _progress = new ProgressBar { Location = new Point(24, 292), Size = new Size(452, 6), Visible = false };
        _status = new Label { ForeColor = Theme.Muted, Font = Theme.Small, Location = new Point(24, 300), Size = new Size(452, 22) };

        _btnUpdate = new ModernButton("Atualizar agora", ButtonKind.Primary);
        _btnLater = new ModernButton("Depois", ButtonKind.Secondary);
        var actions = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Location = new Point(24, 324),
            Size = new Size(460, 48),
            WrapContents = false
        };
        actions.Controls.Add(_btnUpdate);
        actions.Controls.Add(_btnLater);

        // The async lambda does not let exceptions escape, because UpdateAsync catches them and
        // reports through Fail.
        _btnUpdate.Click += async (_, _) => await UpdateAsync();
        _btnLater.Click += (_, _) =>
        {
            // During a download this button reads "Cancelar", so it only signals cancellation; the
            // form stays open until Fail resets it.
            if (_cts is not null)
            {
                _cts.Cancel();
            }
            else
            {
                Close();
            }
        };
        FormClosing += (_, e) =>
        {
            // Closing is blocked while a download runs: the close turns into a cancellation, and
            // the user can close once Fail has cleared _cts.
            if (_cts is not null)
            {
                _cts.Cancel();
                e.Cancel = true;
            }
        };

        Controls.AddRange([icon, title, sub, notesLabel, notesFrame, serviceNote, _progress, _status, actions]);
        AcceptButton = _btnUpdate;
    }

    private async Task UpdateAsync()
    {
        _btnUpdate.Enabled = false;
        _btnLater.Text = "Cancelar";
        _progress.Visible = true;
        _progress.Style = ProgressBarStyle.Marquee;
        _status.ForeColor = Theme.Muted;
        _status.Text = "Baixando a atualização...";
        _cts = new CancellationTokenSource();

        try
        {
            // The Progress instance is created on the UI thread, so its callback runs there and
            // can update controls directly.
            var progress = new Progress<(long Read, long? Total)>(p =>
            {
                // The bar stays in marquee mode until a positive total size is reported.
                if (p.Total is > 0)
                {
                    _progress.Style = ProgressBarStyle.Continuous;
                    // Example: 5,242,880 of 20,971,520 bytes read gives 25; the clamp keeps the
                    // value within the bar's 0 to 100 range.
                    _progress.Value = (int)Math.Clamp(p.Read * 100 / p.Total.Value, 0, 100);
                    // Dividing by 1,048,576 gives megabytes, so 5,242,880 bytes is shown as 5.0.
                    _status.Text = $"Baixando a atualização... {p.Read / 1048576.0:0.0} de {p.Total.Value / 1048576.0:0.0} MB";
                }
            });

            var installer = await Updater.DownloadAsync(_manifest, progress, _cts.Token);
            _status.Text = "Confirme a permissão do Windows para instalar.";
            // A false result leaves the form open and offers another try through Fail.
            if (!Updater.RunInstaller(installer))
            {
                Fail("A instalação precisa da permissão de administrador. Tente novamente quando puder.");
                return;
            }

            InstallerStarted = true;
            // Clearing _cts before Close keeps the FormClosing handler from cancelling this close.
            _cts = null;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException)
        {
            // This exception comes from cancelling _cts, either through the "Cancelar" button or
            // by trying to close the window.
            Fail("Download cancelado.");
        }
        catch (Exception ex)
        {
            Fail("Não foi possível atualizar: " + ex.Message);
        }
    }

    private void Fail(string message)
    {
        // Fail resets the form to its retry state: it disposes and clears the token source so that
        // closing and the "Depois" button work normally again, then shows the message in the
        // danger colour.
        _cts?.Dispose();
        _cts = null;
        _progress.Visible = false;
        _status.ForeColor = Theme.Danger;
        _status.Text = message;
        _btnUpdate.Enabled = true;
        _btnUpdate.Text = "Tentar de novo";
        _btnLater.Text = "Depois";
    }
}
