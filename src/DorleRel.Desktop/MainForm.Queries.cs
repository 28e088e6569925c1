/*
 * Drives the query tab of the main window: it turns the schedule controls into a cron string,
 * loads each system's companies into a checklist, builds QueryConfig objects from the form and
 * sends create, update, preview, delete, export and import calls through _api. Editing a query
 * fills the form and stores the saved company ids in _pendingEmpresaDbId and _pendingEmpresaIds,
 * which LoadEmpresasForSystemAsync reads to tick boxes once its list arrives. The run queue
 * executes each chosen query against each checked database one at a time, keeps per-query status
 * in _queueState for the list's fourth column, and stops between calls when _queueCts is
 * cancelled. Company loads carry a version number so a late response for an older selection is
 * dropped.
 */
using System.Text.Json;

namespace DorleRel.Desktop;

// Consultas: escopo/seleção, execução, exportação e cadastro manual de empresas.
public sealed partial class MainForm
{
    /// <summary>
    /// Ticked _qDays items become their index as a string ("0", "1", ...), so the day a box means
    /// depends on item order; unit index 1 means hours and any other index means minutes.
    /// </summary>
    private void UpdateCronPreview()
    {
        var days = new List<string>();
        for (int i = 0; i < _qDays.Items.Count; i++)
        {
            if (_qDays.GetItemChecked(i)) days.Add(i.ToString());
        }
        var time = _qTime.Value.ToString("HH:mm");
        var unit = _qIntervalUnit.SelectedIndex == 1 ? "hours" : "minutes";
        var cron = ScheduleHelper.BuildCron(CurrentFrequencyKey(), time, days, (int)_qDayOfMonth.Value, (int)_qInterval.Value, unit);
        var description = ScheduleHelper.Describe(CurrentFrequencyKey(), time, days, (int)_qDayOfMonth.Value, (int)_qInterval.Value, unit);
        _qCronPreview.Text = "Cron: " + cron + "  |  " + description;
        // The raw cron goes into Tag so BuildQueryFromForm reads it directly instead of parsing
        // the label; a null Tag there falls back to "0 0 * * *".
        _qCronPreview.Tag = cron;
    }

    /// <summary>
    /// Clearing the whole cache makes every system be read again; the load is started without
    /// awaiting, so this returns before the checklist is filled.
    /// </summary>
    private void RefreshEmpresasChecks()
    {
        _empresasCache.Clear();
        _ = LoadEmpresasForSystemAsync();
    }

    // Carrega as empresas do sistema escolhido e marca as da consulta em edição
    private async Task LoadEmpresasForSystemAsync()
    {
        if (!_hasAdvancedAccess || _qEmpresas == null) return;
        // Each call bumps _empresasVersion and keeps its own copy; after the await a mismatch
        // drops the result. Example: pick system A (version 1), then B (version 2); when A's reply
        // arrives it sees 2 and returns without touching the list.
        int version = ++_empresasVersion;
        _qEmpresas.Items.Clear();
        if (_api == null || _qSystem.SelectedItem is not DatabaseConfig db)
        {
            SetEmpresasHint("Selecione o sistema para ver as empresas.", Theme.Muted);
            return;
        }

        var error = "";
        // A cache hit skips both the database call and the merge with linked ids below.
        if (!_empresasCache.TryGetValue(db.Id, out var list))
        {
            SetEmpresasHint("Carregando empresas de " + db.DisplayName + "...", Theme.Muted);
            List<Empresa> loaded;
            try
            {
                (loaded, error) = await _api.GetEmpresasFromDbAsync(db);
            }
            catch (Exception ex)
            {
                // A thrown call becomes an empty list plus the message, so the method still merges
                // known companies and shows a warning or error hint.
                loaded = new List<Empresa>();
                error = ex.Message;
            }
            if (version != _empresasVersion) return;

            // Ids linked to the system but not returned by the database are taken from the global
            // _empresas list; an id missing there too is left out.
            var linkedIds = db.EmpresaIds ?? new List<int>();
            var current = loaded.ToList();
            // Empresas já vinculadas ao sistema que o banco não devolveu
            foreach (var id in linkedIds.Where(id => !current.Any(e => e.Id == id)))
            {
                var known = _empresas.FirstOrDefault(e => e.Id == id);
                if (known != null) current.Add(known);
            }
            list = current;
            // Only error-free results are cached, so a failed read is tried again the next time
            // this system is shown.
            if (error.Length == 0) _empresasCache[db.Id] = list;
        }

        // Saved ticks apply only while the selected system is the one the edited query was saved
        // with; any other system starts with nothing ticked.
        var checkedIds = _pendingEmpresaDbId == db.Id ? _pendingEmpresaIds : new HashSet<int>();
        foreach (var empresa in list.OrderBy(e => e.Id))
        {
            _qEmpresas.Items.Add(empresa, checkedIds.Contains(empresa.Id));
        }
        // Saved ids absent from the list get a ticked placeholder, so saving the form again keeps
        // them instead of dropping them unseen.
        foreach (var id in checkedIds.Where(id => !list.Any(e => e.Id == id)))
        {
            _qEmpresas.Items.Add(new Empresa { Id = id, Descritivo = "(não encontrada neste sistema)" }, true);
        }

        // An error with nothing to show gets the danger colour, an error with fallback items a
        // warning, and a clean read a muted count message.
        if (error.Length > 0 && _qEmpresas.Items.Count == 0)
            SetEmpresasHint("Não foi possível ler as empresas de " + db.DisplayName + ": " + error, Theme.Danger);
        else if (error.Length > 0)
            SetEmpresasHint("Banco sem resposta; mostrando as empresas conhecidas de " + db.DisplayName + ".", Theme.Warning);
        else
            SetEmpresasHint(list.Count == 0
                ? "Nenhuma empresa encontrada em " + db.DisplayName + "."
                : $"{list.Count} empresa(s) de {db.DisplayName}. Marcadas: a consulta roda uma vez por empresa. Nenhuma marcada: roda uma vez, sem filtro de empresa.", Theme.Muted);
    }

    private void SetEmpresasHint(string text, Color color)
    {
        _qEmpresasHint.Text = text;
        _qEmpresasHint.ForeColor = color;
    }

    private void RefreshQueryList()
    {
        // Preserva seleção e checks (o grid só exibe; o check é estado próprio)
        var selectedId = _qList.SelectedItems.Count > 0 ? (_qList.SelectedItems[0].Tag as QueryConfig)?.Id : null;
        // Drops checked ids of queries no longer loaded, so the counts in UpdateSelectionInfo
        // match the current list.
        _checkedQueryIds.IntersectWith(_queries.Select(q => q.Id));

        _qList.BeginUpdate();
        _qList.Items.Clear();
        foreach (var q in _queries)
        {
            var item = new ListViewItem(q.Name);
            item.SubItems.Add(q.Schedule);
            item.SubItems.Add(q.Enabled ? "Habilitado" : "Desabilitado");
            // This fourth column (index 3) is the one SetQueryState rewrites, so the order of
            // SubItems.Add calls must stay as is.
            item.SubItems.Add(_queueState.TryGetValue(q.Id, out var state) ? state : "");
            // Line breaks are flattened so multi-line SQL fits one row.
            item.SubItems.Add(q.Sql.Replace('\r', ' ').Replace('\n', ' '));
            item.Tag = q;
            _qList.Items.Add(item);

            if (q.Id == selectedId) item.Selected = true;
        }
        _qList.EndUpdate();
        UpdateSelectionInfo();
    }

    private void UpdateSelectionInfo()
    {
        int count = _checkedQueryIds.Count;
        // Three-way state: none checked gives false, all checked gives true, and a partial
        // selection gives null; with 2 of 5 checked the state is null.
        _qSelectAll.State = count == 0 ? false : (count == _queries.Count ? true : null);
        _qSelectionInfo.Text = count == 0
            ? $"{_queries.Count} consulta(s) · nenhuma marcada"
            : $"{count} de {_queries.Count} consulta(s) marcada(s)";
    }

    private QueryConfig BuildQueryFromForm()
    {
        // Refreshing the preview first makes Tag, and so Schedule, match the current schedule
        // controls.
        UpdateCronPreview();
        var empresaIds = new List<int>();
        foreach (var item in _qEmpresas.CheckedItems)
        {
            // Placeholder items for missing companies are Empresa too, so their ids are kept in
            // the saved list.
            if (item is Empresa e) empresaIds.Add(e.Id);
        }

        return new QueryConfig
        {
            Id = _editingQuery ? _editingQueryId : "",
            Name = _qName.Text.Trim(),
            Description = _qDescription.Text.Trim(),
            DbConfigId = _qSystem.SelectedValue?.ToString() ?? "",
            Sql = _qSql.Text,
            Schedule = _qCronPreview.Tag?.ToString() ?? "0 0 * * *",
            Enabled = _qEnabled.Checked,
            WebhookUrl = _qWebhook.Text.Trim(),
            EmpresaIds = empresaIds
        };
    }

    private async Task SaveQueryAsync()
    {
        if (_api == null) return;
        var cfg = BuildQueryFromForm();
        // Name is trimmed before the check while SQL is kept as typed; whitespace-only SQL still
        // fails here.
        if (string.IsNullOrWhiteSpace(cfg.Name) || string.IsNullOrWhiteSpace(cfg.DbConfigId) || string.IsNullOrWhiteSpace(cfg.Sql))
        {
            ShowMessage("Preencha nome, sistema e SQL.", false);
            return;
        }
        try
        {
            if (_editingQuery) await _api.UpdateQueryAsync(cfg.Id, cfg);
            else await _api.CreateQueryAsync(cfg);
            // The form is cleared right after a successful save, before the list is read back from
            // the server.
            ResetQueryForm();
            _queries = await _api.GetQueriesAsync();
            RefreshQueryList();
            _cfgTabs.SelectedIndex = CfgQueryList;
            ShowMessage($"Consulta \"{cfg.Name}\" salva.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private void EditSelectedQuery()
    {
        if (_qList.SelectedItems.Count == 0 || _qList.SelectedItems[0].Tag is not QueryConfig q)
        {
            ShowMessage("Selecione uma consulta na lista para editar.", false);
            return;
        }
        _editingQuery = true;
        _editingQueryId = q.Id;
        _qName.Text = q.Name;
        _qDescription.Text = q.Description;
        // The pending system and ids are set before the system is selected and the load started,
        // so that load can tick the saved companies.
        _pendingEmpresaDbId = q.DbConfigId;
        _pendingEmpresaIds = q.EmpresaIds.ToHashSet();
        _qSystem.SelectedValue = q.DbConfigId;
        _ = LoadEmpresasForSystemAsync();          // marca as empresas salvas quando a lista for carregada
        _qSql.ReadOnly = false;
        _qSql.Text = q.Sql;
        _qWebhook.Text = q.WebhookUrl;
        _qEnabled.Checked = q.Enabled;

        // The parsed frequency maps to _qFrequency indexes weekly 1, monthly 2, interval 3, and
        // anything else to 0.
        ScheduleHelper.ParseCron(q.Schedule, out var tipo, out var hora, out var dias, out var dia, out var intervalo, out var unidade);
        _qFrequency.SelectedIndex = tipo switch
        {
            "weekly" => 1,
            "monthly" => 2,
            "interval" => 3,
            _ => 0
        };
        // An unparseable time leaves _qTime at its previous value.
        if (TimeSpan.TryParse(hora, out var ts)) _qTime.Value = DateTime.Today.Add(ts);
        // Parsed values are clamped to 1–31 and 1–1440, so a parsed 0 becomes 1 in both controls.
        _qDayOfMonth.Value = Math.Clamp(dia, 1, 31);
        _qInterval.Value = Math.Clamp(intervalo, 1, 1440);
        _qIntervalUnit.SelectedIndex = unidade == "hours" ? 1 : 0;
        for (int i = 0; i < _qDays.Items.Count; i++) _qDays.SetItemChecked(i, dias.Contains(i.ToString()));
        UpdateSchedulePanels();
        UpdateCronPreview();
        SetFormMode("Editando: " + q.Name);
        _cfgTabs.SelectedIndex = CfgQueryForm;
        _qFormPane.AutoScrollPosition = Point.Empty;
        _qName.Focus();
    }

    // Reflete no formulário se ele está criando uma consulta nova ou editando uma existente
    private void SetFormMode(string? editingTitle)
    {
        _cfgTabs.SetTabText(CfgQueryForm, editingTitle ?? "Nova consulta / edição");
        // The title label is found by comparing its Font with Theme.CardTitle; if none matches,
        // only the tab text changes.
        var title = _qFormCard.Controls.OfType<Label>().FirstOrDefault(l => l.Font == Theme.CardTitle);
        if (title != null) title.Text = editingTitle ?? "Nova consulta";
    }

    private void ResetQueryForm()
    {
        _editingQuery = false;
        _editingQueryId = "";
        _pendingEmpresaDbId = null;
        _pendingEmpresaIds = new HashSet<int>();
        _qName.Clear();
        _qDescription.Clear();
        _qSql.Clear();
        _qWebhook.Clear();
        _qEnabled.Checked = true;
        // Companies are unticked but the loaded items stay in the checklist.
        for (int i = 0; i < _qEmpresas.Items.Count; i++) _qEmpresas.SetItemChecked(i, false);
        _qFrequency.SelectedIndex = 0;
        UpdateSchedulePanels();
        UpdateCronPreview();
        SetFormMode(null);
    }

    private async Task PreviewQueryAsync()
    {
        if (_api == null) return;
        var cfg = BuildQueryFromForm();
        try
        {
            // Preview sends the form's system and SQL, so an unsaved edit can be tested.
            var r = await _api.PreviewQueryAsync(cfg.DbConfigId, cfg.Sql);
            ShowMessage(r.Success ? $"Preview OK. {r.RowCount} linha(s)." : (r.Error.Length > 0 ? r.Error : "Falha no preview"), r.Success);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private async Task RunQueueAsync()
    {
        // _queueRunning blocks a second queue while one is running.
        if (_api == null || _queueRunning) return;

        // Fila = consultas marcadas; se nenhuma estiver marcada, usa a selecionada
        var queries = _queries.Where(q => _checkedQueryIds.Contains(q.Id)).ToList();
        // The selected row is used only when nothing is checked and exactly one row is selected.
        if (queries.Count == 0 && _qList.SelectedItems.Count == 1
                               && _qList.SelectedItems[0].Tag is QueryConfig selectedQuery)
        {
            queries.Add(selectedQuery);
        }
        if (queries.Count == 0)
        {
            ShowMessage("Marque ao menos uma consulta na lista.", false);
            return;
        }

        var dbIds = _qRunDatabases.CheckedIds;
        if (dbIds.Count == 0)
        {
            ShowMessage("Selecione ao menos um banco em \"Executar no(s) banco(s)\".", false);
            return;
        }

        // Consulta em edição: usa o sistema e as empresas recém-marcadas na tela,
        // sem exigir salvar antes (mesma ideia da visualização).
        var formQueryId = _editingQuery ? _editingQueryId : "";
        var formDbId = _qSystem.SelectedValue?.ToString() ?? "";
        List<int>? formEmpresaIds = null;
        // Company ids from the form are sent only while editing and when the checklist has items;
        // otherwise empresaIds stays null for every run.
        if (formQueryId.Length > 0 && _qEmpresas != null && _qEmpresas.Items.Count > 0)
        {
            formEmpresaIds = _qEmpresas.CheckedItems.OfType<Empresa>().Select(e => e.Id).ToList();
        }

        // Each query runs on each database, so 3 queries on 2 databases make 6 runs; confirmation
        // is asked only when there is more than one.
        int total = queries.Count * dbIds.Count;
        if (total > 1 && MessageBox.Show(this,
                $"Executar {queries.Count} consulta(s) em {dbIds.Count} banco(s)?\n\nSão {total} execuções, feitas uma de cada vez.",
                "Executar em fila", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        _queueRunning = true;
        _queueCts = new CancellationTokenSource();
        var token = _queueCts.Token;
        SetQueueUi(true, total);
        foreach (var q in queries) SetQueryState(q.Id, "Na fila");

        int done = 0, okCount = 0, failCount = 0;
        var errors = new List<string>();
        try
        {
            foreach (var q in queries)
            {
                // Cancellation is checked only before each query and each database; the token is
                // not passed to ExecuteQueryAsync, so a running call finishes first.
                if (token.IsCancellationRequested) break;

                // Consulta × banco: cada par vira uma execução.
                int qOk = 0, qFail = 0;
                SetQueryState(q.Id, "Executando...");
                foreach (var dbId in dbIds)
                {
                    if (token.IsCancellationRequested) break;

                    var dbLabel = _qRunDatabases.LabelOf(dbId);
                    _queueStatus.Text = $"Executando {done + 1} de {total}: {q.Name} → {dbLabel}";
                    try
                    {
                        // The form's companies apply only to the pair of the edited query and the
                        // system currently selected in the form.
                        var empresaIds = (q.Id == formQueryId && dbId == formDbId) ? formEmpresaIds : null;
                        var result = await _api.ExecuteQueryAsync(q.Id, dbId, empresaIds);
                        if (result.Success) qOk++;
                        else { qFail++; errors.Add($"{q.Name} em {dbLabel}: {(result.Error.Length > 0 ? result.Error : result.Message)}"); }
                    }
                    catch (Exception ex)
                    {
                        qFail++;
                        errors.Add($"{q.Name} em {dbLabel}: {ex.Message}");
                    }
                    done++;
                    // Math.Min keeps the value within the bar's Maximum.
                    _queueProgress.Value = Math.Min(done, _queueProgress.Maximum);
                }
                okCount += qOk; failCount += qFail;
                // No run at all shows "Cancelada"; otherwise failures win, e.g. 1 failure out of 2
                // databases shows "Erro (1/2)", and 2 successes "OK (2/2)".
                SetQueryState(q.Id, qOk + qFail == 0 ? "Cancelada"
                    : (qFail > 0 ? $"Erro ({qFail}/{dbIds.Count})" : $"OK ({qOk}/{dbIds.Count})"));
            }
        }
        finally
        {
            // Consultas que não chegaram a rodar (cancelado) voltam para o estado livre
            foreach (var q in queries.Where(q => _queueState.TryGetValue(q.Id, out var s) && s == "Na fila"))
                SetQueryState(q.Id, "Cancelada");
            _queueRunning = false;
            // The source is disposed and set to null so the next queue creates a fresh one.
            _queueCts.Dispose();
            _queueCts = null;
            SetQueueUi(false, total);
        }

        // The status label gets the counts only; error texts are appended afterwards for the
        // message alone.
        var summary = $"{done} de {total} execução(ões) concluída(s): {okCount} com sucesso, {failCount} com erro.";
        if (token.IsCancellationRequested)
            summary = "Fila cancelada. " + summary;
        _queueStatus.Text = "Última fila: " + summary;
        // Only the first three errors are listed and the rest counted, so 5 errors show three
        // texts and " (+2)".
        if (errors.Count > 0)
            summary += " " + string.Join(" | ", errors.Take(3)) + (errors.Count > 3 ? $" (+{errors.Count - 3})" : "");
        ShowMessage(summary, failCount == 0);
        // Results are reloaded after every queue, including a cancelled one.
        await SafeLoadResultsAsync();
    }

    private void SetQueueUi(bool running, int total)
    {
        _btnRunQueue.Enabled = !running;
        _btnSync.Enabled = !running;
        _qRunDatabases.Enabled = !running;      // não troca os bancos no meio da fila
        _btnDeleteQuery.Enabled = !running;      // não mexe no cadastro com a fila rodando
        _btnCancelQueue.Visible = running;
        _btnCancelQueue.Enabled = running;
        _queueProgress.Visible = running;
        // Math.Max keeps Maximum at least 1 even when total is 0.
        _queueProgress.Maximum = Math.Max(total, 1);
        _queueProgress.Value = 0;
    }

    private void SetQueryState(string queryId, string state)
    {
        _queueState[queryId] = state;
        foreach (ListViewItem item in _qList.Items)
        {
            if (item.Tag is QueryConfig q && q.Id == queryId)
            {
                // Index 3 is the queue-state column built in RefreshQueryList.
                item.SubItems[3].Text = state;
                _qList.Invalidate(item.Bounds);
                break;
            }
        }
    }

    private async Task DeleteSelectedQueryAsync()
    {
        if (_api == null) return;
        // With no selection this returns silently, unlike EditSelectedQuery, which shows a
        // message.
        if (_qList.SelectedItems.Count == 0 || _qList.SelectedItems[0].Tag is not QueryConfig q) return;
        if (MessageBox.Show(this, $"Excluir a consulta \"{q.Name}\"?", "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            await _api.DeleteQueryAsync(q.Id);
            _queries = await _api.GetQueriesAsync();
            RefreshQueryList();
            ShowMessage("Consulta excluída.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private async Task ExportQueriesAsync()
    {
        if (_api == null) return;
        try
        {
            string? id = null;
            // The system picker appears only when systems exist; otherwise id stays null and the
            // export call gets null.
            if (_databases.Count > 0)
            {
                using var pick = new SimplePickerForm("Exportar consultas", "Sistema (vazio = todas)",
                    _databases.Select(d => (d.Id, d.DisplayName)).ToList(), true);
                if (pick.ShowDialog(this) != DialogResult.OK) return;
                id = pick.SelectedId;
            }
            // The server returns the file bytes and a suggested name; nothing is written unless
            // the save dialog is confirmed.
            var (bytes, suggested) = await _api.ExportQueriesAsync(id);
            using var sfd = new SaveFileDialog { Filter = "JSON|*.json", FileName = suggested };
            if (sfd.ShowDialog(this) != DialogResult.OK) return;
            await File.WriteAllBytesAsync(sfd.FileName, bytes);
            ShowMessage("Consultas exportadas.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private async Task ImportQueriesAsync()
    {
        if (_api == null) return;
        if (_databases.Count == 0)
        {
            ShowMessage("Cadastre um sistema antes de importar.", false);
            return;
        }
        using var pick = new SimplePickerForm("Importar consultas", "Sistema",
            _databases.Select(d => (d.Id, d.DisplayName)).ToList(), false);
        // Import needs a system, so an empty pick cancels as well as closing the dialog.
        if (pick.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(pick.SelectedId)) return;
        using var ofd = new OpenFileDialog { Filter = "JSON|*.json" };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var bytes = await File.ReadAllBytesAsync(ofd.FileName);
            // An empty company list is sent with every import.
            await _api.ImportQueriesAsync(pick.SelectedId, bytes, Path.GetFileName(ofd.FileName), new List<int>());
            _queries = await _api.GetQueriesAsync();
            RefreshQueryList();
            ShowMessage("Consultas importadas.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private async Task ManualEmpresaAsync()
    {
        if (_api == null) return;
        using var dlg = new ManualEmpresaForm();
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // The one company is sent as a dictionary with uppercase keys ID, DESCRITIVO, CNPJ_CPF
            // and FANTASIA.
            await _api.GenerateEmpresasAsync(new GenerateEmpresasRequest
            {
                Empresas = new List<object>
                {
                    new Dictionary<string, object?>
                    {
                        ["ID"] = dlg.Empresa.Id,
                        ["DESCRITIVO"] = dlg.Empresa.Descritivo,
                        ["CNPJ_CPF"] = dlg.Empresa.CnpjCpf,
                        ["FANTASIA"] = dlg.Empresa.Fantasia
                    }
                }
            });
            _empresas = await _api.GetEmpresasAsync();
            // The global list is read first, then the per-system cache is cleared, so the reload
            // can merge the new company into the checklist.
            RefreshEmpresasChecks();
            ShowMessage("Empresa cadastrada.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }
}
