/*
 * Builds the two panes of the query tab. The list pane has a run bar (database dropdown, run and
 * cancel-queue buttons, progress bar and status) above a checkable query list. The form pane edits
 * one query, including its schedule. Checked queries live in _checkedQueryIds, apart from the
 * ListView's row selection; the select-all toggle and the list's check callback change that set,
 * and the selection info label is refreshed after each change. Every schedule control refreshes
 * the cron preview, and the frequency combo also picks which schedule sub-panel is shown.
 * CurrentFrequencyKey turns the combo index into a key string.
 */
using DorleRel.Desktop.Models;
using DorleRel.Desktop.Services;

namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    // -------------------------------------------------------------------------
    // Consultas - lista e formulário
    // -------------------------------------------------------------------------

    #region Métodos
    private Control BuildQueryListPane()
    {
        // Execução imediata, no topo (alimentada pela seleção de bancos).
        _qRunDatabases = new CheckDropDown
        {
            Width = 320,
            Placeholder = "Selecione um ou mais bancos...",
            Margin = new Padding(0, 5, 8, 0)
        };
        _btnRunQueue = MakeButton("Executar marcadas", ButtonKind.Success);
        _btnRunQueue.Click += async (_, _) => await RunQueueAsync();
        _btnCancelQueue = MakeButton("Cancelar fila", ButtonKind.Secondary);
        _btnCancelQueue.Visible = false;
        // Cancelling only signals the token. The queue stops after the running execution, and the
        // button is disabled until then.
        _btnCancelQueue.Click += (_, _) =>
        {
            _queueCts?.Cancel();
            _btnCancelQueue.Enabled = false;
            _queueStatus.Text = "Cancelando: a fila para após a execução atual...";
        };
        var runLabel = new Label
        {
            Text = "Executar no(s) banco(s):", AutoSize = true, Font = Theme.Label,
            Margin = new Padding(0, 13, 8, 0)
        };
        var runBar = ButtonRow(runLabel, _qRunDatabases, _btnRunQueue, _btnCancelQueue);
        runBar.Padding = new Padding(0);
        _queueProgress = new ProgressBar { Height = 6, Style = ProgressBarStyle.Continuous, Visible = false };
        _queueStatus = new Label { Height = 26, ForeColor = Theme.Muted, Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft };

        _qSelectAll = new CheckToggle("Selecionar todas") { Dock = DockStyle.Left };
        // The set is cleared first. Only State true adds the Id of every current query, so false
        // or null leaves nothing checked. Invalidate repaints the check marks.
        _qSelectAll.Toggled += (_, _) =>
        {
            _checkedQueryIds.Clear();
            if (_qSelectAll.State == true)
                foreach (var q in _queries)
                    _checkedQueryIds.Add(q.Id);
            // The list is repainted because the check marks are drawn from _checkedQueryIds.
            _qList.Invalidate();
            UpdateSelectionInfo();
        };
        _qSelectionInfo = new Label
        {
            Dock = DockStyle.Left, AutoSize = false, Width = 260, ForeColor = Theme.Muted,
            Font = Theme.Small, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(12, 0, 0, 0)
        };

        var btnEdit = MakeButton("Editar", ButtonKind.Secondary);
        btnEdit.Click += (_, _) => EditSelectedQuery();

        _btnDeleteQuery = MakeButton("Excluir", ButtonKind.Danger);
        _btnDeleteQuery.Click += async (_, _) => await DeleteSelectedQueryAsync();

        // Right-to-left flow places the Delete button, added first, at the right edge.
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, FlowDirection = FlowDirection.RightToLeft
        };
        actions.Controls.Add(_btnDeleteQuery);
        actions.Controls.Add(btnEdit);

        var selectBar = new Panel { Height = 46, Padding = new Padding(0, 4, 0, 4) };
        selectBar.Controls.Add(_qSelectionInfo);
        selectBar.Controls.Add(_qSelectAll);
        selectBar.Controls.Add(actions);     // da direita para o centro

        _qList = new ListView { View = View.Details, FullRowSelect = true, HideSelection = false };
        _qList.Columns.Add("Nome", 250);
        _qList.Columns.Add("Agenda", 120);
        _qList.Columns.Add("Status", 105);
        _qList.Columns.Add("Execução", 130);
        _qList.Columns.Add("SQL", 420);
        // The arguments are the cell colour function, the test for whether a row is checked, and
        // the callback run when a row's check is clicked.
        Theme.StyleList(
            _qList,
            QueryCellColor,
            item => item.Tag is QueryConfig q && _checkedQueryIds.Contains(q.Id),
            item =>
            {
                if (item.Tag is not QueryConfig q)
                    return;
                // Toggles the Id: Remove returns false when the Id is absent, and then it is
                // added.
                if (!_checkedQueryIds.Remove(q.Id))
                    _checkedQueryIds.Add(q.Id);
                UpdateSelectionInfo();
            });
        _qList.MouseDoubleClick += (_, e) =>
        {
            // e.X is in list client pixels, and the first 42 pixels are the check column.
            if (e.X > 42) // coluna Selecionar = só clique simples
                EditSelectedQuery();
        };

        var card = new CardPanel("Consultas configuradas",
            "Marque as consultas e os bancos e clique em Executar marcadas: elas rodam uma de cada vez, em fila.")
        { AutoSize = false, Dock = DockStyle.Fill };
        card.Stack(runBar, _queueProgress, _queueStatus, new Panel { Height = 1, BackColor = Theme.Border }, selectBar);
        var listHost = Bordered(_qList);
        card.Controls.Add(listHost);
        listHost.Dock = DockStyle.Fill; // por último: preenche o restante
        listHost.BringToFront();
        return card;
    }

    private Panel BuildQueryFormPane()
    {
        var scroll = new Panel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            BackColor = Theme.Surface,
            Padding = new Padding(0, 0, 4, 0)
        };

        _qName = new TextBox();
        _qDescription = new TextBox();
        _qSystem = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        // The call's result is not awaited, so the empresas load while the combo change finishes.
        _qSystem.SelectedIndexChanged += (_, _) => LoadEmpresasForSystemAsync();

        _qEmpresas = new CheckedListBox { Height = 110, CheckOnClick = true, IntegralHeight = false, MultiColumn = true, ColumnWidth = 520 }; // multicoluna: várias visíveis ao mesmo tempo
        _qEmpresasHint = new Label { Height = 22, ForeColor = Theme.Muted, Font = Theme.Small };

        _qSql = new TextBox { Height = 260, Multiline = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, AcceptsTab = true, Font = Theme.Mono };

        _qFrequency = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        // The item order fixes the indices 0 to 3 that UpdateSchedulePanels and
        // CurrentFrequencyKey depend on.
        _qFrequency.Items.AddRange(new object[] { "Diariamente", "Semanalmente", "Mensalmente", "A cada X minutos/horas" });
        _qFrequency.SelectedIndexChanged += (_, _) => { UpdateSchedulePanels(); UpdateCronPreview(); };

        // Today's date has a midnight time, so the time picker starts at 00:00.
        _qTime = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Width = 120, Value = DateTime.Today };
        _qDayOfMonth = new NumericUpDown { Minimum = 1, Maximum = 31, Value = 1, Width = 80 };
        // The interval runs from 1 to 1440, which is one day when the unit is minutes.
        _qInterval = new NumericUpDown { Minimum = 1, Maximum = 1440, Value = 5, Width = 80 };
        _qIntervalUnit = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        _qIntervalUnit.Items.AddRange(new object[] { "Minutos", "Horas" });
        _qIntervalUnit.SelectedIndex = 0;
        _qDays = new CheckedListBox { Width = 434, Height = 24, MultiColumn = true, ColumnWidth = 62, CheckOnClick = true, IntegralHeight = false };
        // Index 0 is Sunday and index 6 is Saturday, in checked-list order.
        foreach (var d in new[] { "Dom", "Seg", "Ter", "Qua", "Qui", "Sex", "Sáb" })
            _qDays.Items.Add(d);

        _qTime.ValueChanged += (_, _) => UpdateCronPreview();
        _qDayOfMonth.ValueChanged += (_, _) => UpdateCronPreview();
        _qInterval.ValueChanged += (_, _) => UpdateCronPreview();
        _qIntervalUnit.SelectedIndexChanged += (_, _) => UpdateCronPreview();
        // ItemCheck fires before the check state changes, so the preview is queued with
        // BeginInvoke and reads the new state.
        _qDays.ItemCheck += (_, _) => BeginInvoke(new Action(UpdateCronPreview));

        _panelTime = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _panelTime.Controls.Add(WrapField("Horário", _qTime));

        _panelWeekly = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Visible = false, Margin = Padding.Empty };
        _panelWeekly.Controls.Add(WrapField("Dias da semana", _qDays));

        _panelMonthly = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Visible = false, Margin = Padding.Empty };
        _panelMonthly.Controls.Add(WrapField("Dia do mês", _qDayOfMonth));

        _panelInterval = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Visible = false, Margin = Padding.Empty };
        _panelInterval.Controls.Add(WrapField("Intervalo", _qInterval));
        _panelInterval.Controls.Add(WrapField("Unidade", _qIntervalUnit));

        var scheduleRow = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Margin = Padding.Empty
        };
        scheduleRow.Controls.Add(WrapField("Frequência", _qFrequency));
        scheduleRow.Controls.AddRange(new Control[] { _panelTime, _panelWeekly, _panelMonthly, _panelInterval });

        _qCronPreview = new Label
        {
            AutoSize = false, Height = 34, Padding = new Padding(12, 0, 12, 0),
            TextAlign = ContentAlignment.MiddleLeft, BackColor = Theme.BrandSoft, ForeColor = Brand, Font = Theme.Label
        };

        _qWebhook = new TextBox { PlaceholderText = "https://..." };
        _qEnabled = new CheckBox { Text = "Consulta habilitada", Checked = true, Height = 34, Padding = new Padding(0, 6, 0, 0) };

        var btnSave = MakeButton("Salvar consulta", ButtonKind.Primary);
        btnSave.Click += async (_, _) => await SaveQueryAsync();

        var btnTest = MakeButton("Testar SQL", ButtonKind.Success);
        btnTest.Click += async (_, _) => await PreviewQueryAsync();

        var btnReset = MakeButton("Limpar / nova", ButtonKind.Secondary);
        btnReset.Click += (_, _) => ResetQueryForm();

        var tableQ = new TableLayoutPanel { ColumnCount = 3, Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
        tableQ.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 34));
        tableQ.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        tableQ.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33));
        tableQ.Controls.Add(Labeled("Nome da consulta", _qName), 0, 0);
        tableQ.Controls.Add(Labeled("Descrição", _qDescription), 1, 0);
        tableQ.Controls.Add(Labeled("Sistema", _qSystem), 2, 0);

        var wrapEmpresas = Labeled("Empresas (opcional)", _qEmpresas, 140);
        wrapEmpresas.Padding = new Padding(0, 0, GridGutter, 0);

        var scheduleTitle = new Label { Text = "Agendamento", Font = Theme.Label, Height = 26, ForeColor = Theme.Text };
        var scheduleHost = new Panel { Height = 72 }; // dobra em duas linhas se a janela estreita
        scheduleHost.Controls.Add(scheduleRow);
        // The host grows or shrinks with the schedule row, plus a 4-pixel margin, when the row
        // wraps.
        scheduleRow.SizeChanged += (_, _) => scheduleHost.Height = scheduleRow.Height + 4;

        _qFormCard = new CardPanel("Nova consulta", "Preencha os campos e salve. Use Testar SQL para validar a consulta antes.");
        _qFormCard.Stack(
            tableQ,
            wrapEmpresas,
            _qEmpresasHint,
            new Spacer(8),
            Labeled("Consulta SQL", _qSql, 300),
            scheduleTitle,
            scheduleHost,
            _qCronPreview,
            new Spacer(12),
            Labeled("Webhook URL (opcional)", _qWebhook),
            _qEnabled,
            ButtonRow(btnSave, btnTest, btnReset));

        scroll.Controls.Add(_qFormCard);
        return scroll;
    }

    /// <summary>
    /// Prefix checks run in order and are ordinal, so case matters. For example, "OK" followed by
    /// any text gives Success, while "Na fila" and "Cancelada" must match exactly. Any other text
    /// goes to Theme.StatusColor.
    /// </summary>
    private static Color? QueryCellColor(string text)
    {
        if (text.StartsWith("OK", StringComparison.Ordinal))
            return Theme.Success;
        if (text.StartsWith("Erro", StringComparison.Ordinal))
            return Theme.Danger;
        if (text.StartsWith("Executando", StringComparison.Ordinal))
            return Theme.Brand;
        if (text is "Na fila" or "Cancelada")
            return Theme.Muted;
        return Theme.StatusColor(text);
    }

    private void UpdateSchedulePanels()
    {
        var idx = _qFrequency.SelectedIndex;
        // The time field is shown for daily, weekly and monthly. An index of -1 (nothing selected)
        // hides every sub-panel.
        _panelTime.Visible = idx is 0 or 1 or 2;
        _panelWeekly.Visible = idx == 1;
        _panelMonthly.Visible = idx == 2;
        _panelInterval.Visible = idx == 3;
    }

    /// <summary>
    /// Any index other than 1 to 3, including 0 and -1, gives "daily".
    /// </summary>
    private string CurrentFrequencyKey() => _qFrequency.SelectedIndex switch
    {
        1 => "weekly",
        2 => "monthly",
        3 => "interval",
        _ => "daily",
    };

    #endregion
}
