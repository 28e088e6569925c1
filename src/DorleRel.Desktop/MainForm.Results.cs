/*
 * Builds the Results pane of Settings: four stat tiles over a list of past executions, a bar of
 * per-column filters above the list and a footer with a row count and a clear link.
 * RefreshResultsList rebuilds the list from _results, newest first, keeping only rows whose cell
 * texts pass MatchesResultFilters, and recomputes the tiles from all results whatever the filters
 * are. Clicking a row or pressing Enter on it calls ShowResultContentAsync, which fetches the file
 * from the service and shows it in a modal viewer. _resultFilters is indexed like the list
 * columns, so columns, filters and the cell array must keep the same order.
 */
namespace DorleRel.Desktop;

public sealed partial class MainForm
{
    // Resultados (Configuracoes)

    private Control BuildResultsPane()
    {
        var root = new Panel();

        // Each control is docked to the top and brought to front; since WinForms docks front-most
        // controls last, successive calls stack from top to bottom in call order.
        void Add(Control control)
        {
            control.Dock = DockStyle.Top;
            root.Controls.Add(control);
            control.BringToFront();
        }

        Add(Theme.SectionHint("Últimas execuções das consultas. A lista é atualizada a cada 30 segundos."));
        Add(new Spacer(6));

        _statTotal = new StatTile("Execuções", Brand);
        _statSuccess = new StatTile("Com sucesso", Theme.Success);
        _statErrors = new StatTile("Com erro", Theme.Danger);
        _statLast = new StatTile("Última execução", Theme.Text);

        var tiles = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, Height = 86, WrapContents = false, Margin = new Padding(0)
        };
        tiles.Controls.AddRange([_statTotal, _statSuccess, _statErrors, _statLast]);
        Add(tiles);

        Add(new Spacer(GridGutter));

        _resultsList = new ListView { View = View.Details, FullRowSelect = true };
        _resultsList.Columns.Add("Consulta", 200);
        _resultsList.Columns.Add("Data/Hora", 130);
        _resultsList.Columns.Add("Status", 90);
        _resultsList.Columns.Add("Linhas", 70);
        _resultsList.Columns.Add("Razão social", 240);
        _resultsList.Columns.Add("CNPJ", 130);
        _resultsList.Columns.Add("Arquivo / Erro", 380);
        Theme.StyleList(_resultsList, Theme.StatusColor);
        _resultsList.Cursor = Cursors.Hand;
        _resultsList.ShowItemToolTips = true;
        _resultsList.MouseClick += (_, e) =>
        {
            // Only left clicks on an actual row open content; the Tag is the QueryResult set when
            // the row was built, and the discarded task handles its own errors.
            if (e.Button != MouseButtons.Left || _resultsList.GetItemAt(e.X, e.Y) is not { } item) return;
            _ = ShowResultContentAsync((QueryResult)item.Tag!);
        };
        _resultsList.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || _resultsList.SelectedItems.Count == 0) return;
            _ = ShowResultContentAsync((QueryResult)_resultsList.SelectedItems[0].Tag!);
            e.Handled = true;
        };

        var filterBar = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Theme.Card };
        // One filter per column, in column order: the status column gets a combo, every other
        // column a text box.
        _resultFilters = new Control[_resultsList.Columns.Count];
        for (var i = 0; i < _resultFilters.Length; i++)
        {
            Control filter;
            if (i == ResultColStatus)
            {
                var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                combo.Items.AddRange(["Todos", "Sucesso", "Erro"]);
                combo.SelectedIndex = 0;
                combo.SelectedIndexChanged += (_, _) => RefreshResultsList();
                filter = combo;
            }
            else
            {
                var text = new TextBox { PlaceholderText = $"Buscar {_resultsList.Columns[i].Text.ToLowerInvariant()}" };
                text.TextChanged += (_, _) => RefreshResultsList();
                filter = text;
            }

            // Only the vertical position is fixed here; PositionResultFilters sets Left and Width
            // from the columns.
            filter.Top = 5;
            filterBar.Controls.Add(filter);
            _resultFilters[i] = filter;
        }

        // Resizing a column moves and resizes the filters so each stays above its column.
        _resultsList.ColumnWidthChanged += (_, _) => PositionResultFilters();
        PositionResultFilters();

        _resultsCount = new Label
        {
            Dock = DockStyle.Top, Height = 22, ForeColor = Theme.Muted, Font = Theme.Small
        };
        var clear = new LinkLabel
        {
            Text = "Limpar filtros", AutoSize = true, Dock = DockStyle.Right, LinkColor = Brand
        };
        clear.LinkClicked += (_, _) => ClearResultFilters();
        var footer = new Panel { Dock = DockStyle.Top, Height = 22 };
        footer.Controls.Add(_resultsCount);
        footer.Controls.Add(clear);
        _resultsCount.BringToFront();

        var gridCard = new CardPanel { AutoSize = false, Padding = new Padding(1) };
        var bordered = Bordered(_resultsList);
        // The bordered list is brought to front so it docks last and fills what the top-docked
        // filter bar leaves.
        bordered.Dock = DockStyle.Fill;
        bordered.Padding = Padding.Empty;
        bordered.BackColor = Theme.Card;
        gridCard.Controls.Add(bordered);
        gridCard.Controls.Add(filterBar);
        bordered.BringToFront();
        Add(footer);
        Add(gridCard);
        // Set after Add, which forced Top, so the card fills the space left below the footer.
        gridCard.Dock = DockStyle.Fill;

        return root;

        // Each filter starts at the list's left plus the widths of the columns before it, and is
        // the column width minus 6, at least 38: with widths 200, 130 and 90 the third filter sits
        // 330 from the list's left and is 84 wide.
        void PositionResultFilters()
        {
            // Returns early before the fields exist or when the columns have no width.
            if (_resultFilters == null || _resultsList == null) return;
            var totalWidth = _resultsList.Columns.Cast<ColumnHeader>().Sum(c => c.Width);
            if (totalWidth <= 0) return;
            for (var i = 0; i < _resultFilters.Length && i < _resultsList.Columns.Count; i++)
            {
                _resultFilters[i].Left = _resultsList.Left + _resultsList.Columns.Cast<ColumnHeader>().Take(i).Sum(c => c.Width);
                _resultFilters[i].Width = Math.Max(38, _resultsList.Columns[i].Width - 6);
            }
        }
    }

    private void RefreshResultsList()
    {
        // Maps each CNPJ to the description of its first company; blank values are skipped, and
        // grouping first keeps a repeated CNPJ from making ToDictionary throw.
        var razaoPorCnpj = _empresas
            .Where(e => !string.IsNullOrWhiteSpace(e.CnpjCpf))
            .GroupBy(e => e.CnpjCpf)
            .ToDictionary(g => g.Key, g => g.First().Descritivo);

        var shown = 0;
        _resultsList.BeginUpdate();
        _resultsList.Items.Clear();
        foreach (var r in _results.OrderByDescending(x => x.ExecutedAt))
        {
            // Uses the result's own company name, then the lookup by CNPJ, then an empty string.
            var razaoSocial = !string.IsNullOrWhiteSpace(r.RazaoSocial)
                ? r.RazaoSocial
                : razaoPorCnpj.GetValueOrDefault(r.Cnpj ?? "", "");
            // Cell order matches the columns and the filters; the name falls back to the query id
            // when that query is not in _queries, and the last cell holds the file path on success
            // or the error otherwise.
            var values = new[]
            {
                _queries.FirstOrDefault(q => q.Id == r.QueryId)?.Name ?? r.QueryId,
                r.ExecutedAt.ToLocalTime().ToString("g"),
                r.Success ? "Sucesso" : "Erro",
                r.RowCount.ToString(),
                razaoSocial,
                r.Cnpj ?? "",
                (r.Success ? r.FilePath : r.Error) ?? "",
            };
            // Filters test the displayed text, so a date filter matches the local "g" format
            // rather than the stored value.
            if (!MatchesResultFilters(values)) continue;

            var item = new ListViewItem(values[0])
            {
                Tag = r,
                ToolTipText = "Clique para ver o conteúdo enviado"
            };
            for (var i = 1; i < values.Length; i++) item.SubItems.Add(values[i]);
            _resultsList.Items.Add(item);
            shown++;
        }
        _resultsList.EndUpdate();

        // When every result is shown only the total appears; otherwise shown and total counts
        // appear together.
        _resultsCount.Text = shown == _results.Count
            ? $"{_results.Count:N0} execução(ões)"
            : $"Mostrando {shown:N0} de {_results.Count:N0} execução(ões)";

        // The tiles always count all results, not just the filtered rows; the last execution shows
        // a dash when there are none.
        var ok = _results.Count(r => r.Success);
        _statTotal.Value = _results.Count.ToString("N0");
        _statSuccess.Value = ok.ToString("N0");
        _statErrors.Value = (_results.Count - ok).ToString("N0");
        _statLast.Value = _results.Count == 0 ? "—" : _results.Max(r => r.ExecutedAt).ToLocalTime().ToString("dd/MM HH:mm");
    }

    /// <summary>Mantém apenas dígitos, para filtrar CNPJ tanto mascarado quanto sem máscara.</summary>
    private static string OnlyDigits(string s) => new(s.Where(char.IsDigit).ToArray());

    /// <summary>Filtros aditivos (E), um por coluna: texto contém (sem diferenciar maiúsculas) ou combo igual.</summary>
    private bool MatchesResultFilters(string[] cells)
    {
        // Checks stop at the shorter of filters and cells; a combo at index 0 or -1 and a blank
        // text box let every row pass.
        for (var i = 0; i < _resultFilters.Length && i < cells.Length; i++)
        {
            switch (_resultFilters[i])
            {
                case ComboBox combo:
                    if (combo.SelectedIndex <= 0) continue;
                    if (!string.Equals(cells[i], combo.SelectedItem?.ToString(), StringComparison.Ordinal)) return false;
                    break;
                case TextBox text when !string.IsNullOrWhiteSpace(text.Text):
                    var term = text.Text.Trim();
                    var value = cells[i];
                    // CNPJ: compara também sem a máscara, nos dois sentidos.
                    var found = value.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                                || (i == ResultColCnpj && OnlyDigits(term) is { Length: > 0 } digits
                                    && OnlyDigits(value).Contains(digits, StringComparison.Ordinal));
                    if (!found) return false;
                    break;
            }
        }
        return true;
    }

    /// <summary>Abre uma janela com o conteúdo gerado pela execução.</summary>
    private async Task ShowResultContentAsync(QueryResult r)
    {
        // _openingResult stays set from the fetch until the viewer closes, so another click or
        // Enter meanwhile does nothing. A result without a file path only shows its error, or says
        // no file was produced.
        if (_api == null || _openingResult) return;
        if (string.IsNullOrWhiteSpace(r.FilePath))
        {
            ShowMessage(string.IsNullOrWhiteSpace(r.Error) ? "Esta execução não gerou arquivo." : $"Erro: {r.Error}", false);
            return;
        }

        _openingResult = true;
        var previousCursor = Cursor;
        Cursor = Cursors.WaitCursor;
        try
        {
            var content = await _api.GetResultFileAsync(r.FilePath);
            var query = _queries.FirstOrDefault(q => q.Id == r.QueryId)?.Name ?? r.QueryId;
            var razaoSocial = !string.IsNullOrWhiteSpace(r.RazaoSocial) ? r.RazaoSocial : _empresas.FirstOrDefault(e => e.CnpjCpf == r.Cnpj)?.Descritivo ?? "";
            // The cursor is restored before the modal viewer opens, and again in finally for the
            // error path.
            Cursor = previousCursor;
            // ShowDialog blocks until the viewer closes, after which using disposes it.
            using var viewer = new ResultViewerForm(r, query, razaoSocial, content);
            viewer.ShowDialog(this);
        }
        catch (Exception ex)
        {
            ShowMessage(ex.Message, false);
        }
        finally
        {
            Cursor = previousCursor;
            _openingResult = false;
        }
    }

    private void ClearResultFilters()
    {
        // Combos go back to index 0 and text boxes are emptied; each filter that actually changes
        // triggers its own refresh through its handler, and the final call covers the case where
        // nothing changed.
        foreach (var filter in _resultFilters)
        {
            switch (filter)
            {
                case ComboBox combo:
                    combo.SelectedIndex = 0;
                    break;
                default:
                    filter.Text = "";
                    break;
            }
        }
        RefreshResultsList();
    }
}
