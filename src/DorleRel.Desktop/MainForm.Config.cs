/*
 * Builds the Settings page: a row of server actions above a tab strip whose five tabs each show
 * one pane, plus the port and GitHub cards and the handlers that send their values to the service
 * through _api. The tab strip and the panes array share one order, so the selected index alone
 * decides which pane is visible. Each save or sync handler returns at once when _api is null and
 * turns any exception into an error ShowMessage. Closing asks for confirmation while a query queue
 * is running, and once closed the form stops the results timer and disposes the API client.
 */
namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    // Pagina Configuracoes: uma aba por assunto

    private Control BuildConfigTab()
    {
        var btnRefresh = MakeButton("Atualizar", ButtonKind.Secondary);
        var btnExport = MakeButton("Exportar", ButtonKind.Secondary);
        var btnImport = MakeButton("Importar", ButtonKind.Secondary);
        var btnEmpresa = MakeButton("Cadastrar empresa", ButtonKind.Secondary);

        // The full reload is awaited before the selection is cleared and success is reported, so
        // the success message only follows a reload that completed without throwing.
        btnRefresh.Click += async (_, _) =>
        {
            await LoadAllAsync();
            DeselectQuery();
            ShowMessage("Dados do servidor atualizados.", true);
        };
        btnExport.Click += async (_, _) => await ExportQueriesAsync();
        btnImport.Click += async (_, _) => await ImportQueriesAsync();
        btnEmpresa.Click += async (_, _) => await ManualEmpresaAsync();

        var actions = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Padding = new Padding(0, 14, 0, 0)
        };
        actions.Controls.AddRange([btnRefresh, btnExport, btnImport, btnEmpresa]);

        var (page, add) = MakePage("Configurações", "Porta do serviço, GitHub, resultados e consultas SQL do robô.", actions);
        page.AutoScroll = false; // cada aba faz o proprio scroll
        page.Padding = new Padding(28, 22, 28, 20);

        // Tabs are added in the same order as the panes array below, and index i of the strip
        // shows panes[i]; adding or reordering a tab needs the same change in both places.
        _cfgTabs = new TabStrip();
        string[] labels = ["Porta", "Github", "Resultados", "Consultas configuradas", "Nova consulta / edição"];
        foreach (var label in labels) _cfgTabs.AddTab(label);

        _qListPane = BuildQueryListPane();
        _qFormPane = BuildQueryFormPane();

        // Only the port and GitHub cards get a scrolling wrapper; the results, query list and
        // query form panes are used as built.
        var panes = new Control[] { ScrollPane(BuildPortCard()), ScrollPane(BuildGitHubCard()), BuildResultsPane(), _qListPane, _qFormPane };
        var host = new Panel { Padding = new Padding(0, 14, 0, 0) };
        // All panes fill the same host and overlap, so visibility is the only thing that decides
        // which one is seen.
        foreach (var pane in panes)
        {
            pane.Dock = DockStyle.Fill;
            host.Controls.Add(pane);
        }

        // Exactly one pane, the one at SelectedIndex, becomes visible; an index outside the array,
        // such as -1, hides them all.
        void ShowSelectedPane()
        {
            for (var i = 0; i < panes.Length; i++) panes[i].Visible = i == _cfgTabs.SelectedIndex;
        }

        _cfgTabs.SelectedIndexChanged += (_, _) => ShowSelectedPane();
        // Called once right away so the panes match the strip's current selection before any
        // change event fires.
        ShowSelectedPane();

        add(_cfgTabs);
        add(host);
        host.Dock = DockStyle.Fill;

        // Starts the frequency choice on its first option, then refreshes the schedule panels and
        // cron preview so the query form opens consistent with that choice.
        _qFrequency.SelectedIndex = 0;
        UpdateSchedulePanels();
        UpdateCronPreview();

        return page;
    }

    /// <summary>
    /// Docks the card to the top of an auto-scrolling panel, so a card taller than the tab can be
    /// scrolled instead of being clipped.
    /// </summary>
    private static Panel ScrollPane(Control card)
    {
        var pane = new Panel { AutoScroll = true };
        card.Dock = DockStyle.Top;
        pane.Controls.Add(card);
        return pane;
    }

    // Aba Porta

    private CardPanel BuildPortCard()
    {
        _portCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        _portCombo.Items.AddRange(["8080", "8081", "8082", "8083", "8084", "8085"]);
        // The combo is a DropDownList, so only these six ports can be chosen, and 8080 is
        // preselected.
        _portCombo.SelectedIndex = 0;
        var btnSave = MakeButton("Salvar porta", ButtonKind.Primary);
        btnSave.Click += async (_, _) => await SavePortAsync();
        var restartWarning = new Label
        {
            Text = "Alterar a porta exige reiniciar o serviço para aplicar.", Height = 34,
            Padding = new Padding(12, 0, 12, 0), TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Theme.WarningSoft, ForeColor = Theme.Warning
        };
        var row = new Panel { Height = 70 };
        row.Controls.Add(WrapField("Porta do servidor", _portCombo));
        return new CardPanel("Porta do servidor", "Porta usada pelo serviço DorleRel em localhost.")
            .Stack([restartWarning, new Spacer(12), row, ButtonRow(btnSave)]);
    }

    // Aba GitHub

    private CardPanel BuildGitHubCard()
    {
        _ghUrl = new TextBox { PlaceholderText = "https://github.com/organizacao/repositorio" };
        _ghToken = new TextBox { PasswordChar = '•' };
        _ghAuto = new CheckBox { Text = "Sincronização automática", Checked = true, Height = 34 };
        _ghInterval = new NumericUpDown { Minimum = 5, Maximum = 1440, Value = 60, Width = 120 };
        _ghLastSync = new Label { Height = 28, Text = "Última sincronização: nunca", ForeColor = Theme.Muted, Font = Theme.Small };

        var btnSave = MakeButton("Salvar GitHub", ButtonKind.Primary);
        btnSave.Click += async (_, _) => await SaveGitHubAsync();
        var btnSync = MakeButton("Sincronizar agora", ButtonKind.Success);
        btnSync.Click += async (_, _) => await SyncGitHubAsync();

        var second = new Panel { Height = 70 };
        second.Controls.Add(WrapField("Intervalo (minutos)", _ghInterval));

        return new CardPanel("Integração com GitHub", "As consultas SQL podem ser baixadas de um repositório para manter todos os robôs atualizados.")
            .Stack([
                Labeled("URL do repositório", _ghUrl), Labeled("Personal Access Token", _ghToken),
                _ghAuto, second,
                _ghLastSync, ButtonRow(btnSave, btnSync),
            ]);
    }

    // Acoes

    /// <summary>Recarrega tudo o que o serviço guarda: sistemas, consultas, resultados, empresas, configurações e painel.</summary>
    private async Task LoadAllAsync()
    {
        // Steps run one after another; none is caught here, so an exception in one skips the later
        // ones and reaches the caller.
        await LoadSistemaAsync();
        await LoadAdvancedAsync();
        await RefreshDashboardAsync();
    }

    private void DeselectQuery() => _qList.SelectedItems.Clear();

    private async Task SavePortAsync()
    {
        if (_api == null) return;
        try
        {
            // With no selection the port falls back to 8080. The service is updated first and
            // EnvHelper.WritePort runs only if that call succeeds; a throw skips the local write
            // and shows the error.
            var porta = _portCombo.SelectedItem?.ToString() ?? "8080";
            await _api.UpdatePortConfigAsync(new PortConfig { Porta = porta });
            EnvHelper.WritePort(porta); // aplica no reinicio do servico
            ShowMessage("Porta salva. Reinicie o serviço para aplicar.", true);
        }
        catch (Exception ex) { ShowMessage(ex.Message, false); }
    }

    private async Task SaveGitHubAsync()
    {
        if (_api == null) return;
        try
        {
            // URL and token are trimmed before sending; the interval comes from the NumericUpDown,
            // so it is already limited to 5 through 1440 minutes and cast to int.
            await _api.UpdateGitHubConfigAsync(new GitHubConfig
            {
                RepositoryUrl = _ghUrl.Text.Trim(),
                PersonalToken = _ghToken.Text.Trim(),
                AutoSync = _ghAuto.Checked,
                SyncInterval = (int)_ghInterval.Value
            });
            ShowMessage("Configuração GitHub salva.", true);
        }
        catch (Exception ex) { ShowMessage(ex.Message, false); }
    }

    private async Task SyncGitHubAsync()
    {
        if (_api == null) return;
        try
        {
            var result = await _api.SyncGitHubAsync();
            // On success shows the service's message, or "Sincronizado." when it is empty; on
            // failure shows result.Error. The success flag also sets the message kind.
            ShowMessage(result.Success ? result.Message.Length > 0 ? result.Message : "Sincronizado." : result.Error, result.Success);
            // Only with advanced access are the query list and the last-sync label reloaded after
            // a sync; otherwise the message is the only feedback.
            if (_hasAdvancedAccess)
            {
                _queries = await _api.GetQueriesAsync();
                RefreshQueryList();
                var cfg = await _api.GetGitHubConfigAsync();
                _ghLastSync.Text = string.IsNullOrWhiteSpace(cfg.LastSync)
                    ? "Última sincronização: nunca"
                    : "Última sincronização: " + cfg.LastSync;
            }
        }
        catch (Exception ex) { ShowMessage(ex.Message, false); }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only a user-initiated close while the queue runs triggers the prompt; any answer other
        // than Yes cancels the close, and other close reasons pass without asking.
        if (_queueRunning && e.CloseReason == CloseReason.UserClosing
            && MessageBox.Show(this,
                "Há uma fila de consultas em execução. Fechar mesmo assim?\n\nA execução atual continua no serviço; as próximas da fila não serão feitas.",
                "Fila em execução", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _resultsTimer.Stop();
        _api?.Dispose();
        base.OnFormClosed(e);
    }
}
