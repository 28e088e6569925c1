/*
 * End-to-end tests that drive the desktop MainForm against a running service through ApiClient,
 * with one Fact per job. Most tests start with Fresh. Fresh deletes every query and system through
 * the API, regenerates empresas 1 and 2, and creates the VR system "Loja VR" with the enabled
 * query "Vendas", so each test starts from the same service data. Form members are looked up by
 * name strings such as "_statusPill" and "SaveDatabaseAsync", so renaming those members in the
 * form breaks these tests. Tests that change the port or the client's .env put them back in
 * finally blocks, because later tests read the port from that file.
 */
namespace DorleRel.Desktop.Tests;

/// <summary>Um teste por trabalho de shared/JOBS.md: o MainForm, como o Program o abre, contra o substituto do serviço.</summary>
public class JobTests
{
    /// <summary>
    /// When :empresa is null the WHERE condition holds for every row; otherwise only rows whose
    /// empresa equals it pass. The same text is used for VR and Arius systems.
    /// </summary>
    private const string VendasSql = "SELECT valor FROM vendas WHERE (:empresa::int IS NULL OR empresa = :empresa)";
    /// <summary>
    /// Four folder levels above the test output folder. Job04 compares it with the TNS admin path
    /// the form proposes, and the Arius systems created in Job07 and Job08 point their TnsAdminPath
    /// at it.
    /// </summary>
    private static readonly string TnsFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../tns"));

    /// <summary>
    /// Builds an unsaved postgresql system on localhost:5432 linked to the given empresa ids. With
    /// no ids, params gives an empty array, so EmpresaIds becomes an empty list, not null.
    /// </summary>
    private static DatabaseConfig Vr(string name, params int[] empresas) => new()
    {
        Type = "postgresql", Description = name, Host = "localhost", Port = "5432", Database = "dorlerel",
        Username = "dorlerel", Password = "dorlerel", SslMode = "disable", EmpresaIds = empresas.ToList()
    };

    /// <summary>Serviço sem sistemas nem consultas; depois um sistema VR (empresa 1) e uma consulta habilitada.</summary>
    private static (DatabaseConfig Db, QueryConfig Query) Fresh(ApiClient api)
    {
        // The awaits run inside Task.Run, so they resume on pool threads and blocking with Wait
        // does not depend on the calling thread. Queries are deleted first, then systems, and then
        // empresas 1 and 2 are sent. The second CNPJ has digits only, which Job08 and Job09 match
        // later.
        Task.Run(async () =>
        {
            foreach (var q in await api.GetQueriesAsync()) await api.DeleteQueryAsync(q.Id);
            foreach (var d in await api.GetDatabasesAsync()) await api.DeleteDatabaseAsync(d.Id);
            await api.GenerateEmpresasAsync(new GenerateEmpresasRequest
            {
                Empresas = [Row(1, "Mercado Centro Ltda", "12.345.678/0001-90"), Row(2, "Mercado Norte Ltda", "98765432000110")]
            });
        }).Wait();
        // Creating the system and query after the cleanup gives them new ids on each call. The
        // cron "0 08 * * *" means minute 0, hour 8, every day.
        var db = api.CreateDatabaseAsync(Vr("Loja VR", 1)).Result;
        var query = api.CreateQueryAsync(new QueryConfig { Name = "Vendas", DbConfigId = db.Id, Sql = VendasSql, Schedule = "0 08 * * *", Enabled = true }).Result;
        return (db, query);
    }

    /// <summary>
    /// One empresa row for GenerateEmpresasRequest.Empresas, as a dictionary with the upper-case
    /// keys ID, DESCRITIVO, CNPJ_CPF and FANTASIA; FANTASIA is left empty.
    /// </summary>
    private static Dictionary<string, object?> Row(int id, string name, string cnpj) =>
        new() { ["ID"] = id, ["DESCRITIVO"] = name, ["CNPJ_CPF"] = cnpj, ["FANTASIA"] = "" };

    private static List<string> Names(ListView list) => Ui.Run(() => list.Items.Cast<ListViewItem>().Select(i => i.Text).ToList());

    /// <summary>
    /// Every item is assigned, so any earlier selection is cleared and only items whose text equals
    /// name stay selected.
    /// </summary>
    private static void Select(ListView list, string name) => Ui.Run(() =>
    {
        foreach (ListViewItem item in list.Items) item.Selected = item.Text == name;
    });

    [Fact]
    public void Job01_ConnectsListsSystemsAndRetriesWhenOffline()
    {
        // The client is built from the port in the .env before Fresh, so the cleanup reaches the
        // same service the form will connect to.
        using var api = new ApiClient(EnvHelper.ReadPort("8080"));
        Fresh(api);
        var port = EnvHelper.ReadPort("8080");
        using (var app = new App())
        {
            Assert.Equal("Conectado · localhost:" + port, app.Form.Get<StatusPill>("_statusPill").Text);
            Ui.Until(() => app.Form.Get<Label>("_pInfo").Text != "", "painel preenchido");
            Assert.Contains("Loja VR", Names(app.Form.Get<ListView>("_dbList")));
        }

        // No service is expected on 18099, so the next App starts offline. The real port is
        // written back right after the form opens, so the click on the pill can reconnect with it.
        // The finally block restores the port if an assertion fails first.
        EnvHelper.WritePort("18099");
        try
        {
            using var offline = new App("Serviço offline (porta 18099)");
            EnvHelper.WritePort(port);
            var pill = offline.Form.Get<StatusPill>("_statusPill");
            pill.Call("OnClick", EventArgs.Empty);
            Ui.Until(() => pill.Text.StartsWith("Conectado"), "reconexão");
        }
        finally { EnvHelper.WritePort(port); }
    }

    [Fact]
    public void Job02_UnlockRefusesWrongKeyThenLoadsConfiguracoes()
    {
        using var app = new App();
        Fresh(app.Api);
        // Fresh runs after the App is created, so the "Vendas" assertion below depends on the
        // unlock loading the query list again from the service.
        app.Unlocked();
        Assert.Equal(2, app.Form.Get<int>("_currentPage"));
        Assert.Contains("Vendas", Names(app.Form.Get<ListView>("_qList")));
        Assert.StartsWith("Última sincronização", app.Form.Get<Label>("_ghLastSync").Text);
        Assert.True(app.Form.Get<System.Windows.Forms.Timer>("_resultsTimer").Enabled);
    }

    [Fact]
    public void Job03_SavesVrSystemWithManualEmpresa()
    {
        using var app = new App();
        Fresh(app.Api);
        Ui.Run(() =>
        {
            app.Form.Get<ComboBox>("_dbType").SelectedItem = "VR";
            app.Form.Get<TextBox>("_dbDescription").Text = "Loja Nova VR";
            app.Form.Get<TextBox>("_dbHost").Text = "localhost";
            app.Form.Get<TextBox>("_dbDatabase").Text = "dorlerel";
            app.Form.Get<TextBox>("_dbUsername").Text = "dorlerel";
            app.Form.Get<TextBox>("_dbPassword").Text = "dorlerel";
        });
        // The save is expected to ask for an empresa in the "Cadastrar empresa" dialog. The id 77
        // entered there must become the system's only empresa and must also appear in the
        // service's empresa list.
        var save = app.Form.Begin("SaveDatabaseAsync");
        Ui.Answer("Cadastrar empresa", "Confirmar", f =>
        {
            f.Get<NumericUpDown>("_id").Value = 77;
            f.Get<TextBox>("_descritivo").Text = "Empresa Manual";
        });
        Ui.Wait(save);
        Assert.Equal("Sistema salvo com sucesso.", app.Message);
        var saved = app.Api.GetDatabasesAsync().Result.Single(d => d.Description == "Loja Nova VR");
        Assert.Equal([77], saved.EmpresaIds);
        Assert.Contains(app.Api.GetEmpresasAsync().Result, e => e.Id == 77 && e.Descritivo == "Empresa Manual");
        Assert.Contains("Loja Nova VR", Names(app.Form.Get<ListView>("_dbList")));
    }

    [Fact]
    public void Job05_TestsEditsAndDeletesSystem()
    {
        using var app = new App();
        Fresh(app.Api);
        // Fresh replaced the systems after the form opened, so the system list is reloaded before
        // "Loja VR" is selected on page 1, tab 1.
        app.Form.Await("LoadSistemaAsync");
        app.Form.Call("ShowPage", 1);
        Ui.Run(() => app.Form.Get<TabStrip>("_dbTabs").SelectedIndex = 1);
        var list = app.Form.Get<ListView>("_dbList");
        Select(list, "Loja VR");
        app.Form.Await("TestSelectedDbAsync");
        Assert.Equal("Conexão OK.", app.Message);

        // Editing copies the selected system into the form fields and turns on _editingDb.
        app.Form.Call("EditSelectedDb");
        Assert.Equal("Loja VR", app.Form.Get<TextBox>("_dbDescription").Text);
        Assert.Equal("localhost", app.Form.Get<TextBox>("_dbHost").Text);
        Assert.True(app.Form.Get<bool>("_editingDb"));

        // Fresh left "Loja VR" as the only system, so after "Yes" is confirmed both the service
        // and the list must be empty.
        var delete = app.Form.Begin("DeleteSelectedDbAsync");
        Ui.Answer("Confirmar", "Yes");
        Ui.Wait(delete);
        Assert.Empty(app.Api.GetDatabasesAsync().Result);
        Assert.Empty(Names(list));
    }

    [Fact]
    public void Job04_AddsAriusSystemsFromTnsNames()
    {
        using var app = new App();
        Fresh(app.Api);
        var tns = app.Form.Get<CheckedListBox>("_dbTnsList");
        // Choosing Arius is expected to fill the TNS list from the tnsnames.ora under TnsFolder,
        // with both of its two entries checked. Username and password are set on every pass
        // because the second pass rebuilds the fields.
        void Arius() => Ui.Run(() =>
        {
            app.Form.Get<ComboBox>("_dbType").SelectedItem = "Arius";
            app.Form.Get<TextBox>("_dbUsername").Text = "dorlerel";
            app.Form.Get<TextBox>("_dbPassword").Text = "dorlerel";
        });
        Arius();
        Ui.Until(() => tns.Items.Count == 2 && tns.CheckedItems.Count == 2, "entradas do tnsnames.ora");
        Assert.Equal(TnsFolder, app.Form.Get<TextBox>("_dbTnsAdmin").Text.TrimEnd('/'));

        // Unchecking entry 1 leaves only entry 0, so the save creates one Arius system. Checking
        // item 0 in "Empresas do sistema" links that system to the first empresa listed.
        Ui.Run(() => tns.SetItemChecked(1, false));
        var save = app.Form.Begin("SaveDatabaseAsync");
        Ui.Answer("Empresas do sistema", "Confirmar", f => f.Get<CheckedListBox>("_list").SetItemChecked(0, true));
        Ui.Wait(save);
        Assert.Equal("Sistema salvo com sucesso.", app.Message);

        // Second pass with both entries checked again: one name already has a system and the other
        // is new, which gives "1 adicionado, 1 já existente".
        Arius();
        Ui.Until(() => tns.Items.Count == 2 && tns.CheckedItems.Count == 2, "entradas do tnsnames.ora");
        app.Form.Await("AddMarkedTnsDatabasesAsync", app.Form.Call("GetCheckedTnsNames"));
        Assert.Equal("1 banco(s) adicionado(s), 1 já existente(s).", app.Message);
        // Ordering by TnsNames puts LOJA1 first. Only LOJA1, saved through the dialog, carries
        // empresa 1.
        var arius = app.Api.GetDatabasesAsync().Result.Where(d => d.Type == "oracle").OrderBy(d => d.TnsNames).ToList();
        Assert.Equal(["LOJA1", "LOJA2"], arius.Select(d => d.TnsNames));
        Assert.Equal([1], arius[0].EmpresaIds);
        Assert.Equal(150, tns.Height); // a lista não encolhe a cada montagem dos campos
    }

    [Fact]
    public void Job06_WritesPreviewsSavesEditsAndDeletesQuery()
    {
        // Here Fresh runs after unlocking, so LoadSistemaAsync reloads the systems before the new
        // id is chosen in _qSystem.
        using var app = new App().Unlocked();
        var (db, _) = Fresh(app.Api);
        app.Form.Await("LoadSistemaAsync");
        Ui.Run(() =>
        {
            app.Form.Get<ComboBox>("_qSystem").SelectedValue = db.Id;
            app.Form.Get<TextBox>("_qName").Text = "Vendas semanais";
            app.Form.Get<TextBox>("_qSql").Text = VendasSql;
            // Frequency index 1, time 08:30 and day indices 1 and 3 must give "30 08 * * 1,3":
            // minute 30, hour 08, any day of month, any month, weekdays 1 (Monday) and 3
            // (Wednesday).
            app.Form.Get<ComboBox>("_qFrequency").SelectedIndex = 1;
            app.Form.Get<DateTimePicker>("_qTime").Value = DateTime.Today.AddHours(8.5);
            var days = app.Form.Get<CheckedListBox>("_qDays");
            days.SetItemChecked(1, true);
            days.SetItemChecked(3, true);
        });
        Ui.Until(() => app.Form.Get<Label>("_qCronPreview").Text == "Cron: 30 08 * * 1,3  |  Toda semana (Seg, Qua) às 08:30", "prévia do cron");

        app.Form.Await("PreviewQueryAsync");
        Assert.Equal("Preview OK. 3 linha(s).", app.Message);
        app.Form.Await("SaveQueryAsync");
        Assert.Equal("30 08 * * 1,3", app.Api.GetQueriesAsync().Result.Single(q => q.Name == "Vendas semanais").Schedule);
        var list = app.Form.Get<ListView>("_qList");
        Assert.Contains("Vendas semanais", Names(list));

        // Editing must read the saved schedule back into the controls. "30 08 * * 1,3" has to
        // return as frequency 1, time 08:30 and days 1 and 3.
        Select(list, "Vendas semanais");
        app.Form.Call("EditSelectedQuery");
        Ui.Run(() =>
        {
            Assert.Equal("Vendas semanais", app.Form.Get<TextBox>("_qName").Text);
            Assert.Equal(VendasSql, app.Form.Get<TextBox>("_qSql").Text);
            Assert.Equal(1, app.Form.Get<ComboBox>("_qFrequency").SelectedIndex);
            Assert.Equal("08:30", app.Form.Get<DateTimePicker>("_qTime").Value.ToString("HH:mm"));
            Assert.Equal([1, 3], app.Form.Get<CheckedListBox>("_qDays").CheckedIndices.Cast<int>());
        });
        app.Form.Call("ResetQueryForm");
        Assert.Equal("", app.Form.Get<TextBox>("_qName").Text);
        Assert.False(app.Form.Get<bool>("_editingQuery"));

        // The query list is selected again after switching to configuration tab 3, as in Job07 and
        // Job18, before the delete is confirmed.
        Ui.Run(() => app.Form.Get<TabStrip>("_cfgTabs").SelectedIndex = 3);
        Select(list, "Vendas semanais");
        var delete = app.Form.Begin("DeleteSelectedQueryAsync");
        Ui.Answer("Confirmar", "Yes");
        Ui.Wait(delete);
        Assert.DoesNotContain(app.Api.GetQueriesAsync().Result, q => q.Name == "Vendas semanais");
    }

    [Fact]
    public void Job07_ListsSystemEmpresasAndChecksSavedOnes()
    {
        using var app = new App().Unlocked();
        Fresh(app.Api);
        // The Arius system serves empresas 1 and 2 but the query only serves 2. Editing must
        // therefore list both empresas and check only the second.
        var arius = app.Api.CreateDatabaseAsync(new DatabaseConfig
        {
            Type = "oracle", Description = "Arius Centro", TnsNames = "LOJA1", TnsAdminPath = TnsFolder,
            Username = "dorlerel", Password = "dorlerel", EmpresaIds = [1, 2]
        }).Result;
        app.Api.CreateQueryAsync(new QueryConfig { Name = "Por empresa", DbConfigId = arius.Id, Sql = VendasSql, Schedule = "0 08 * * *", EmpresaIds = [2] }).Wait();
        app.Form.Await("LoadSistemaAsync");
        app.Form.Await("LoadAdvancedAsync");
        Ui.Run(() => app.Form.Get<TabStrip>("_cfgTabs").SelectedIndex = 3);
        Select(app.Form.Get<ListView>("_qList"), "Por empresa");
        app.Form.Call("EditSelectedQuery");
        var empresas = app.Form.Get<CheckedListBox>("_qEmpresas");
        Ui.Until(() => empresas.Items.Count == 2, "empresas do sistema");
        Ui.Run(() => Assert.Equal(["2 - Mercado Norte Ltda"], empresas.CheckedItems.Cast<object>().Select(e => e.ToString())));
    }

    [Fact]
    public void Job08_RunsMarkedQueriesInQueue()
    {
        using var app = new App().Unlocked();
        var (db, _) = Fresh(app.Api);
        // After this call the service's record for empresa 2 has an empty name and CNPJ, so the
        // name and CNPJ checked at the end of the test do not come from that record.
        app.Api.GenerateEmpresasAsync(new GenerateEmpresasRequest { Empresas = [Row(2, "", "")] }).Wait(); // empresa 2 só na tabela EMPRESAS do Arius
        var arius = app.Api.CreateDatabaseAsync(new DatabaseConfig
        {
            Type = "oracle", Description = "Arius Centro", TnsNames = "LOJA1", TnsAdminPath = TnsFolder, Username = "dorlerel", Password = "dorlerel"
        }).Result;
        // The webhook server answers with an empty body. Only "Vendas 2" posts to it, so exactly
        // one request body is expected.
        using var webhook = new LocalServer(18767, _ => []);
        var query2 = app.Api.CreateQueryAsync(new QueryConfig { Name = "Vendas 2", DbConfigId = db.Id, Sql = VendasSql, Schedule = "0 08 * * *", Enabled = true, EmpresaIds = [2], WebhookUrl = webhook.Url }).Result;
        // Earlier tests leave results in the service, so the count is taken first and the run must
        // add exactly two.
        var before = app.Api.GetResultsAsync().Result.Count;
        app.Form.Await("LoadSistemaAsync");
        app.Form.Await("LoadAdvancedAsync");
        Ui.Run(() =>
        {
            // Select-all marks both queries, and the Arius id is added straight into the
            // drop-down's checked set: 2 queries × 1 system = 2 runs, each shown as "OK (1/1)".
            app.Form.Get<CheckToggle>("_qSelectAll").CallHere("OnClick", EventArgs.Empty);
            app.Form.Get<CheckDropDown>("_qRunDatabases").Get<HashSet<string>>("_checked").Add(arius.Id);
        });
        var run = app.Form.Begin("RunQueueAsync");
        Ui.Answer("Executar em fila", "Yes");
        Ui.Wait(run);
        Assert.StartsWith("2 de 2 execução(ões) concluída(s): 2 com sucesso, 0 com erro.", app.Message);
        Ui.Run(() => Assert.All(app.Form.Get<ListView>("_qList").Items.Cast<ListViewItem>(), i => Assert.Equal("OK (1/1)", i.SubItems[3].Text)));
        Assert.Equal(before + 2, app.Api.GetResultsAsync().Result.Count);
        Assert.Contains("\"cnpj\": \"98765432000110\"", webhook.Bodies.Single());
        var result = app.Api.GetResultsAsync().Result.Single(r => r.QueryId == query2.Id);
        Assert.Equal(("Mercado Norte Ltda", "98765432000110"), (result.RazaoSocial, result.Cnpj));
    }

    [Fact]
    public void Job09_BrowsesFiltersAndOpensResults()
    {
        using var app = new App();
        var (db, query) = Fresh(app.Api);
        // The query runs for empresas 1 and 2 before the unlock, so the results page already has
        // these results when it loads.
        app.Api.ExecuteQueryAsync(query.Id, db.Id, [1, 2]).Wait();
        app.Unlocked();
        var list = app.Form.Get<ListView>("_resultsList");
        var filters = app.Form.Get<Control[]>("_resultFilters");
        Assert.Equal(app.Api.GetResultsAsync().Result.Count.ToString("N0"), app.Form.Get<StatTile>("_statTotal").Value);
        // Filter 5 gets the CNPJ with punctuation, while results keep digits only. The filter must
        // match "98.765.432/0001-10" against "98765432000110", which column 5 shows.
        Ui.Run(() => filters[5].Text = "98.765.432/0001-10");
        var shown = Ui.Run(() => list.Items.Cast<ListViewItem>().ToList());
        Assert.NotEmpty(shown);
        Assert.All(shown, i => Assert.Equal("98765432000110", i.SubItems[5].Text));
        app.Form.Call("ClearResultFilters");
        Assert.Equal(app.Api.GetResultsAsync().Result.Count, Ui.Run(() => list.Items.Count));

        // shown[0] comes from the CNPJ filter, so it is empresa 2's result. The content window
        // titled "Vendas" must name that empresa in its header.
        var open = app.Form.Begin("ShowResultContentAsync", (QueryResult)shown[0].Tag!);
        var content = "";
        var header = Ui.Answer("Vendas", "Fechar", f => content = f.Get<TextBox>("_content").Text);
        Ui.Wait(open);
        Assert.Contains("Mercado Norte Ltda", header);
        Assert.Contains("99.9", content);
    }

    [Fact]
    public void Job10_ExportsAndImportsQueries()
    {
        using var app = new App().Unlocked();
        var (db, _) = Fresh(app.Api);
        // "Loja Sul" serves empresa 2 and is the system the import below must attach the query to.
        var other = app.Api.CreateDatabaseAsync(Vr("Loja Sul", 2)).Result;
        app.Form.Await("LoadSistemaAsync");
        var file = Path.Combine(Path.GetTempPath(), "consultas-teste.json");
        // Deleting the file first makes sure the content check reads this export and not one left
        // by an earlier run.
        File.Delete(file);

        var export = app.Form.Begin("ExportQueriesAsync");
        Ui.Answer("Exportar consultas", "Confirmar", f => f.Get<ComboBox>("_combo").SelectedIndex = 1);
        // The save dialog's file-name combo is found by its default text starting with
        // "consultas-", and the temp path replaces that text.
        Ui.Answer("Save", "Save", f => Ui.All(f).OfType<ComboBox>().First(c => c.Text.StartsWith("consultas-")).Text = file);
        Ui.Wait(export);
        Assert.Contains("\"Vendas\"", File.ReadAllText(file));

        var import = app.Form.Begin("ImportQueriesAsync");
        // The import must attach the query to "Loja Sul", so afterwards the list holds two queries
        // named "Vendas": the original on "Loja VR" and the imported copy.
        Ui.Answer("Importar consultas", "Confirmar", f => f.Get<ComboBox>("_combo").SelectedIndex = 1);
        Ui.Answer("Open", "Open", f => Ui.All(f).OfType<ComboBox>().ElementAt(1).Text = file);
        Ui.Wait(import);
        Assert.Equal("Consultas importadas.", app.Message);
        Assert.Contains(app.Api.GetQueriesAsync().Result, q => q.Name == "Vendas" && q.DbConfigId == other.Id);
        Assert.Equal(2, Names(app.Form.Get<ListView>("_qList")).Count(n => n == "Vendas"));
    }

    [Fact]
    public void Job11_RegistersEmpresaByHand()
    {
        // There is no Fresh call here, so the test runs on whatever empresas earlier tests left.
        // Id 501 is used by no other test in this class.
        using var app = new App();
        var register = app.Form.Begin("ManualEmpresaAsync");
        Ui.Answer("Cadastrar empresa", "Confirmar", f =>
        {
            f.Get<NumericUpDown>("_id").Value = 501;
            f.Get<TextBox>("_descritivo").Text = "Empresa à Mão";
            f.Get<TextBox>("_cnpj").Text = "11222333000144";
        });
        Ui.Wait(register);
        Assert.Equal("Empresa cadastrada.", app.Message);
        Assert.Contains(app.Api.GetEmpresasAsync().Result, e => e.Id == 501 && e.CnpjCpf == "11222333000144");
    }

    [Fact]
    public void Job12_SavesServicePortForNextStart()
    {
        // The current port is read before anything changes, so finally can restore it.
        var port = EnvHelper.ReadPort("8080");
        using var app = new App().Unlocked();
        try
        {
            // 8083 is only saved. The running service keeps its port, so the reconnect below must
            // report the service offline on 8083.
            Ui.Run(() => app.Form.Get<ComboBox>("_portCombo").SelectedItem = "8083");
            app.Form.Await("SavePortAsync");
            Assert.Equal("Porta salva. Reinicie o serviço para aplicar.", app.Message);
            Assert.Equal("8083", app.Api.GetPortConfigAsync().Result.Porta);
            // The client .env must get PORT=8083 while its other lines, such as UPDATE_URL, stay
            // in place.
            var env = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, ".env"));
            Assert.Contains("PORT=8083", env);
            Assert.Contains(env, l => l.StartsWith("UPDATE_URL="));
            app.Form.Await("ConnectAsync");
            Assert.StartsWith("Serviço offline (porta 8083)", app.Form.Get<StatusPill>("_statusPill").Text);
        }
        finally
        {
            // Both the service's port setting and the .env go back to the old port, so later tests
            // reach the service.
            app.Api.UpdatePortConfigAsync(new PortConfig { Porta = port }).Wait();
            EnvHelper.WritePort(port);
        }
    }

    [Fact]
    public void Job13_SavesGitHubSettingsAndSyncsQueries()
    {
        // The repository is a new local folder with a unique name. Its path is given as the
        // repository URL, and its consultas.json holds one enabled query, so the sync reports 1.
        var repo = Path.Combine(Path.GetTempPath(), "dorlerel-repo-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(repo);
        File.WriteAllText(Path.Combine(repo, "consultas.json"), "[{\"name\":\"Do GitHub\",\"sql\":\"SELECT 1\",\"schedule\":\"0 08 * * *\",\"enabled\":true}]");
        // The three git commands run one after another, each waited for. The -c options supply a
        // committer name and e-mail, so the commit succeeds even where git has no identity
        // configured.
        foreach (var args in new[] { "init -q", "add .", "-c user.email=t@t -c user.name=t commit -qm consultas" })
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("git", args) { WorkingDirectory = repo, UseShellExecute = false })!.WaitForExit();

        using var app = new App().Unlocked();
        Ui.Run(() => app.Form.Get<TextBox>("_ghUrl").Text = repo);
        app.Form.Await("SaveGitHubAsync");
        Assert.Equal(repo, app.Api.GetGitHubConfigAsync().Result.RepositoryUrl);
        app.Form.Await("SyncGitHubAsync");
        Assert.Equal("1 consulta(s) sincronizada(s).", app.Message);
        Assert.Contains("Do GitHub", Names(app.Form.Get<ListView>("_qList")));
        Assert.Contains(DateTime.Now.ToString("dd/MM/yyyy"), app.Form.Get<Label>("_ghLastSync").Text);
    }

    [Fact]
    public void Job14_DashboardChartsCountersAndReset()
    {
        using var app = new App();
        var (db, query) = Fresh(app.Api);
        // The counters are reset first, so the figures below count only the two runs in this test.
        var reset = app.Form.Begin("ResetDashboardAsync");
        Ui.Answer("Zerar contadores", "Yes");
        Ui.Wait(reset);
        Assert.Equal("Contadores zerados.", app.Message);
        Assert.StartsWith("0 hoje", app.Form.Get<Label>("_pTodaySummary").Text);

        // The first run returns 3 rows and succeeds. The second run fails at the webhook, and its
        // rows are not added. Totals: 3 rows, 2 runs, 1 success, 1 error.
        app.Api.ExecuteQueryAsync(query.Id, db.Id, [1]).Wait();
        query.WebhookUrl = "http://localhost:9/"; // webhook fora do ar: as linhas não foram enviadas
        app.Api.UpdateQueryAsync(query.Id, query).Wait();
        app.Api.ExecuteQueryAsync(query.Id, db.Id, [1]).Wait();
        app.Form.Await("RefreshDashboardAsync");
        Assert.Equal("3 linha(s) no período · 3 hoje", app.Form.Get<Label>("_pRowsSummary").Text);
        Assert.Equal("2 consulta(s) no período: 1 com sucesso, 1 com erro", app.Form.Get<Label>("_pRunsSummary").Text);
        Assert.Equal("2 hoje: 1 com sucesso, 1 com erro", app.Form.Get<Label>("_pTodaySummary").Text);
        Assert.StartsWith("Atualizado às", app.Form.Get<Label>("_pInfo").Text);
    }

    [Fact]
    public void Job15_SyncsEveryEnabledQueryOnEverySystemAndCancels()
    {
        using var app = new App();
        var (_, query) = Fresh(app.Api);
        // "Loja Norte" serves empresas 1 and 2, and the disabled query must be skipped. "Vendas"
        // therefore runs on 2 systems, and the results grow by 3: 1 for "Loja VR" plus 2 for "Loja
        // Norte".
        app.Api.CreateDatabaseAsync(Vr("Loja Norte", 1, 2)).Wait();
        app.Api.CreateQueryAsync(new QueryConfig { Name = "Desligada", Sql = VendasSql, Schedule = "0 08 * * *", Enabled = false }).Wait();
        app.Form.Await("LoadSistemaAsync");
        var before = app.Api.GetResultsAsync().Result.Count;
        app.Form.Await("SyncAllAsync");
        Assert.Equal("2 de 2 execução(ões) concluída(s): 2 com sucesso, 0 com erro.", app.Message);
        Assert.Equal(before + 3, app.Api.GetResultsAsync().Result.Count);

        // The webhook waits one second per request, so the cancel click lands while the sync is
        // running. One of the 2 runs finishes and posts a single body.
        using var webhook = new LocalServer(18766, _ => { Thread.Sleep(1000); return []; });
        query.WebhookUrl = webhook.Url;
        app.Api.UpdateQueryAsync(query.Id, query).Wait();
        var sync = app.Form.Begin("SyncAllAsync");
        Ui.Until(() => app.Form.Get<ModernButton>("_btnCancelSync").Visible, "sincronização em curso");
        Ui.Run(() => app.Form.Get<ModernButton>("_btnCancelSync").PerformClick());
        Ui.Wait(sync);
        Assert.StartsWith("Sincronização cancelada. 1 de 2", app.Message);
        Assert.Contains("\"consulta\": \"Vendas\"", webhook.Bodies.Single());
    }

    [Fact]
    public void Job16_FindsDownloadsAndStartsUpdate()
    {
        var setup = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/update/DorleRel-Setup.exe"));
        var installer = new byte[3000000]; // não é um programa: o instalador não inicia
        var url = "http://" + Environment.MachineName + ":18765/DorleRel-Setup.exe"; // sem HTTPS, fora deste PC: recusado
        // The lambda reads url and installer each time a request arrives, so reassigning them
        // later changes what later requests receive. Paths ending in .exe get the installer bytes;
        // any other path gets the version manifest.
        using var server = new LocalServer(18765, path => path.EndsWith(".exe") ? installer
            : System.Text.Encoding.UTF8.GetBytes("{\"version\":\"9.9.9\",\"publishedAt\":\"2026-12-01\",\"notes\":\"Novidades\",\"url\":\"" + url + "\"}"));
        var env = Path.Combine(AppContext.BaseDirectory, ".env");
        var original = File.ReadAllText(env);
        var log = Path.Combine(Path.GetTempPath(), "DorleRel-Setup.log");
        File.Delete(log);
        try
        {
            // UPDATE_URL is pointed at this server before the App starts. The original .env text
            // is written back in finally.
            File.WriteAllText(env, original.Replace("UPDATE_URL=http://localhost:9/", "UPDATE_URL=" + server.Url));
            using var app = new App();
            Ui.Answer("Atualização", "Atualizar agora");
            Ui.Until(() => Application.OpenForms.OfType<UpdateForm>().Any(f => Ui.All(f).OfType<Label>().Any(l => l.Text.EndsWith("não usa HTTPS."))), "endereço recusado");
            Ui.Answer("Atualização", "Depois");
            // From here on the manifest offers a localhost address, which the next checks download
            // from.
            url = "http://localhost:18765/DorleRel-Setup.exe";
            Ui.Until(() => app.Form.Get<string?>("_updatePostponed") == "9.9.9", "versão adiada");
            Assert.Equal("Nova versão 9.9.9 disponível", app.Form.Get<Label>("_aboutUpdateStatus").Text);
            app.Form.Await("CheckUpdatesAsync", false);

            var check = app.Form.Begin("CheckUpdatesAsync", true);
            Ui.Answer("Atualização", "Atualizar agora");
            // The first download is 3,000,000 zero bytes, which fail to start as a program.
            // installer is then swapped for the setup bytes, so the retry downloads a file that
            // starts.
            Ui.Until(() => Application.OpenForms.OfType<UpdateForm>().Any(f => Ui.All(f).OfType<Button>().Any(b => b.Text == "Tentar de novo")), "falha do instalador");
            installer = setup;
            Assert.Contains("A instalação precisa da permissão de administrador.", Ui.Answer("Atualização", "Tentar de novo"));
            Ui.Wait(check);
            // After the setup starts, the main form must be closed or hidden. The temp copy must
            // equal the setup bytes, and the log file appearing shows that the setup ran.
            Assert.True(Ui.Run(() => app.Form.IsDisposed || !app.Form.Visible));
            Assert.Equal(setup, File.ReadAllBytes(Path.Combine(Path.GetTempPath(), "DorleRel-Setup.exe")));
            Ui.Until(() => File.Exists(log), "instalador iniciado");
        }
        finally { File.WriteAllText(env, original); }
    }

    [Fact]
    public void Job17_SobreShowsVersionStatusAndContacts()
    {
        using var app = new App();
        // Page 3 is built without any service data, so these checks do not call Fresh.
        app.Form.Call("ShowPage", 3);
        var page = app.Form.Get<List<Control>>("_pages")[3];
        var texts = Ui.Run(() => Ui.All(page).OfType<Label>().Select(l => l.Text).ToList());
        Assert.Contains("Versão 1.0.0", texts);
        Assert.Contains("Não foi possível verificar atualizações.", texts);
        Assert.Contains("+55 11 0000-0000", texts);
        var links = Ui.Run(() => Ui.All(page).OfType<LinkLabel>().ToList());
        Assert.Equal(["contato@vendor.example", "https://vendor.example/privacidade.html", "https://vendor.example/termos.html",
            "https://wa.me/551100000000", "https://www.vendor.example"], Ui.Run(() => links.Select(l => l.Text).OrderBy(t => t)));
        // Clicking the e-mail link must report a mailto: address through the form's message.
        Ui.Run(() => links.First(l => l.Text.StartsWith("contato")).CallHere("OnLinkClicked", new LinkLabelLinkClickedEventArgs(null)));
        Assert.Contains("mailto:contato@vendor.example", app.Message);
    }

    [Fact]
    public void Job18_ReloadsEverythingAndClearsSelection()
    {
        using var app = new App().Unlocked();
        Fresh(app.Api);
        app.Form.Await("LoadAllAsync");
        Ui.Run(() => app.Form.Get<TabStrip>("_cfgTabs").SelectedIndex = 3);
        var list = app.Form.Get<ListView>("_qList");
        Select(list, "Vendas");
        // This query and system are created only through the API. They appear in the lists only if
        // the "Atualizar" button reloads from the service, and that reload must also clear the
        // selection made on "Vendas".
        app.Api.CreateQueryAsync(new QueryConfig { Name = "Nova no serviço", Sql = "SELECT 1", Schedule = "0 08 * * *" }).Wait();
        app.Api.CreateDatabaseAsync(Vr("Loja Nova")).Wait();

        var refresh = Ui.Run(() => Ui.All(app.Form).OfType<ModernButton>().First(b => b.Text == "Atualizar"));
        Ui.Run(() => refresh.PerformClick());
        Ui.Until(() => app.Form.Get<Label>("_messageLabel").Text == "Dados do servidor atualizados.", "atualização");
        Assert.Contains("Nova no serviço", Names(list));
        Assert.Contains("Loja Nova", Names(app.Form.Get<ListView>("_dbList")));
        Assert.Equal(0, Ui.Run(() => list.SelectedItems.Count));
    }
}
