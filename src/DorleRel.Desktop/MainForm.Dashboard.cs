/*
 * Builds the Painel page and drives it: a sync card whose button runs every enabled query against
 * every configured database one at a time, with progress and cancel, followed by three charts fed
 * from the service's per-day dashboard data. RefreshDashboardAsync redraws every chart and
 * summary; it runs on each _dashboardTimer tick, after a reset and after each sync. A non-null
 * _syncCts marks a running sync: SyncAllAsync will not start while it is set or while a queue
 * runs, the cancel button signals it, and the finally block clears it. SetSyncUi switches the
 * buttons and progress bar between the idle and running states.
 */
using System.Globalization;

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
        // Cancel only signals the token, which SyncAllAsync checks between runs; the execution in
        // progress is not given the token, so it finishes and the loop stops before the next one.
        // Disabling the button keeps it from being clicked again.
        _btnCancelSync.Click += (_, _) =>
        {
            _btnCancelSync.Enabled = false;
            _syncStatus.Text = "Cancelando após a execução atual...";
            _syncCts?.Cancel();
        };

        _syncProgress = new ProgressBar { Height = 6, Style = ProgressBarStyle.Continuous, Visible = false };
        _syncStatus = new Label
        {
            Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft
        };
        add(new CardPanel("Sincronização", "Envia agora os dados de todas as consultas, para todas as empresas de cada banco configurado.")
            .Stack([ButtonRow(_btnSync, _btnCancelSync), new Spacer(8), _syncProgress, _syncStatus]));

        add(new Spacer(GridGutter));

        _pRowsChart = new BarChart { Unit = "linhas" };
        _pRowsSummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft };
        var rowsCard = new CardPanel("Linhas enviadas por dia", $"Últimos {ChartDays} dias.")
            .Stack([_pRowsSummary, new Spacer(6), _pRowsChart]);

        _pTodayChart = new DonutChart { CenterCaption = "consultas hoje", EmptyText = "nenhuma consulta hoje" };
        _pTodaySummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft };
        var todayCard = new CardPanel("Hoje", "Consultas executadas hoje por resultado.")
            .Stack([_pTodaySummary, new Spacer(6), _pTodayChart]);

        // dois cards lado a lado: o de linhas um pouco maior
        var split = new TableLayoutPanel
        {
            ColumnCount = 2, RowCount = 1, Dock = DockStyle.Top, AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = Padding.Empty
        };
        // The rows card gets 65% of the width and the today card 35%; the rows card's right margin
        // of 14 is the gap between them.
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
        _pRunsSummary = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft };
        add(new CardPanel("Consultas por dia", $"Execuções dos últimos {ChartDays} dias, separadas em sucesso e erro.")
            .Stack([_pRunsSummary, new Spacer(6), _pRunsChart]));

        _pInfo = new Label
        {
            Dock = DockStyle.Top, Height = 34,
            ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft
        };
        add(_pInfo);

        // Every tick of _dashboardTimer re-reads the dashboard; the same timer's interval is what
        // the status line reports.
        _dashboardTimer.Tick += async (_, _) => await RefreshDashboardAsync();
        return page;
    }

    /// <summary>Lê os últimos ChartDays dias do serviço e preenche gráficos e resumos; falhas só vão para _pInfo.</summary>
    private async Task RefreshDashboardAsync()
    {
        // Without a client only _pInfo changes; the charts keep whatever data they last showed.
        if (_api == null)
        {
            _pInfo.Text = "Serviço não conectado: o painel não foi atualizado.";
            return;
        }
        try
        {
            var days = await _api.GetDashboardAsync(ChartDays);
            // Service dates in yyyy-MM-dd form become dd/MM labels; a date that does not parse is
            // shown unchanged, so labels stay aligned one-to-one with days.
            var labels = days.Select(d => DateTime.TryParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date) ? date.ToString("dd/MM") : d.Date).ToList();
            // Projects one integer field of each day to double, in the same order as the labels.
            List<double> Values(Func<DashboardDay, int> pick) => days.Select(d => (double)pick(d)).ToList();
            _pRowsChart.SetData(labels, (RowsSeries, Values(d => d.Rows)));
            _pRunsChart.SetData(labels, (OkSeries, Values(d => d.Success)), (ErrorSeries, Values(d => d.Errors)));

            var todayKey = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            // Today is matched on the local date formatted with the invariant culture, the same
            // pattern the service dates use; if no entry exists, an empty day with zero counts
            // stands in, so the today card shows zeros.
            var today = days.FirstOrDefault(d => d.Date == todayKey) ?? new DashboardDay { Date = todayKey };
            _pTodayChart.SetData((OkSeries, today.Success), (ErrorSeries, today.Errors));

            // Period totals add every returned day: for 40 successes and 3 errors the runs summary
            // reads 43 consulta(s), 40 com sucesso, 3 com erro.
            int ok = days.Sum(d => d.Success), errors = days.Sum(d => d.Errors);
            _pRowsSummary.Text = $"{days.Sum(d => d.Rows):N0} linha(s) no período · {today.Rows:N0} hoje";
            _pRunsSummary.Text = $"{ok + errors:N0} consulta(s) no período: {ok:N0} com sucesso, {errors:N0} com erro";
            _pTodaySummary.Text = $"{today.Success + today.Errors:N0} hoje: {today.Success:N0} com sucesso, {today.Errors:N0} com erro";
            _pInfo.ForeColor = Theme.Muted;
            // The interval is in milliseconds and divided as an integer, so 60000 is shown as 60
            // seconds.
            _pInfo.Text = $"Atualizado às {DateTime.Now:HH:mm:ss} · atualiza sozinho a cada {_dashboardTimer.Interval / 1000} segundos.";
        }
        catch (Exception ex)
        {
            // Failures only change _pInfo to the danger color; the success path sets it back to
            // muted on the next good refresh.
            _pInfo.ForeColor = Theme.Danger;
            _pInfo.Text = $"Não foi possível atualizar o painel ({DateTime.Now:HH:mm:ss}): {ex.Message}";
        }
    }

    private async Task ResetDashboardAsync()
    {
        if (_api == null) return;
        // Any answer other than Yes leaves the counters untouched.
        if (MessageBox.Show(this, "Zerar os contadores do painel?\n\nOs gráficos voltam a zero.", "Zerar contadores",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;
        try
        {
            await _api.ResetDashboardAsync();
            await RefreshDashboardAsync();
            ShowMessage("Contadores zerados.", true);
        }
        catch (Exception ex) { ShowMessage(ex.Message, false); }
    }

    /// <summary>Roda, uma de cada vez, toda consulta habilitada em todo sistema configurado (com as empresas dele).</summary>
    private async Task SyncAllAsync()
    {
        // Returns silently with no client, with a sync already holding _syncCts, or while the
        // query queue runs.
        if (_api == null || _syncCts != null || _queueRunning) return;

        List<QueryConfig> queries;
        // Only enabled queries are kept; if loading fails the method stops before any UI changes.
        try { queries = (await _api.GetQueriesAsync()).Where(q => q.Enabled).ToList(); }
        catch (Exception ex)
        {
            ShowMessage("Erro ao carregar consultas: " + ex.Message, false);
            return;
        }
        // Runs are every query paired with every database, grouped by query: 3 queries and 2
        // databases give 6 runs, each query covering both databases before the next starts.
        var runs = queries.SelectMany(q => _databases.Select(db => (Query: q, Db: db))).ToList();
        if (runs.Count == 0)
        {
            // With no runs, the message tells apart having no enabled query from having no
            // configured database.
            ShowMessage(queries.Count == 0 ? "Nenhuma consulta habilitada para sincronizar."
                : "Nenhum sistema configurado. Conecte um sistema em Conexão.", false);
            return;
        }

        // Setting _syncCts before the UI switches is what blocks a second start while this one
        // runs.
        _syncCts = new CancellationTokenSource();
        var token = _syncCts.Token;
        SetSyncUi(true, runs.Count);
        int done = 0, okCount = 0, failCount = 0;
        var errors = new List<string>();
        try
        {
            foreach (var (q, db) in runs)
            {
                if (token.IsCancellationRequested) break;
                // RunLabel is preferred when non-empty, otherwise DisplayName.
                var dbLabel = db.RunLabel.Length > 0 ? db.RunLabel : db.DisplayName;
                _syncStatus.Text = $"Executando {done + 1} de {runs.Count}: {q.Name} → {dbLabel}";
                try
                {
                    // Each run is awaited before the next. A false Success and a thrown exception
                    // both count as a failure and record the query and database label; the loop
                    // carries on either way.
                    var result = await _api.ExecuteQueryAsync(q.Id, db.Id, db.EmpresaIds);
                    if (result.Success) okCount++;
                    else { failCount++; errors.Add($"{q.Name} em {dbLabel}: {(result.Error.Length > 0 ? result.Error : result.Message)}"); }
                }
                catch (Exception ex)
                {
                    failCount++;
                    errors.Add($"{q.Name} em {dbLabel}: {ex.Message}");
                }
                // done rises on every finished run whatever its outcome; the clamp keeps Value
                // within Maximum, which SetSyncUi set to the run count.
                _syncProgress.Value = Math.Min(++done, _syncProgress.Maximum);
            }
        }
        finally
        {
            // Runs whether the loop completes, breaks on cancel or throws, so the token is always
            // released and the idle UI restored.
            _syncCts.Dispose();
            _syncCts = null;
            SetSyncUi(false, runs.Count);
        }

        var summary = $"{done} de {runs.Count} execução(ões) concluída(s): {okCount} com sucesso, {failCount} com erro.";
        // done falls short of the run count only when cancellation broke the loop, since every
        // completed iteration increments it.
        if (done < runs.Count) summary = "Sincronização cancelada. " + summary;
        _syncStatus.Text = $"Última sincronização ({DateTime.Now:HH:mm}): {summary}";
        // The status label keeps the short summary; the message adds at most three errors with
        // line breaks flattened, plus the rest as a count: 5 errors show three and "(+2)".
        if (errors.Count > 0)
            summary += " " + string.Join(" | ", errors.Take(3).Select(e => e.Replace("\r", "").Replace('\n', ' '))) + (errors.Count > 3 ? $" (+{errors.Count - 3})" : "");
        ShowMessage(summary, failCount == 0);
        await RefreshDashboardAsync();
        // The results list is reloaded only for users with advanced access.
        if (_hasAdvancedAccess) await SafeLoadResultsAsync();
    }

    private void SetSyncUi(bool running, int total)
    {
        _btnSync.Enabled = !running;
        _btnRunQueue.Enabled = !running;        // fila e sincronização não rodam juntas
        _btnCancelSync.Visible = running;
        _btnCancelSync.Enabled = running;
        _syncProgress.Visible = running;
        // Maximum is at least 1, so a zero total still gives a valid range; Value restarts at 0 on
        // both transitions.
        _syncProgress.Maximum = Math.Max(total, 1);
        _syncProgress.Value = 0;
    }
}
