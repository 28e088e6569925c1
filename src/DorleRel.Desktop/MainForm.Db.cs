/*
 * Manages the saved database connections ("sistemas") on the main form. SaveDatabaseAsync checks
 * the form, tests the connection through _api, asks the user for an empresa, then creates or
 * updates the config and registers its empresas. The empresa is typed by hand for PostgreSQL types
 * and picked from a list the API generates for any other type. EditSelectedDb copies the selected
 * list row's config into the form and turns on edit mode; ResetDbForm turns it off after a save.
 * RefreshDbList and RefreshSystemCombo rebuild the list view, the query system combo and the run
 * dropdown from _databases.
 */
using DorleRel.Desktop.Models;
using DorleRel.Desktop.Services;

namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    // -------------------------------------------------------------------------
    // Sistemas de banco de dados
    // -------------------------------------------------------------------------

    #region Métodos
    private async Task SaveDatabaseAsync()
    {
        if (_api == null)
            return;

        // Index 0 is the placeholder entry that ResetDbForm selects, so it counts as no system
        // chosen.
        if (_dbType.SelectedIndex <= 0)
        {
            ShowMessage("Selecione o sistema.", false);
            return;
        }

        // The type is matched by its display text; RefreshDbList and EditSelectedDb show an
        // "oracle" config as "Arius".
        var isArius = _dbType.SelectedItem?.ToString() == "Arius";

        // Arius exige caminho + banco marcado para obter o DSN TNS
        if (isArius && _oracleMethod.SelectedIndex == 0)
        {
            var marked = GetCheckedTnsNames();
            // When adding, several checked TNS entries are saved in bulk by
            // AddMarkedTnsDatabasesAsync, and nothing below runs.
            if (!_editingDb && marked.Count > 1)
            {
                await AddMarkedTnsDatabasesAsync(marked);
                return;
            }

            if (_editingDb && marked.Count > 1)
            {
                ShowMessage("Na edição, marque apenas um banco.", false);
                return;
            }

            // One checked entry replaces the typed TNS name and fills an empty description. For
            // example, marked = ["LOJA1"] with a blank description sets both fields to "LOJA1".
            // With nothing checked, a typed TNS name is required.
            if (marked.Count == 1)
            {
                _dbTnsNames.Text = marked[0];
                if (string.IsNullOrWhiteSpace(_dbDescription.Text))
                    _dbDescription.Text = marked[0];
            }
            else if (string.IsNullOrWhiteSpace(_dbTnsNames.Text))
            {
                ShowMessage("Marque um banco do tnsnames ou informe o nome.", false);
                return;
            }
        }

        if (string.IsNullOrWhiteSpace(_dbDescription.Text))
        {
            ShowMessage("Informe o nome da loja.", false);
            return;
        }

        var cfg = BuildDbFromForm();

        // Testa a conexão antes de salvar: se falhar, nada é gravado.
        try
        {
            // A config that has not been saved yet is tested under the id "new".
            var test = await _api.TestDatabaseAsync(_editingDb ? cfg.Id : "new", cfg);
            if (!test.Success)
            {
                ShowMessage("Erro na conexão: " + (test.Error.Length > 0 ? test.Error : test.Message),
                    false);
                return;
            }

            ShowMessage("Conexão bem-sucedida.", true);

            var targetId = _editingDb ? cfg.Id : "new";

            // Cancelling the empresa dialog returns before the config is created or updated.
            if (cfg.Type is "postgresql" or "postgres")
            {
                using var empresaDlg = new ManualEmpresaForm();
                if (empresaDlg.ShowDialog(this) != DialogResult.OK)
                    return; // volta à tela sem salvar e sem gravar nada

                cfg.EmpresaIds = new List<int> { empresaDlg.Empresa.Id };

                if (_editingDb)
                    await _api.UpdateDatabaseAsync(cfg.Id, cfg);
                else
                    cfg = await _api.CreateDatabaseAsync(cfg);

                // The single hand-entered empresa is sent as one dictionary keyed by column name.
                await _api.GenerateEmpresasAsync(new GenerateEmpresasRequest
                {
                    DbConfigId = cfg.Id,
                    DbConfig = cfg,
                    Empresas = new List<object>
                    {
                        new Dictionary<string, object?>
                        {
                            ["ID"] = empresaDlg.Empresa.Id,
                            ["DESCRITIVO"] = empresaDlg.Empresa.Descritivo,
                            ["CNPJ_CPF"] = empresaDlg.Empresa.CnpjCpf,
                            ["FANTASIA"] = empresaDlg.Empresa.Fantasia
                        }
                    }
                });
            }
            else
            {
                // The probe is a copy with an empty EmpresaIds list, so cfg's own list stays
                // untouched while the API generates the empresas for the picker. targetId is still
                // "new" when adding.
                var probe = CloneDbConfig(cfg);
                probe.EmpresaIds = new List<int>();
                await _api.GenerateEmpresasAsync(new GenerateEmpresasRequest
                {
                    DbConfigId = targetId,
                    DbConfig = probe
                });

                // The list is reloaded so the picker shows the empresas just generated.
                _empresas = await _api.GetEmpresasAsync();
                using var pick = new EmpresaPickerForm(_empresas);
                // If the picker is cancelled or nothing is selected, the config is neither created
                // nor updated.
                if (pick.ShowDialog(this) != DialogResult.OK || pick.SelectedIds.Count == 0)
                    return;

                cfg.EmpresaIds = pick.SelectedIds;

                if (_editingDb)
                    await _api.UpdateDatabaseAsync(cfg.Id, cfg);
                else
                    cfg = await _api.CreateDatabaseAsync(cfg);

                await _api.GenerateEmpresasAsync(new GenerateEmpresasRequest
                {
                    DbConfigId = cfg.Id,
                    DbConfig = cfg,
                    EmpresaIds = pick.SelectedIds
                });
            }

            // After a save the form returns to add mode and the systems are reloaded. The empresa
            // checks are refreshed only for advanced access.
            ResetDbForm();
            await LoadSistemaAsync();
            if (_hasAdvancedAccess)
            {
                _empresas = await _api.GetEmpresasAsync();
                RefreshEmpresasChecks();
            }

            ShowMessage("Sistema salvo com sucesso.", true);
        }
        catch (Exception ex)
        {
            // An exception from any _api call stops the sequence at that call and is shown as an
            // error message.
            ShowMessage(ex.Message, false);
        }
    }

    #endregion

    /// <summary>
    /// Each config becomes one row. The type column shows "Arius" for "oracle" (case-insensitive)
    /// and "VR" for any other type. The endpoint column shows Host, or TnsNames when Host is blank,
    /// or "Local/TNS" when both are blank. Tag keeps the config for the edit, test and delete
    /// actions.
    /// </summary>
    private void RefreshDbList()
    {
        _dbList.Items.Clear();
        foreach (var db in _databases)
        {
            var item = new ListViewItem(db.DisplayName);
            item.SubItems.Add(db.Type.Equals("oracle", StringComparison.OrdinalIgnoreCase) ? "Arius" : "VR");
            var endpoint = string.IsNullOrWhiteSpace(db.Host) ? db.TnsNames : db.Host;
            item.SubItems.Add(string.IsNullOrWhiteSpace(endpoint) ? "Local/TNS" : endpoint);
            item.SubItems.Add(db.Port);
            item.Tag = db;
            _dbList.Items.Add(item);
        }
    }

    /// <summary>
    /// Keeps the selected Id and clears DataSource before resetting the members, then binds a fresh
    /// list copy and restores the selection by Id. The same configs also feed the run dropdown as
    /// (Id, RunLabel) pairs.
    /// </summary>
    private void RefreshSystemCombo()
    {
        var previous = _qSystem.SelectedValue?.ToString();
        _qSystem.DataSource = null;
        _qSystem.DisplayMember = nameof(DatabaseConfig.DisplayName);
        _qSystem.ValueMember = nameof(DatabaseConfig.Id);
        _qSystem.DataSource = _databases.ToList();
        if (!string.IsNullOrEmpty(previous))
            _qSystem.SelectedValue = previous;

        _qRunDatabases.SetItems(_databases.Select(d => (d.Id, d.RunLabel)));
    }

    private void EditSelectedDb()
    {
        // Only the first selected row is used, and only when its Tag holds a DatabaseConfig.
        if (_dbList.SelectedItems.Count == 0 || _dbList.SelectedItems[0].Tag is not DatabaseConfig db)
            return;

        _editingDb = true;
        _editingDbId = db.Id;
        _dbType.SelectedItem = db.Type.Equals("oracle", StringComparison.OrdinalIgnoreCase) ? "Arius" : "VR";
        _dbDescription.Text = db.Description;
        _dbHost.Text = db.Host;
        _dbPort.Text = db.Port;
        _dbDatabase.Text = db.Database;
        _dbUsername.Text = db.Username;
        _dbPassword.Text = db.Password;
        _dbTnsNames.Text = db.TnsNames;
        _dbTnsAdmin.Text = db.TnsAdminPath;
        // A blank SslMode is shown as "disable".
        _dbSsl.SelectedItem = string.IsNullOrWhiteSpace(db.SslMode) ? "disable" : db.SslMode;
        _oracleMethod.SelectedIndex = !string.IsNullOrWhiteSpace(db.TnsNames) || string.IsNullOrWhiteSpace(db.Host) ? 0 : 1;

        UpdateDbPanels();
        if (_oracleMethod.SelectedIndex == 0 && !string.IsNullOrWhiteSpace(db.TnsAdminPath))
            _ = LoadTnsEntriesAsync(db.TnsNames); // só marca o que já estiver salvo

        _dbTabs.SelectedIndex = 0;
    }

    private void ResetDbForm()
    {
        _editingDb = false;
        _editingDbId = "";
        // Index 0 is the placeholder that SaveDatabaseAsync rejects.
        _dbType.SelectedIndex = 0;
        _dbDescription.Clear();
        _dbHost.Clear();
        _dbPort.Clear();
        _dbDatabase.Clear();
        _dbUsername.Clear();
        _dbPassword.Clear();
        _dbTnsNames.Clear();
        _dbTnsAdmin.Clear();
        _dbTnsList.Items.Clear();
        // Runs after the TNS list is cleared, so the button matches an empty list.
        UpdateMarkAllTnsButton();
        _dbSsl.SelectedIndex = 0;
        _oracleMethod.SelectedIndex = 0;
        UpdateDbPanels();
    }

    /// <summary>
    /// Copies every connection field. EmpresaIds becomes a new list, and a null source list becomes
    /// an empty one, so changing the copy's list leaves the source alone.
    /// </summary>
    private static DatabaseConfig CloneDbConfig(DatabaseConfig src) => new()
    {
        Id = src.Id,
        Type = src.Type,
        Host = src.Host,
        Port = src.Port,
        Database = src.Database,
        Username = src.Username,
        Password = src.Password,
        SslMode = src.SslMode,
        TnsNames = src.TnsNames,
        TnsAdminPath = src.TnsAdminPath,
        Description = src.Description,
        EmpresaIds = src.EmpresaIds?.ToList() ?? new List<int>()
    };

    private async Task TestSelectedDbAsync()
    {
        if (_api == null)
            return;
        if (_dbList.SelectedItems.Count == 0 || _dbList.SelectedItems[0].Tag is not DatabaseConfig db)
        {
            ShowMessage("Selecione um sistema na lista.", false);
            return;
        }

        try
        {
            // The saved config is tested under its own Id. When Error is empty, the message falls
            // back to "Falha no teste" rather than to the result's Message.
            var r = await _api.TestDatabaseAsync(db.Id, db);
            ShowMessage(r.Success ? "Conexão OK." : r.Error.Length > 0 ? r.Error : "Falha no teste", r.Success);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

    private async Task DeleteSelectedDbAsync()
    {
        if (_api == null)
            return;
        if (_dbList.SelectedItems.Count == 0 || _dbList.SelectedItems[0].Tag is not DatabaseConfig db)
            return;

        // The system is deleted only after the user confirms with Yes.
        if (MessageBox.Show(this, $"Excluir o sistema \"{db.DisplayName}\"?", "Confirmar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;

        try
        {
            await _api.DeleteDatabaseAsync(db.Id);
            // The systems are reloaded after the delete so the list and combos drop the removed
            // entry.
            await LoadSistemaAsync();
            ShowMessage("Sistema excluído.", true);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
    }

}
