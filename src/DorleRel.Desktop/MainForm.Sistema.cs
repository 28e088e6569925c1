/*
 * Builds the connection tab of the main form, with a form for choosing a system and entering its
 * connection data and a list of the systems already configured; a tab strip shows one of the two
 * at a time. The field controls are created once and kept in fields, and UpdateDbPanels regrids
 * them into the details panel whenever the system type or the Oracle connection method changes. In
 * TNS mode, DetectTnsAsync finds a TNS_ADMIN path and chains into LoadTnsEntriesAsync, which fills
 * the checklist. AddMarkedTnsDatabasesAsync then tests and creates one configuration per checked
 * entry through _api and reloads the list. GridRow, GridField and the other wrapper helpers only
 * handle layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    private Control BuildSistemaTab()
    {
        // MakePage returns the page root together with an add delegate that appends each section
        // to the page in call order, so the order of the add calls below is the order on screen.
        var (root, add) = MakePage("Conexão", "Conecte o robô ao banco de dados do sistema da loja (Arius ou VR).");

        _dbType = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // The leading empty item lets the form start with no system chosen, which keeps the
        // details panel hidden until the user picks one.
        _dbType.Items.AddRange(new object[] { "", "Arius", "VR" });
        _dbType.SelectedIndex = 0;
        // Changing the system rebuilds the whole details panel, because each system needs a
        // different set of fields.
        _dbType.SelectedIndexChanged += (_, _) => UpdateDbPanels();

        _dbDescription = new TextBox { PlaceholderText = "Ex.: Loja Centro" };

        var commonGrid = GridRow((GridField("Sistema", _dbType), 1), (GridField("Nome da loja", _dbDescription), 2));

        _dbHost = new TextBox { Width = 220, PlaceholderText = "Host" };
        _dbPort = new TextBox { Width = 100, PlaceholderText = "Porta" };
        _dbDatabase = new TextBox { Width = 220, PlaceholderText = "Banco / Serviço" };
        _dbUsername = new TextBox { Width = 180, PlaceholderText = "Usuário" };
        _dbPassword = new TextBox { Width = 180, PasswordChar = '•', PlaceholderText = "Senha" };
        _dbSsl = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        _dbSsl.Items.AddRange(new object[] { "disable", "require", "verify-ca", "verify-full" });
        _dbSsl.SelectedIndex = 0;
        _oracleMethod = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
        _oracleMethod.Items.AddRange(new object[] { "TNSNames (Recomendado)", "Host/Porta/Serviço" });
        _oracleMethod.SelectedIndex = 0;
        // The connection method also decides which rows appear, so it triggers the same rebuild as
        // the system combo.
        _oracleMethod.SelectedIndexChanged += (_, _) => UpdateDbPanels();
        _dbTnsAdmin = new TextBox { Width = 360, PlaceholderText = "Caminho TNS_ADMIN" };
        _dbTnsNames = new TextBox { Width = 220, PlaceholderText = "Nome do TNS, se a lista estiver vazia" };
        _dbTnsList = new CheckedListBox { Width = 460, Height = 150, CheckOnClick = true, IntegralHeight = false };
        // ItemCheck fires before the item's checked state actually changes, so the button update
        // is deferred with BeginInvoke; otherwise AllTnsChecked would read the old state and the
        // button label would lag one click behind.
        _dbTnsList.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateMarkAllTnsButton));
        _btnDetectTns = MakeButton("Detectar TNS", ButtonKind.Secondary);
        _btnDetectTns.Click += async (_, _) => await DetectTnsAsync();
        _btnRefreshTns = MakeButton("Listar bancos", ButtonKind.Secondary);
        _btnRefreshTns.Click += async (_, _) => await LoadTnsEntriesAsync();
        _btnMarkAllTns = MakeButton("Marcar todos", ButtonKind.Secondary);
        // The button toggles: when every entry is already checked it unchecks them all, otherwise
        // it checks them all.
        _btnMarkAllTns.Click += (_, _) => SetAllTnsChecked(!AllTnsChecked());
        _btnAddAllTns = MakeButton("Adicionar bancos marcados", ButtonKind.Success);
        // The checked names are captured at click time, so the batch works on a snapshot of the
        // checklist rather than on live items.
        _btnAddAllTns.Click += async (_, _) => await AddMarkedTnsDatabasesAsync(GetCheckedTnsNames());
        _tnsHint = new Label
        {
            Dock = DockStyle.Top,
            Height = 22,
            ForeColor = Theme.Success,
            Font = Theme.Small,
            AutoEllipsis = true,
        };
        // The panel starts hidden and stays empty until UpdateDbPanels fills it; AutoSize with
        // GrowAndShrink lets it collapse or grow with each rebuild.
        _panelDbDetails = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Visible = false, BackColor = Theme.Card };

        var btnSave = MakeButton("Adicionar / Atualizar", ButtonKind.Primary);
        btnSave.Click += async (_, _) => await SaveDatabaseAsync();
        var btnClearForm = MakeButton("Cancelar edição", ButtonKind.Secondary);
        btnClearForm.Click += (_, _) => ResetDbForm();

        // Abas: cada etapa (conectar / sistemas configurados) fica em sua própria aba,
        // com apenas uma visível por vez para não amontoar a tela inicial.
        _dbTabs = new TabStrip();
        _dbTabs.AddTab("Conectar sistema");
        _dbTabs.AddTab("Sistemas configurados");
        add(_dbTabs);
        add(new Spacer(14));

        // Só os campos comuns ficam aqui; as opções do sistema escolhido entram embaixo deles.
        var formCard = new CardPanel("Conectar sistema", "Escolha o sistema e preencha os dados de conexão. A conexão é testada antes de salvar.")
            .Stack(commonGrid, _panelDbDetails, ButtonRow(btnSave, btnClearForm));

        add(formCard);

        _dbList = new ListView { Dock = DockStyle.Top, Height = 260, View = View.Details, FullRowSelect = true };
        _dbList.Columns.Add("Nome", 280);
        _dbList.Columns.Add("Tipo", 100);
        _dbList.Columns.Add("Host / TNS", 240);
        _dbList.Columns.Add("Porta", 80);
        Theme.StyleList(_dbList);
        _dbList.DoubleClick += (_, _) => EditSelectedDb();

        var btnTestDb = MakeButton("Testar conexão", ButtonKind.Success);
        btnTestDb.Click += async (_, _) => await TestSelectedDbAsync();
        var btnEditDb = MakeButton("Editar", ButtonKind.Secondary);
        btnEditDb.Click += (_, _) => EditSelectedDb();
        var btnDeleteDb = MakeButton("Excluir", ButtonKind.Danger);
        btnDeleteDb.Click += async (_, _) => await DeleteSelectedDbAsync();

        var listCard = new CardPanel("Sistemas configurados", "Selecione um sistema para testar, editar ou excluir (duplo clique edita).")
            .Stack(Bordered(_dbList), ButtonRow(btnTestDb, btnEditDb, btnDeleteDb));

        add(listCard);

        // Estado inicial: mostra apenas a aba de conexão.
        listCard.Visible = false;
        _dbTabs.SelectedIndexChanged += (_, _) =>
        {
            formCard.Visible = _dbTabs.SelectedIndex == 0;
            listCard.Visible = _dbTabs.SelectedIndex == 1;
        };
        return root;
    }

    private static Control Bordered(Control inner)
    {
        // The one-pixel padding on every side exposes the border-coloured background as a frame,
        // so the panel is two pixels taller than the inner control (e.g. the 260-pixel list
        // becomes 262).
        var border = new Panel { Dock = DockStyle.Top, Height = inner.Height + 2, Padding = new Padding(1), BackColor = Theme.Border };
        inner.Dock = DockStyle.Fill;
        border.Controls.Add(inner);
        return border;
    }

    private static bool FillsSpace(Control control) =>
        control is ListBox || (control is TextBox textBox && textBox.Multiline);

    private static Control Labeled(string label, Control control, int? minHeight = null)
    {
        var framed = Theme.Frame(control);
        var wrap = new Panel { Dock = DockStyle.Top, Padding = new Padding(0, 0, GridGutter, 12), AutoSize = false };
        var caption = new Label { Text = label, Dock = DockStyle.Top, Height = 24, Font = Theme.Label, ForeColor = Theme.Text };
        // Controls that fill space get a fixed wrapper height, either minHeight or at least 90
        // pixels; a 150-pixel list box, for example, yields max(90, 190) = 190.
        if (FillsSpace(control))
        {
            framed.Dock = DockStyle.Fill;
            wrap.Height = minHeight ?? Math.Max(90, control.Height + 40);
        }
        else
        {
            framed.Dock = DockStyle.Top;
            // A single-line field sums caption, frame and vertical padding; a 30-pixel frame gives
            // 24 + 30 + 12 = 66.
            wrap.Height = caption.Height + framed.Height + wrap.Padding.Vertical;
        }
        // The frame is added before the caption because docked controls with a higher z-order
        // index are laid out first, which places the caption above the field.
        wrap.Controls.Add(framed);
        wrap.Controls.Add(caption);
        return wrap;
    }

    /// <summary>
    /// Receita de layout do grid: a linha de campos é uma TableLayoutPanel de 4 colunas,
    /// com cada campo ocupando N colunas. Os rótulos vão ACIMA dos campos.
    /// </summary>
    private static TableLayoutPanel GridRow(params (Control Control, int Span)[] cells)
    {
        var grid = new TableLayoutPanel
        {
            ColumnCount = 4,
            RowCount = 1,
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Margin = Padding.Empty,
        };
        // All four columns are 25% wide, so a span of 2 takes half the row whatever the form's
        // width.
        for (var i = 0; i < 4; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
        var col = 0;
        foreach (var (control, span) in cells)
        {
            control.Margin = Padding.Empty;
            control.Dock = DockStyle.Fill;
            grid.Controls.Add(control, col, 0);
            grid.SetColumnSpan(control, span);
            // Columns are assigned left to right by accumulating spans; spans of (1, 2) put the
            // first cell in column 0 and the second in columns 1 to 2. Callers keep the total at
            // or below 4.
            col += span;
        }
        return grid;
    }

    // Célula empilhada: rótulo em cima do campo, com uma altura-alvo uniforme
    // para todos os campos ficarem alinhados.
    private static Control GridField(string label, Control control)
    {
        var wrap = new Panel { Height = 70, Padding = new Padding(0, 0, GridGutter, 14) };
        var caption = new Label { Text = label, Dock = DockStyle.Top, Height = 24, Font = Theme.Label, ForeColor = Theme.Text };
        var box = new Panel { Dock = DockStyle.Top, Height = GridFieldHeight };
        var framed = Theme.Frame(control);
        framed.Dock = DockStyle.None;
        box.Controls.Add(framed);
        // The framed control keeps its own height and is centred vertically in the fixed-height
        // box on every layout pass; for example, a 24-pixel frame in a 32-pixel box sits at y = 4.
        // Its width always follows the box.
        box.Layout += (_, _) => framed.SetBounds(0, (box.Height - framed.Height) / 2, box.Width, framed.Height);
        wrap.Controls.Add(box);
        wrap.Controls.Add(caption);
        return wrap;
    }

    // Alinha botões na base da linha do grid: o padding-top fixa o fim dos botões
    // no fim dos campos ao lado.
    private static Control GridButtons(params Control[] buttons)
    {
        var flow = new FlowLayoutPanel
        {
            WrapContents = false,
            Padding = new Padding(0, 22, 0, 0), // 24 (rótulo) + 32 (caixa) - 24 (botões) - 10 (respiro)
            Height = 70,
        };
        // Only a right margin is set, so the buttons sit flush with the top padding that aligns
        // them with the neighbouring fields.
        foreach (var btn in buttons) btn.Margin = new Padding(0, 0, 8, 0);
        flow.Controls.AddRange(buttons);
        return flow;
    }

    private Control WrapTnsList()
    {
        // Painel: rótulo sobre a lista (na sua moldura).
        var frame = Theme.Frame(_dbTnsList);
        // The wrapper height is the 24-pixel label plus the frame plus 8 pixels, which matches the
        // bottom padding so the list keeps its full height when docked to fill.
        var wrap = new Panel { Height = 24 + frame.Height + 8, Padding = new Padding(0, 0, GridGutter, 8) };
        var label = new Label { Text = "Bancos no tnsnames.ora", Dock = DockStyle.Top, Height = 24, Font = Theme.Label, ForeColor = Theme.Text };
        frame.Dock = DockStyle.Fill;
        wrap.Controls.Add(frame);
        wrap.Controls.Add(label);
        return wrap;
    }

    private static Control WrapField(string label, Control control)
    {
        var framed = Theme.Frame(control);
        var stack = new Panel
        {
            Width = Math.Max(framed.Width + 4, 180),
            Margin = new Padding(4, 4, 12, 4),
        };
        var caption = new Label { Text = label, Dock = DockStyle.Top, Height = 24, Font = Theme.Label };
        framed.Dock = DockStyle.Top;
        // Text boxes are forced to the shared grid field height so they line up with fields built
        // by GridField.
        if (control is TextBox) framed.Height = GridFieldHeight;
        stack.Height = caption.Height + framed.Height + 6;
        stack.Controls.Add(framed);
        stack.Controls.Add(caption);
        return stack;
    }

    private void UpdateDbPanels()
    {
        // The system is identified by the displayed combo text, so renaming an item there changes
        // which branch runs; the blank item matches neither type and hides the panel.
        var isOracle = _dbType.SelectedItem?.ToString() == "Arius";
        var isPostgres = _dbType.SelectedItem?.ToString() == "VR";
        _panelDbDetails.Visible = isOracle || isPostgres;
        _panelDbDetails.SuspendLayout();
        // The long-lived field controls must be detached before the old wrappers are disposed,
        // because disposing a parent also disposes its children and would destroy the controls
        // that are reused below.
        DetachDbFields();
        foreach (var old in _panelDbDetails.Controls.Cast<Control>().ToList()) old.Dispose(); // painéis e rótulos da montagem anterior
        _panelDbDetails.Controls.Clear();
        var fields = new List<Control>();
        if (isOracle)
        {
            fields.Add(GridRow(
                (GridField("Método de conexão", _oracleMethod), 1),
                (GridField("Usuário", _dbUsername), 1),
                (GridField("Senha", _dbPassword), 1)));
            // Index 0 is the TNS method; it shows the TNS_ADMIN path, the detection buttons and
            // the checklist instead of host, port and service.
            if (_oracleMethod.SelectedIndex == 0)
            {
                fields.Add(GridRow(
                    (GridField("TNS_ADMIN", _dbTnsAdmin), 2),
                    (GridButtons(_btnDetectTns, _btnRefreshTns), 2)));
                fields.Add(_tnsHint);
                fields.Add(GridRow((WrapTnsList(), 4)));
                var tnsActions = ButtonRow(_btnMarkAllTns, _btnAddAllTns);
                // The extra bottom padding keeps the action buttons away from the optional
                // fallback row that may follow.
                tnsActions.Padding = new Padding(0, 0, 0, 14);
                foreach (Control c in tnsActions.Controls) c.Margin = new Padding(0, 0, 8, 0);
                fields.Add(tnsActions);
                // The free-text TNS name field is a fallback that appears only while the checklist
                // is empty, so the user can still type a name when nothing was listed.
                if (_dbTnsList.Items.Count == 0)
                    fields.Add(GridRow((GridField("TNSNames", _dbTnsNames), 2)));
            }
            else
            {
                fields.Add(GridRow(
                    (GridField("Host", _dbHost), 2),
                    (GridField("Porta", _dbPort), 1),
                    (GridField("Serviço/SID", _dbDatabase), 1)));
            }
            // Defaults and automatic TNS scanning apply only to new entries, so editing a saved
            // configuration never overwrites what was loaded into the form.
            if (!_editingDb)
            {
                if (string.IsNullOrWhiteSpace(_dbUsername.Text)) _dbUsername.Text = "proreg";
                if (string.IsNullOrWhiteSpace(_dbPassword.Text)) _dbPassword.Text = "<senha-padrao>";

                // Ao selecionar Arius com modo TNS, já aciona a varredura do TNS_ADMIN e do tnsnames.ora.
                if (_oracleMethod.SelectedIndex == 0)
                {
                    // With no path yet, detection runs and chains into listing; with a path but an
                    // empty list, only listing runs. The tasks are not awaited, so the panel
                    // finishes rebuilding first and is updated again when they complete.
                    if (string.IsNullOrWhiteSpace(_dbTnsAdmin.Text))
                        _ = DetectTnsAsync();
                    else if (_dbTnsList.Items.Count == 0 && !string.IsNullOrWhiteSpace(_dbTnsAdmin.Text))
                        _ = LoadTnsEntriesAsync();
                }
            }
        }
        else if (isPostgres)
        {
            fields.Add(GridRow(
                (GridField("Host", _dbHost), 2),
                (GridField("Porta", _dbPort), 1),
                (GridField("Sistema/Banco", _dbDatabase), 1)));
            fields.Add(GridRow(
                (GridField("Usuário", _dbUsername), 1),
                (GridField("Senha", _dbPassword), 1),
                (GridField("SSL Mode", _dbSsl), 1)));
            // The port defaults to 5432, the standard PostgreSQL port, but only when the field is
            // blank, so a port the user typed survives switching back and forth.
            if (string.IsNullOrWhiteSpace(_dbPort.Text)) _dbPort.Text = "5432";
        }
        foreach (var field in fields)
        {
            field.Dock = DockStyle.Top;
            _panelDbDetails.Controls.Add(field);
            // Docked controls are laid out in reverse z-order, so bringing each new field to the
            // front keeps the rows stacked top to bottom in the order they were added to the list.
            field.BringToFront();
        }

        _panelDbDetails.ResumeLayout(performLayout: true);
    }

    private void DetachDbFields()
    {
        foreach (Control control in new Control[]
                 {
                     _oracleMethod,
                     _dbTnsAdmin,
                     _dbTnsNames,
                     _dbTnsList,
                     _btnDetectTns,
                     _btnRefreshTns,
                     _btnMarkAllTns,
                     _btnAddAllTns,
                     _tnsHint,
                     _dbHost,
                     _dbPort,
                     _dbDatabase,
                     _dbUsername,
                     _dbPassword,
                     _dbSsl,
                 })
        {
            // Removing a control from its current parent lets it be added to a new grid cell on
            // the next rebuild; a control with no parent is skipped.
            control.Parent?.Controls.Remove(control);
        }
    }

    private DatabaseConfig BuildDbFromForm()
    {
        var isOracle = _dbType.SelectedItem?.ToString() == "Arius";
        // Any selection other than the Oracle one maps to the postgresql type, and the Id stays
        // empty unless an existing entry is being edited.
        var db = new DatabaseConfig
        {
            Id = _editingDb ? _editingDbId : "",
            Type = isOracle ? "oracle" : "postgresql",
            Description = _dbDescription.Text.Trim(),
            Username = _dbUsername.Text.Trim(),
            Password = _dbPassword.Text,
            SslMode = _dbSsl.SelectedItem?.ToString() ?? "disable",
            Host = _dbHost.Text.Trim(),
            Port = _dbPort.Text.Trim(),
            Database = _dbDatabase.Text.Trim(),
            TnsNames = _dbTnsNames.Text.Trim(),
            TnsAdminPath = _dbTnsAdmin.Text.Trim()
        };
        // In TNS mode, host, port and database are cleared so the saved configuration identifies
        // its target only by TNS name and TNS_ADMIN path, even if those boxes still hold text from
        // the other method.
        if (isOracle && _oracleMethod.SelectedIndex == 0)
        {
            db.Host = "";
            db.Port = "";
            db.Database = "";
        }

        return db;
    }

    private async Task DetectTnsAsync()
    {
        // Without an API client, detection does nothing and the hint text is left unchanged.
        if (_api == null) return;
        try
        {
            var detected = await _api.DetectTnsAdminAsync();
            if (!string.IsNullOrWhiteSpace(detected.Path))
            {
                _dbTnsAdmin.Text = detected.Path;
                _tnsHint.ForeColor = Theme.Success;
                _tnsHint.Text = "TNS_ADMIN detectado automaticamente.";
                // A detected path immediately triggers listing, so a single click both fills
                // TNS_ADMIN and populates the checklist.
                await LoadTnsEntriesAsync();
            }
            else
            {
                _tnsHint.ForeColor = Theme.Danger;
                // The error text from the API is shown when there is one; otherwise a generic
                // message is used.
                _tnsHint.Text = detected.Error.Length > 0 ? detected.Error : "Não foi possível detectar o TNS_ADMIN.";
            }
        }
        catch (Exception e)
        {
            _tnsHint.ForeColor = Theme.Danger;
            _tnsHint.Text = e.Message;
        }
    }

    private async Task LoadTnsEntriesAsync(string? selectName = null)
    {
        // Both guards return before the checklist is cleared, so a missing client or empty path
        // leaves the previous entries in place.
        if (_api == null) return;
        if (string.IsNullOrWhiteSpace(_dbTnsAdmin.Text))
        {
            _tnsHint.ForeColor = Theme.Danger;
            _tnsHint.Text = "Informe o caminho do TNS_ADMIN antes de listar os bancos.";
            return;
        }

        try
        {
            var entries = await _api.ListTnsEntriesAsync(_dbTnsAdmin.Text.Trim());
            // An explicit selectName takes precedence over the typed fallback name when choosing
            // which entries start checked.
            var preferred = selectName ?? _dbTnsNames.Text.Trim();
            var hasPreferred = !string.IsNullOrWhiteSpace(preferred);
            _dbTnsList.Items.Clear();
            foreach (var entry in entries)
            {
                // With no preferred name every entry starts checked; otherwise only entries
                // matching it, ignoring case, are checked. With preferred "prod" and entries PROD
                // and TEST, only PROD is checked.
                var isChecked = !hasPreferred
                                || entry.Name.Equals(preferred, StringComparison.OrdinalIgnoreCase);
                _dbTnsList.Items.Add(entry, isChecked);
            }
            // The items were added with their check state set directly, so the toggle button label
            // is synced here explicitly.
            UpdateMarkAllTnsButton();

            if (entries.Count == 0)
            {
                _tnsHint.ForeColor = Theme.Danger;
                _tnsHint.Text = "Nenhum banco encontrado no tnsnames.ora.";
            }
            else
            {
                _tnsHint.ForeColor = Theme.Success;
                _tnsHint.Text = $"{entries.Count} banco(s) no tnsnames.ora. Marque os que deseja adicionar.";
            }

            // Ao popular após um Detectar TNS, a grade precisa recalcular o layout
            // (antes mostrava o fallback "TNSNames" vazio e, no 1º clique do botão
            // marcar/desmarcar, os dois campos apareciam duplicados por cima da grade).
            if (_dbTnsList.Items.Count > 0 && _dbTnsNames.Parent is not null)
            {
                UpdateDbPanels();
            }
        }
        catch (Exception e)
        {
            _tnsHint.ForeColor = Theme.Danger;
            _tnsHint.Text = e.Message;
        }
    }

    private List<string> GetCheckedTnsNames()
    {
        var names = new List<string>();
        for (var i = 0; i < _dbTnsList.Items.Count; i++)
        {
            if (!_dbTnsList.GetItemChecked(i)) continue;
            // Only items that are TnsEntry objects contribute names; anything else in the list is
            // ignored.
            if (_dbTnsList.Items[i] is TnsEntry entry) names.Add(entry.Name);
        }

        return names;
    }

    private void SetAllTnsChecked(bool check)
    {
        for (var i = 0; i < _dbTnsList.Items.Count; i++)
            _dbTnsList.SetItemChecked(i, check);
        UpdateMarkAllTnsButton();
    }

    private bool AllTnsChecked() =>
        _dbTnsList.Items.Count > 0 && _dbTnsList.CheckedItems.Count == _dbTnsList.Items.Count;

    private void UpdateMarkAllTnsButton()
    {
        var text = AllTnsChecked() ? "Desmarcar todos" : "Marcar todos";
        // The text is only assigned when it differs, which avoids needless repaints on every check
        // change.
        if (_btnMarkAllTns.Text != text) _btnMarkAllTns.Text = text;
    }

    private async Task AddMarkedTnsDatabasesAsync(List<string> names)
    {
        if (_api == null) return;
        // Each check fails fast with a message before any network call, so nothing is partly added
        // when input is missing.
        if (names.Count == 0)
        {
            ShowMessage("Marque ao menos um banco do tnsnames.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(_dbTnsAdmin.Text))
        {
            ShowMessage("Informe o caminho do TNS_ADMIN.", false);
            return;
        }

        if (string.IsNullOrWhiteSpace(_dbUsername.Text) || string.IsNullOrWhiteSpace(_dbPassword.Text))
        {
            ShowMessage("Informe usuário e senha antes de adicionar os bancos.", false);
            return;
        }

        var added = 0;
        var skipped = 0;
        var failed = 0;
        var errors = new List<string>();

        foreach (var name in names)
        {
            // A name is skipped when any configuration already has the same TNS name, ignoring
            // case; the comparison uses _databases as it stood before this batch.
            if (_databases.Any(d => d.TnsNames.Equals(name, StringComparison.OrdinalIgnoreCase)))
            {
                skipped++;
                continue;
            }

            // Every new entry shares the form's user, password and TNS_ADMIN path, and its
            // description defaults to the TNS name itself.
            var cfg = new DatabaseConfig
            {
                Type = "oracle",
                Description = name,
                Username = _dbUsername.Text.Trim(),
                Password = _dbPassword.Text,
                TnsNames = name,
                TnsAdminPath = _dbTnsAdmin.Text.Trim()
            };

            try
            {
                // Each entry is tested before creation; a failed test counts as a failure and
                // nothing is created for that name.
                var test = await _api.TestDatabaseAsync("new", cfg);
                if (!test.Success)
                {
                    failed++;
                    errors.Add($"{name}: {(test.Error.Length > 0 ? test.Error : "falha na conexão")}");
                    continue;
                }

                await _api.CreateDatabaseAsync(cfg);
                added++;
            }
            catch (Exception e)
            {
                failed++;
                errors.Add($"{name}: {e.Message}");
            }
        }

        // The configured list is reloaded once, after the whole batch, instead of after each
        // addition.
        await LoadSistemaAsync();

        var summary = $"{added} banco(s) adicionado(s)";
        if (skipped > 0) summary += $", {skipped} já existente(s)";
        if (failed > 0) summary += $", {failed} com falha";
        // At most the first three errors are appended, joined by " | ", which keeps the message
        // short when many entries fail.
        if (errors.Count > 0) summary += ". " + string.Join(" | ", errors.Take(3));
        // The message counts as a success when nothing failed or at least one entry was added; 2
        // added and 1 failed is therefore still shown as a success, with the failure listed in the
        // text.
        ShowMessage(summary + ".", failed == 0 || added > 0);
    }
}
