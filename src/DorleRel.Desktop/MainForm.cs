/*
 * Builds the desktop main window: a gradient header with a status pill, a sidebar of page buttons,
 * and a content panel that shows one page at a time. BuildUi registers pages through AddPage,
 * which keeps _pages, _nav and _pageLocked aligned by index. ShowPage switches between pages and
 * sends locked ones through UnlockAdvanced's key dialog. After the form is shown, ConnectAsync
 * creates the ApiClient for the configured port and loads only the connection page and the
 * dashboard. Queries, results, empresas and settings load once the key is accepted, and
 * ShowMessage drives a bottom banner that hides success messages after six seconds.
 */
using System.Drawing.Drawing2D;

namespace DorleRel.Desktop;

public sealed partial class MainForm : Form
{
    private string _editingDbId = "";
    private string _editingQueryId = "";
    /// <summary>
    /// Null until ConnectAsync runs, and each load method returns early while it is null. A retry
    /// disposes the previous client before replacing it.
    /// </summary>
    private ApiClient? _api;
    /// <summary>
    /// Each load method replaces these lists wholesale, and a failed empresas load resets _empresas
    /// to an empty list instead of keeping old data.
    /// </summary>
    private List<DatabaseConfig> _databases = new();
    private List<QueryConfig> _queries = new();
    private List<QueryResult> _results = new();
    private List<Empresa> _empresas = new();

    private bool _editingDb;
    private bool _editingQuery;

    // sistemas / conexões
    private ComboBox _dbType = null!;
    private TextBox _dbDescription = null!;
    private ComboBox _oracleMethod = null!;
    private TextBox _dbHost = null!;
    private TextBox _dbPort = null!;
    private TextBox _dbDatabase = null!;
    private TextBox _dbUsername = null!;
    private TextBox _dbPassword = null!;
    private ComboBox _dbSsl = null!;
    private TextBox _dbTnsNames = null!;
    private TextBox _dbTnsAdmin = null!;
    private CheckedListBox _dbTnsList = null!;
    private Button _btnRefreshTns = null!;
    private Button _btnMarkAllTns = null!;
    private Button _btnAddAllTns = null!;
    private Panel _panelDbDetails = null!;
    private ListView _dbList = null!;
    private Label _tnsHint = null!;
    private Button _btnDetectTns = null!;

    // consultas
    private TextBox _qName = null!;
    private TextBox _qDescription = null!;
    private ComboBox _qSystem = null!;
    private CheckedListBox _qEmpresas = null!;
    private TextBox _qSql = null!;
    private ComboBox _qFrequency = null!;
    private DateTimePicker _qTime = null!;
    private NumericUpDown _qDayOfMonth = null!;
    private NumericUpDown _qInterval = null!;
    private ComboBox _qIntervalUnit = null!;
    private CheckedListBox _qDays = null!;
    private TextBox _qWebhook = null!;
    private CheckBox _qEnabled = null!;
    private Label _qCronPreview = null!;
    private ListView _qList = null!;
    private CheckDropDown _qRunDatabases = null!;
    private TabStrip _cfgTabs = null!;
    private TabStrip _dbTabs = null!;
    private Control _qListPane = null!;
    private Panel _qFormPane = null!;
    private CardPanel _qFormCard = null!;
    private CheckToggle _qSelectAll = null!;
    private Label _qSelectionInfo = null!;
    private Label _qEmpresasHint = null!;
    private ModernButton _btnRunQueue = null!;
    private ModernButton _btnCancelQueue = null!;
    private ModernButton _btnDeleteQuery = null!;
    private ProgressBar _queueProgress = null!;
    private Label _queueStatus = null!;
    private CancellationTokenSource? _queueCts;
    private bool _queueRunning;
    private int _empresasVersion;
    private string? _pendingEmpresaDbId;
    private Panel _panelWeekly = null!;
    private Panel _panelMonthly = null!;
    private Panel _panelInterval = null!;
    private Panel _panelTime = null!;

    // resultados
    private ListView _resultsList = null!;
    private Label _resultsCount = null!;
    private StatTile _statTotal = null!;
    private StatTile _statSuccess = null!;
    private StatTile _statErrors = null!;
    private StatTile _statLast = null!;

    // configurações
    private ComboBox _portCombo = null!;
    private TextBox _ghUrl = null!;
    private TextBox _ghToken = null!;
    private CheckBox _ghAuto = null!;
    private NumericUpDown _ghInterval = null!;
    private Label _ghLastSync = null!;

    private const int GridGutter = 16;
    private const int GridFieldHeight = 32;
    private const int ResultColStatus = 2;
    private const int ResultColCnpj = 5;
    private bool _openingResult;
    private const int CfgPort = 0;
    private const int CfgGitHub = 1;
    private const int CfgResults = 2;
    private const int CfgQueryList = 3;
    private const int CfgQueryForm = 4;

    // painel
    private const int ChartDays = 14;
    private BarChart _pRowsChart = null!;
    private BarChart _pRunsChart = null!;
    private DonutChart _pTodayChart = null!;
    private Label _pRowsSummary = null!;
    private Label _pRunsSummary = null!;
    private Label _pTodaySummary = null!;
    private Label _pInfo = null!;
    private ModernButton _btnSync = null!;
    private ModernButton _btnCancelSync = null!;
    private ProgressBar _syncProgress = null!;
    private Label _syncStatus = null!;
    private CancellationTokenSource? _syncCts;

    // shell
    private readonly Panel _content = new() { Dock = DockStyle.Fill, BackColor = Theme.Surface };
    private readonly StatusPill _statusPill = new();
    private readonly Label _messageLabel = new();
    /// <summary>
    /// Polls results every 30,000 ms (30 s). LoadAdvancedAsync starts it only when settings load,
    /// and its tick does nothing without advanced access.
    /// </summary>
    private readonly System.Windows.Forms.Timer _resultsTimer = new() { Interval = 30000 };
    /// <summary>
    /// Hides the banner 6 s after a success message. Error messages never start it, so they stay
    /// until clicked or replaced.
    /// </summary>
    private readonly System.Windows.Forms.Timer _messageTimer = new() { Interval = 6000 };
    private Label _gear = null!;

    // advanced-page locking (flag continua como estado do desbloqueio por sessão)
    private const string AdvancedKey = "ADVANCED_KEY_PLACEHOLDER";
    /// <summary>
    /// Parallel lists indexed by page number: AddPage appends to all three together, so index i
    /// refers to the same page in each. Pages without a sidebar button hold null in _nav.
    /// </summary>
    private readonly List<Control> _pages = new();
    private readonly List<NavButton?> _nav = new();
    private readonly List<bool> _pageLocked = new();
    /// <summary>
    /// -1 means no page shown yet, so the first ShowPage(0) is not skipped by the same-page check.
    /// </summary>
    private int _currentPage = -1;
    /// <summary>
    /// Set per session when the key is accepted, or by ShowPageForSnapshot. Nothing in this class
    /// clears it.
    /// </summary>
    private bool _hasAdvancedAccess;
    /// <summary>
    /// Position of Configurações among the AddPage calls in BuildUi (Painel 0, Conexão 1,
    /// Configurações 2, Sobre 3), so it must follow any reordering there.
    /// </summary>
    private const int ConfigPage = 2;

    // estado da fila de consultas marcadas
    private readonly HashSet<string> _checkedQueryIds = new();
    private readonly Dictionary<string, string?> _queueState = new();

    // cache das empresas e ids pendentes
    private readonly Dictionary<string, List<Empresa>> _empresasCache = new();
    private HashSet<int> _pendingEmpresaIds = new();
    private Control[] _resultFilters = Array.Empty<Control>(); // filtros da página Resultados

    /// <summary>
    /// 15,000 ms; ConnectAsync starts it only after the first dashboard refresh completes.
    /// </summary>
    private readonly System.Windows.Forms.Timer _dashboardTimer = new() { Interval = 15000 };

    // auto-update
    private readonly System.Windows.Forms.Timer _updateTimer = new() { Interval = 6 * 3600 * 1000 };
    private string? _updatePostponed;
    private bool _updateDialogOpen;
    private Label? _aboutUpdateStatus;

    // site / contato
    private const string SiteUrl = "https://www.vendor.example";
    private const string TermsUrl = "https://vendor.example/termos.html";
    private const string PrivacyUrl = "https://vendor.example/privacidade.html";
    private const string ContactPhone = "+55 11 0000-0000";
    private const string WhatsAppUrl = "https://wa.me/551100000000";
    private const string ContactEmail = "contato@vendor.example";

    public MainForm(bool openUpdate = false)
    {
        Text = "DorleRel";
        Width = 1200;
        Height = 800;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(980, 680);
        BackColor = Theme.Surface;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        TrySetIcon();

        // BuildUi creates every control the handlers below touch, so it has to run first.
        BuildUi();
        InitUpdates(openUpdate);

        // Errors are already swallowed inside SafeLoadResultsAsync, so this async lambda does not
        // surface them.
        _resultsTimer.Tick += async (_, _) => { if (_hasAdvancedAccess) await SafeLoadResultsAsync(); };
        _messageTimer.Tick += (_, _) => { _messageTimer.Stop(); _messageLabel.Visible = false; };
        // Connecting waits for Shown so the window is already visible while the service is probed.
        // Clearing ActiveControl keeps focus off the first input.
        Shown += async (_, _) => { ActiveControl = null; await ConnectAsync(); };
    }

    private void TrySetIcon()
    {
        // A missing or unreadable icon file leaves the default icon, and any exception is ignored
        // so startup does not fail on it.
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.ico");
            if (File.Exists(path))
                Icon = new Icon(path);
        }
        catch { }
    }

    // ---------------------------------------------------------------- layout

    private void BuildUi()
    {
        // Layout is suspended while the whole control tree is built and resumed once at the end.
        SuspendLayout();

        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = BrandDark };
        Theme.EnableDoubleBuffer(header);
        // Each paint recomputes a 4 px gradient strip along the top edge and a 3 px strip along
        // the bottom from the header's current size.
        header.Paint += (_, e) =>
        {
            // faixa de marca no topo, assinatura na base
            using var hi = new LinearGradientBrush(new Rectangle(0, 0, header.Width, 4),
                Color.FromArgb(32, 212, 250), Brand, 0f);
            e.Graphics.FillRectangle(hi, 0, 0, header.Width, 4);
            using var lineBrush = new LinearGradientBrush(
                new Rectangle(0, header.Height - 3, header.Width, 3),
                Color.FromArgb(32, 212, 250), Color.FromArgb(18, 184, 196), 0f);
            e.Graphics.FillRectangle(lineBrush, 0, header.Height - 3, header.Width, 3);
        };

        var logo = new PictureBox
        {
            Size = new Size(40, 40),
            SizeMode = PictureBoxSizeMode.Zoom,
            Location = new Point(22, 16),
            BackColor = Color.Transparent,
        };
        TryLoadLogo(logo);

        var title = new Label
        {
            Text = "DorleRel",
            ForeColor = Color.White,
            Font = new Font("Segoe UI Semibold", 16f),
            AutoSize = true,
            Location = new Point(72, 10),
            BackColor = Color.Transparent,
        };
        var subtitle = new Label
        {
            Text = "Facilitando a sua vida fiscal e tributária",
            ForeColor = Color.FromArgb(200, 230, 230),
            Font = Theme.Small,
            AutoSize = true,
            Location = new Point(74, 40),
            BackColor = Color.Transparent,
        };
        _statusPill.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _statusPill.Set("Conectando ao serviço...", Color.FromArgb(255, 210, 110));
        // Keeps the pill 28 px from the right edge and vertically centred. Both header and pill
        // resizes recompute it because either size can change.
        header.Resize += (_, _) => _statusPill.Location = new Point(header.ClientSize.Width - _statusPill.Width - 28,
            (header.Height - _statusPill.Height) / 2);
        _statusPill.Resize += (_, _) => _statusPill.Location = new Point(header.ClientSize.Width - _statusPill.Width - 28,
            (header.Height - _statusPill.Height) / 2);
        header.Controls.Add(logo);
        header.Controls.Add(title);
        header.Controls.Add(subtitle);
        header.Controls.Add(_statusPill);

        // sidebar
        var sidebar = new Panel { Dock = DockStyle.Left, Width = 220, BackColor = Theme.Card, Padding = new Padding(0, 16, 1, 12) };
        sidebar.Paint += (_, e) =>
        {
            using var pen = new Pen(Theme.Border);
            e.Graphics.DrawLine(pen, sidebar.Width - 1, 0, sidebar.Width - 1, sidebar.Height);
        };
        // Invalidate on resize so the border line is redrawn at the new right edge.
        sidebar.Resize += (_, _) => sidebar.Invalidate();
        var navTitle = new Label
        {
            Text = "MENU",
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(22, 0, 0, 0),
            Font = new Font("Segoe UI Semibold", 8f),
            ForeColor = Theme.Muted,
        };
        // engrenagem de Configurações — fica nos créditos da base da sidebar
        _gear = new Label
        {
            Text = "\uE713", // fonte Segoe MDL2 Assets (Configurações)
            Font = Theme.Icons(13f),
            ForeColor = Theme.Muted,
            Dock = DockStyle.Left,
            Width = 30,
            TextAlign = ContentAlignment.MiddleCenter,
            Cursor = Cursors.Hand,
        };
        new ToolTip().SetToolTip(_gear, "Configurações");
        // While the Configurações page is active, the hover colour stays Brand, matching what
        // ShowPage sets.
        _gear.MouseEnter += (_, _) => _gear.ForeColor = _currentPage == ConfigPage ? Brand : Theme.Text;
        _gear.MouseLeave += (_, _) => _gear.ForeColor = _currentPage == ConfigPage ? Brand : Theme.Muted;
        // Goes through UnlockAdvanced, which asks for the key or, if access is already granted,
        // opens Configurações directly.
        _gear.Click += (_, _) => UnlockAdvanced();

        // Splitting on '+' drops build metadata, e.g. a product version of 1.2.3+abc shows as
        // 'Versão 1.2.3'.
        var version = new Label
        {
            Text = "Versão " + Application.ProductVersion.Split('+')[0],
            Dock = DockStyle.Fill,
            Padding = new Padding(4, 0, 0, 0),
            TextAlign = ContentAlignment.MiddleLeft,
            Font = Theme.Small,
            ForeColor = Theme.Muted,
        };
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 30, Padding = new Padding(16, 0, 0, 0) };
        footer.Controls.Add(version);
        // The gear is added after the Fill label so it docks first and takes the left strip. The
        // version text fills what remains.
        footer.Controls.Add(_gear);

        // Page indexes follow call order, so ShowPage indexes, ConfigPage and the button click
        // captures all depend on this sequence.
        AddPage(sidebar, "\uE80F", "Painel", BuildPainelTab(), locked: false);
        AddPage(sidebar, "\uE839", "Conexão", BuildSistemaTab(), locked: false);

        // Configurações é acessada pela engrenagem, não aparece no menu lateral
        AddPage(null, "\uE713", "Configurações", BuildConfigTab(), locked: true);
        AddPage(sidebar, "\uE946", "Sobre", BuildSobreTab(), locked: false);

        sidebar.Controls.Add(navTitle);
        sidebar.Controls.Add(footer);

        _messageLabel.Dock = DockStyle.Bottom;
        _messageLabel.AutoSize = false;
        _messageLabel.Height = 40;
        _messageLabel.TextAlign = ContentAlignment.MiddleLeft;
        _messageLabel.Padding = new Padding(28, 0, 16, 0);
        _messageLabel.Font = Theme.Body;
        _messageLabel.Visible = false;
        _messageLabel.Cursor = Cursors.Hand;
        _messageLabel.Click += (_, _) => _messageLabel.Visible = false;
        _messageLabel.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(200, _messageLabel.ForeColor), 1);
            e.Graphics.DrawRectangle(pen, 0, 0, _messageLabel.Width - 1, _messageLabel.Height - 1);
        };
        _content.Controls.Add(_messageLabel);

        Controls.Add(_content);
        Controls.Add(sidebar);
        Controls.Add(header);
        // Runs while _currentPage is -1, so Painel becomes visible. Page 0 is unlocked, so no
        // dialog appears.
        ShowPage(0);
        ResumeLayout(performLayout: true);
    }

    private void AddPage(Panel? sidebar, string glyph, string text, Control page, bool locked)
    {
        // The index is captured before appending so the click lambda refers to this page's
        // position in all three lists.
        var index = _pages.Count;
        page.Dock = DockStyle.Fill;
        page.Visible = false;
        _pages.Add(page);
        _pageLocked.Add(locked);
        _content.Controls.Add(page);

        // Pages without a sidebar get no button, but _nav still receives an entry so indexes stay
        // aligned with _pages.
        if (sidebar == null)
        {
            _nav.Add(null); // página fora do menu (Configurações)
            return;
        }

        var button = new NavButton(glyph, text) { Locked = locked };
        button.Click += (_, _) => ShowPage(index);
        _nav.Add(button);
        sidebar.Controls.Add(button);
        button.BringToFront();
    }

    private void ShowPage(int index)
    {
        // A locked page without access opens the key dialog, which calls ShowPage again with the
        // same index once unlocked. Cancelling leaves the current page as it was.
        if (_pageLocked[index] && !_hasAdvancedAccess)
        {
            UnlockAdvanced(index);
            return;
        }

        // Re-selecting the current page is a no-op, so visibility, button state and z-order are
        // untouched.
        if (index == _currentPage)
            return;

        _currentPage = index;
        // Hides every other page and sets Active only on real buttons. The null entry for
        // Configurações is skipped, and the gear colour marks that page instead.
        for (int i = 0; i < _pages.Count; i++)
        {
            _pages[i].Visible = i == index;
            if (_nav[i] is { } nav)
                nav.Active = i == index;
        }

        _gear.ForeColor = index == ConfigPage ? Brand : Theme.Muted;
        _pages[index].BringToFront();
    }

    /// <summary>Liga as telas avançadas de uma vez e mostra a página (modo snapshot de verificação).</summary>
    private void ShowPageForSnapshot(int index)
    {
        // Grants access with no dialog and without calling LoadAdvancedAsync, so advanced pages
        // show whatever data they already hold.
        _hasAdvancedAccess = true;
        foreach (var nav in _nav.OfType<NavButton>())
            nav.Locked = false;
        ShowPage(index);
    }

    private void TryLoadLogo(PictureBox box)
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Logo.png");
            if (File.Exists(path))
                box.Image = Image.FromFile(path);
        }
        catch { }
    }

    // ---------------------------------------------------------------- unlock

    private void UnlockAdvanced(int targetPage = ConfigPage)
    {
        // Already unlocked: navigate straight to the target without a dialog.
        if (_hasAdvancedAccess)
        {
            ShowPage(targetPage);
            return;
        }

        // The using disposes the dialog and its child controls when the method returns.
        using var dlg = new Form();
        dlg.Text = "Acesso às configurações";
        dlg.ClientSize = new Size(420, 228);
        Theme.StyleDialog(dlg);

        var icon = new Label { Text = "\uE72E", Font = Theme.Icons(16f), ForeColor = Brand, BackColor = Theme.BrandSoft, TextAlign = ContentAlignment.MiddleCenter, Size = new Size(44, 44), Location = new Point(24, 24) };
        var title = new Label { Text = "Área restrita", Font = Theme.CardTitle, AutoSize = true, Location = new Point(82, 24) };
        var sub = new Label { Text = "Digite a chave de acesso para liberar as telas avançadas.",
            ForeColor = Theme.Muted, Font = Theme.Small, AutoSize = false, Size = new Size(316, 22), Location = new Point(82, 50) };
        var txt = new TextBox { PasswordChar = '•', Width = 352 };
        var field = Theme.Frame(txt);
        field.Location = new Point(24, 92);
        var err = new Label { ForeColor = Theme.Danger, Font = Theme.Small, Location = new Point(24, 130), Size = new Size(372, 22) };

        // DialogResult.None keeps the dialog open on a wrong key. The click handler sets OK and
        // closes only on a match.
        ModernButton ok = new("Acessar", ButtonKind.Primary) { DialogResult = DialogResult.None };
        ModernButton cancel = new("Cancelar", ButtonKind.Secondary) { DialogResult = DialogResult.Cancel };

        ok.Click += (_, _) =>
        {
            // String == is ordinal and case-sensitive. On a mismatch the box is cleared and
            // refocused for another try.
            if (txt.Text == AdvancedKey)
            {
                dlg.DialogResult = DialogResult.OK;
                dlg.Close();
            }
            else
            {
                err.Text = "Chave de acesso inválida.";
                txt.Clear();
                txt.Focus();
            }
        };

        dlg.Controls.Add(icon);
        dlg.Controls.Add(title);
        dlg.Controls.Add(sub);
        dlg.Controls.Add(field);

        dlg.Controls.Add(err);
        dlg.Controls.Add(new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Location = new Point(24, 166), Size = new Size(380, 48), WrapContents = false, Controls = { ok, cancel } });
        // Enter triggers Acessar, and Escape triggers Cancelar, which closes with Cancel.
        dlg.AcceptButton = ok;
        dlg.CancelButton = cancel;
        dlg.Shown += (_, _) => txt.Focus();

        // Any result other than OK (Cancelar, Escape, closing the window) returns without changing
        // state.
        if (dlg.ShowDialog(this) != DialogResult.OK)
            return;

        // Sets the session flag and clears the lock mark on every sidebar button before
        // navigating.
        _hasAdvancedAccess = true;
        foreach (var nav in _nav.OfType<NavButton>())
            nav.Locked = false;

        ShowPage(targetPage);
        // Not awaited: the page shows at once while queries, results, empresas and settings load.
        // LoadAdvancedAsync handles its own errors.
        _ = LoadAdvancedAsync();
        ShowMessage("Acesso avançado liberado.", true);
    }

    // ---------------------------------------------------------------- connection/load

    private async Task ConnectAsync()
    {
        // "8080" is passed as the fallback when no port is configured.
        var port = EnvHelper.ReadPort("8080");
        // On retry the previous client is disposed before the new one replaces it.
        _api?.Dispose();
        _api = new ApiClient(port);
        if (!await _api.IsOnlineAsync())
        {
            _statusPill.Set("Serviço offline (porta " + port + ") — clique para tentar de novo", Color.FromArgb(255, 120, 120));
            _statusPill.Cursor = Cursors.Hand;
            // Removing before adding leaves exactly one StatusRetry handler however many times the
            // connection fails.
            _statusPill.Click -= StatusRetry;
            _statusPill.Click += StatusRetry;
            return;
        }

        _statusPill.Cursor = Cursors.Default;
        // Unhooks the retry so clicking the pill while connected does nothing.
        _statusPill.Click -= StatusRetry;
        _statusPill.Set("Conectado · localhost:" + port, Color.FromArgb(110, 231, 160));

        await LoadSistemaAsync(); // só o Conexão; consultas/resultados destravam com a chave avançada
        await RefreshDashboardAsync();
        _dashboardTimer.Start();
    }

    private async void StatusRetry(object? sender, EventArgs e) => await ConnectAsync();

    private async Task LoadSistemaAsync()
    {
        if (_api == null) return;
        try
        {
            // The list and combo refresh only after a successful fetch. On error the old
            // _databases stays and a red banner shows the exception message.
            _databases = await _api.GetDatabasesAsync();
            RefreshDbList();
            RefreshSystemCombo();
        }
        catch (Exception ex)
        {
            ShowMessage("Erro ao carregar sistemas: " + ex.Message, false);
        }
    }

    private async Task LoadAdvancedAsync()
    {
        if (_api == null) return;

        // Each section has its own try, so one failing endpoint does not stop the sections after
        // it.
        try
        {
            _queries = await _api.GetQueriesAsync();
            RefreshQueryList();
        }
        catch (Exception ex)
        {
            ShowMessage("Erro ao carregar consultas: " + ex.Message, false);
        }

        // Result errors are ignored here. Once started, the 30 s timer fetches them again.
        try
        {
            _results = await _api.GetResultsAsync();
            RefreshResultsList();
        }
        catch { }

        // Falls back to an empty list, so RefreshEmpresasChecks always gets a non-null list.
        try { _empresas = await _api.GetEmpresasAsync(); }
        catch { _empresas = new(); }
        RefreshEmpresasChecks();

        try
        {
            var gh = await _api.GetGitHubConfigAsync();
            var port = await _api.GetPortConfigAsync();
            _ghUrl.Text = gh.RepositoryUrl;
            _ghToken.Text = gh.PersonalToken;
            _ghAuto.Checked = gh.AutoSync;
            // Clamped to 5..1440 before reaching the control, e.g. 0 becomes 5 and 2000 becomes
            // 1440.
            _ghInterval.Value = Math.Clamp(gh.SyncInterval, 5, 1440);
            _ghLastSync.Text = string.IsNullOrWhiteSpace(gh.LastSync) ? "Última sincronização: nunca" : "Última sincronização: " + gh.LastSync;
            // If the saved port is not one of the combo's items, SelectedItem stays null and the
            // text is written directly instead.
            _portCombo.SelectedItem = port.Porta;
            if (_portCombo.SelectedItem == null)
                _portCombo.Text = port.Porta;
            // Result polling starts only when this whole settings block succeeds.
            _resultsTimer.Start();
        }
        catch (Exception ex)
        {
            ShowMessage("Erro ao carregar configurações: " + ex.Message, false);
        }
    }

    private async Task SafeLoadResultsAsync()
    {
        // Runs on every timer tick, so errors are ignored and a failed fetch simply waits for the
        // next tick.
        if (_api == null) return;

        try
        {
            _results = await _api.GetResultsAsync();
            RefreshResultsList();
        }
        catch { }
    }

    private void ShowMessage(string text, bool success)
    {
        // Stopping first keeps an earlier success timer from hiding this newer message early.
        _messageTimer.Stop();
        _messageLabel.Text = text;
        _messageLabel.BackColor = success ? Theme.SuccessSoft : Theme.DangerSoft;
        _messageLabel.ForeColor = success ? Theme.Success : Theme.Danger;

        // a altura acompanha o texto, entre 40 e 120 px
        var textWidth = Math.Max(_content.ClientSize.Width - _messageLabel.Padding.Horizontal, 200);
        var measured = TextRenderer.MeasureText(text, _messageLabel.Font,
            new Size(textWidth, 0),
            TextFormatFlags.WordBreak);
        _messageLabel.Height = Math.Clamp(measured.Height + 20, 40, 120);

        _messageLabel.Visible = true;
        // BringToFront keeps the banner in front of whichever page is showing.
        _messageLabel.BringToFront();
        // Only success messages start the auto-hide timer.
        if (success) _messageTimer.Start();
    }

    // ---------------------------------------------------------------- helpers (UI)

    private static ModernButton MakeButton(string text, ButtonKind kind = ButtonKind.Primary) =>
        new(text, kind);

    private static (Panel page, Action<Control> add) MakePage(string title, string subtitle, Control? toolbar = null)
    {
        // Returns the page plus an add callback. Each added control is brought to front, so
        // controls docked Top stack below the header in the order they are added.
        var page = new Panel { AutoScroll = true, Padding = new Padding(28, 22, 28, 28), BackColor = Theme.Surface };

        var header = new Panel { Dock = DockStyle.Top, Height = 76 };
        header.Controls.Add(new Label { Text = subtitle, Dock = DockStyle.Top, Height = 24, ForeColor = Theme.Muted });
        // The title is added after the subtitle, so with both docked Top the title lands above it.
        header.Controls.Add(new Label { Text = title, Dock = DockStyle.Top, Height = 40, Font = Theme.PageTitle, ForeColor = Theme.Text });
        if (toolbar != null)
        {
            toolbar.Dock = DockStyle.Right;
            header.Controls.Add(toolbar);
            // SendToBack makes the toolbar dock first and claim the right edge before the labels
            // take the remaining width.
            toolbar.SendToBack();
        }

        page.Controls.Add(header);

        return (page, c => { page.Controls.Add(c); c.BringToFront(); });
    }

    private static FlowLayoutPanel ButtonRow(params Control[] buttons)
    {
        // A Top-docked flow that shrinks or grows to its buttons and wraps them onto new lines
        // when the page is narrow.
        var flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = true,
            Padding = new Padding(0, 8, 0, 0),
        };
        flow.Controls.AddRange(buttons);
        return flow;
    }

}
