/*
 * Builds the About page and drives the update checks. InitUpdates hooks a timer and the form's
 * Shown event to CheckUpdatesAsync, which asks Updater for a manifest and reports the result in
 * the About status label when that page exists. It then opens UpdateForm unless a dialog is
 * already open or an automatic check finds the version already postponed. The _updateDialogOpen
 * and _updatePostponed fields are shared by the timer, the Shown event and the button.
 */
using System.Diagnostics;

namespace DorleRel.Desktop;

// Página Sobre e atualizações automáticas
public sealed partial class MainForm
{
    private Control BuildSobreTab()
    {
        var (page, add) = MakePage("Sobre", "Versão do programa, atualizações e contato.");

        // Kept in a field so CheckUpdatesAsync can write to it. Before this tab is built the field
        // is null, and status updates are skipped.
        _aboutUpdateStatus = new Label
        {
            Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft,
            Text = "As atualizações são verificadas ao abrir o programa e a cada 6 horas."
        };
        var btnCheck = MakeButton("Verificar atualizações", ButtonKind.Primary);
        // The button forces the check, so a postponed version is offered again and the outcome is
        // shown in a message.
        btnCheck.Click += async (_, _) => await CheckUpdatesAsync(force: true);
        add(new CardPanel("DorleRel", "Facilitando a sua vida fiscal e tributária.")
            .Stack(new Label { Text = "Versão " + Updater.CurrentVersionText, Height = 28, Font = Theme.Label },
                _aboutUpdateStatus, ButtonRow(btnCheck)));

        add(new Spacer(GridGutter));
        add(new CardPanel("Contato", "Fale com a equipe DorleRel.")
            .Stack(ContactRow("Site", SiteUrl, SiteUrl),
                ContactRow("Termos de uso", TermsUrl, TermsUrl),
                ContactRow("Política de privacidade", PrivacyUrl, PrivacyUrl),
                ContactRow("WhatsApp", WhatsAppUrl, WhatsAppUrl),
                ContactRow("Telefone", ContactPhone, null),
                ContactRow("E-mail", ContactEmail, "mailto:" + ContactEmail)));
        return page;
    }

    /// <summary>Linha "rótulo: valor"; com url, o valor é um link que abre no navegador (ou no e-mail).</summary>
    private Control ContactRow(string caption, string text, string? url)
    {
        var row = new Panel { Height = 30 };
        // A plain Label is used when there is no url; otherwise a LinkLabel, which derives from
        // Label.
        Label value = url == null ? new Label() : new LinkLabel { LinkColor = Brand, ActiveLinkColor = BrandDark };
        value.Text = text;
        value.AutoSize = true; // no Mono o LinkLabel ancorado corta o texto na vertical
        // The x position of 190 matches the caption column's width.
        value.Location = new Point(190, 7);
        // url is non-null here, since a LinkLabel is created only when a url is given.
        if (value is LinkLabel link) link.LinkClicked += (_, _) => OpenUrl(url!);
        row.Controls.Add(value);
        row.Controls.Add(new Label { Text = caption, Dock = DockStyle.Left, Width = 190, Font = Theme.Label, TextAlign = ContentAlignment.MiddleLeft });
        return row;
    }

    private void OpenUrl(string url)
    {
        // UseShellExecute hands the URL or mailto link to the system's default handler. Failures
        // are reported in a message instead of propagating.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { ShowMessage($"Não foi possível abrir {url}: {ex.Message}", false); }
    }

    // ---------------------------------------------------------------- atualizações

    /// <summary>Verifica ao mostrar a janela e a cada 6 h; com --update a primeira verificação ignora o "Depois".</summary>
    private void InitUpdates(bool openUpdate)
    {
        _updateTimer.Tick += async (_, _) => await CheckUpdatesAsync(force: false);
        _updateTimer.Start();
        // Shown fires once, and openUpdate lets that first check ignore the postponed version.
        Shown += async (_, _) => await CheckUpdatesAsync(force: openUpdate);
    }

    /// <summary>Procura uma versão nova e oferece a UpdateForm; force mostra mesmo a versão adiada e avisa o resultado.</summary>
    private async Task CheckUpdatesAsync(bool force)
    {
        void Status(string text, Color color)
        {
            // The label is null until the About tab is built.
            if (_aboutUpdateStatus == null) return;
            _aboutUpdateStatus.Text = text;
            _aboutUpdateStatus.ForeColor = color;
        }

        if (force) Status("Verificando atualizações...", Theme.Muted);
        UpdateManifest? manifest;
        // Any exception counts as a failed check. A message box appears only for forced checks.
        try { manifest = await Updater.CheckAsync(); }
        catch
        {
            Status("Não foi possível verificar atualizações.", Theme.Danger);
            if (force) ShowMessage("Não foi possível verificar atualizações.", false);
            return;
        }
        // The form may have been closed while awaiting.
        if (IsDisposed) return;

        // A null manifest means there is no newer version.
        if (manifest == null)
        {
            Status("Você está usando a versão mais recente.", Theme.Success);
            if (force) ShowMessage("Você está usando a versão mais recente.", true);
            return;
        }

        Status($"Nova versão {manifest.Version} disponível", Brand);
        // _updateDialogOpen blocks a second dialog if the timer fires while one is open. Automatic
        // checks skip a version the user already postponed.
        if (_updateDialogOpen || (!force && manifest.Version == _updatePostponed)) return;

        _updateDialogOpen = true;
        try
        {
            using var dlg = new UpdateForm(manifest);
            dlg.ShowDialog(this);
            if (dlg.InstallerStarted)
            {
                // Once the installer has started, the program closes.
                Close(); // o instalador substitui o programa
                return;
            }
            // Closing the dialog without installing records this version as postponed.
            _updatePostponed = manifest.Version;
        }
        finally { _updateDialogOpen = false; }
    }
}
