namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    private Control BuildPainelTab()
    {
        var btnReset = MakeButton("Zerar contadores", ButtonKind.Secondary);
        btnReset.Click += async (_, _) => await ResetDashboardAsync();
        var actions = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 14, 0, 0)
        };
        actions.Controls.Add(btnReset);

        var (page, add) = MakePage("Painel", "Acompanhe o envio dos dados e sincronize quando precisar.", actions);

        _btnSync = MakeButton("Sincronizar agora", ButtonKind.Success);
        _btnSync.Font = new Font("Segoe UI Semibold", 11F);
        _btnSync.Click += async (_, _) => await SyncAllAsync();
        _btnCancelSync = MakeButton("Cancelar", ButtonKind.Secondary);
        _btnCancelSync.Visible = false;
        _btnCancelSync.Click += (_, _) =>
        {
            _btnCancelSync.Enabled = false;
            _syncStatus.Text = "Cancelando após a execução atual...";
            _syncCts?.Cancel();
        };

        _syncProgress = new ProgressBar { Height = 6, Style = ProgressBarStyle.Continuous, Visible = false };
        _syncStatus = new Label
        {
            Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        add(new CardPanel("Sincronização", "Envia agora os dados de todas as consultas, para todas as empresas de cada banco configurado.")
            .Stack([ButtonRow(_btnSync, _btnCancelSync), new Spacer(8), _syncProgress, _syncStatus]));

        add(new Spacer(GridGutter));

        _pRowsChart = new BarChart { Unit = "linhas" };
        _pRowsSummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        var rowsCard = new CardPanel("Linhas enviadas por dia", $"Últimos {ChartDays} dias.")
            .Stack([_pRowsSummary, new Spacer(6), _pRowsChart]);

        _pTodayChart = new DonutChart { CenterCaption = "consultas hoje", EmptyText = "nenhuma consulta hoje" };
        _pTodaySummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        var todayCard = new CardPanel("Hoje", "Consultas executadas hoje por resultado.")
            .Stack([_pTodaySummary, new Spacer(6), _pTodayChart]);

        // dois cards lado a lado: o de linhas um pouco maior
        var split = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
        rowsCard.Dock = DockStyle.Fill;
        rowsCard.Margin = new Padding(0, 0, 14, 0);
        todayCard.Dock = DockStyle.Fill;
        todayCard.Margin = Padding.Empty;
        split.Controls.Add(rowsCard, 0, 0);
        split.Controls.Add(todayCard, 1, 0);
        add(split);

        add(new Spacer(GridGutter));
        _pRunsChart = new BarChart { Unit = "consultas" };
        _pRunsSummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = System.Drawing.ContentAlignment.MiddleLeft };
        add(new CardPanel("Consultas por dia", $"Execuções dos últimos {ChartDays} dias, separadas em sucesso e erro.")
            .Stack([_pRunsSummary, new Spacer(6), _pRunsChart]));

        _pInfo = new Label
        {
            Dock = DockStyle.Top, Height = 34,
            ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = System.Drawing.ContentAlignment.MiddleLeft
        };
        add(_pInfo);

        _dashboardTimer.Tick += async (_, _) => await RefreshDashboardAsync();
        return page;
    }
}
