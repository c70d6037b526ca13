/*
 * Drives a three-step sequence over ERP data: fetch, compute and export, then push to the portal.
 * DoFetchAsync logs in, collects stock, sales and prices into _fetch, and rebuilds the three
 * warehouse check lists from it. DoReconcileAsync reads _fetch and the A/B area checks, runs the
 * engine to write the output files, builds a snapshot into _lastSnap and may push it at once.
 * DoPushAsync sends _lastSnap. The stock tab and the restock preview both recompute locally from
 * _fetch, and buttons are enabled in step order so each step runs on data from the one before.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorriTix.Core;
using DorriTix.Core.Api;
using DorriTix.Core.Models;
using DorriTix.Core.Push;
using DorriTix.Core.Reconcile;

namespace DorriTix.App.Modules
{
    /// <summary>
    /// 库存销售对账模块。
    /// 动作：
    ///   1. 从金蝶拉库存 + 销售 + 价目，在本机做 A/B 区汇总与对账；
    ///   2. 生成 6 张表；
    ///   3. 把 6 张表推送到公司门户。
    /// </summary>
    public class StockPanel : UserControl
    {
        /// <summary>
        /// Invoked by the header's back button when a handler is set; when it is null the click
        /// does nothing.
        /// </summary>
        public Action Back;

        // ---------------- 控件 ----------------

        private Button _btnBack, _btnFetch, _btnReconcile, _btnPush, _btnOpenDir;
        private Button _btnAutoAssign, _btnClearAssign;
        private ProgressBar _bar;
        private Label _lblStatus;
        private TabControl _tabs;
        private CheckedListBox _clbFilter, _clbMain, _clbStore;
        private DataGridView _gridStock, _gridRestock;
        private Label _valItems, _valStock, _valSale, _valRestock, _valNoPrice;
        private TextBox _txtLog;

        /// <summary>
        /// Result of the last successful fetch, null until then. The stock grid, the reconcile run
        /// and the restock preview all read from it.
        /// </summary>
        private ReconcileFetchResult _fetch;
        /// <summary>
        /// Last engine output. OpenOutputDir uses its OutputDir while that folder still exists.
        /// </summary>
        private ReconcileOutputResult _lastOutput;
        /// <summary>
        /// Snapshot that push sends. Each successful fetch clears it, so a push never sends figures
        /// computed from older data. A reconcile sets it only when the engine returns a non-null
        /// Aggregate.
        /// </summary>
        private ReconcileSnapshot _lastSnap;
        /// <summary>
        /// Created fresh for each fetch and handed to both the login and the collector.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Checked only by DoFetchAsync, to ignore a second fetch click while one is still
        /// awaiting.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// User name from the last successful login; empty before any login, in which case the
        /// snapshot falls back to the configured user name.
        /// </summary>
        private string _operator = "";

        public StockPanel()
        {
            // DPI scaling is set before BuildUi so the fixed pixel positions below are treated as
            // 96-DPI layout and scaled to the screen; the opening log line can only be written
            // once BuildUi has created the log box.
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            BuildUi();
            Log("库存现存量模块就绪。点「① 从金蝶取数」拉库存 + 销售 + 价目，然后按需查看或导出。");
        }

        private void BuildUi()
        {
            var root = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(root);
            root.Controls.Add(BuildTabs());      // Fill，先加的后排（层叠顺序）
            root.Controls.Add(BuildToolbar());   // Top
            root.Controls.Add(BuildHeader());    // Top，最后加的在最顶部
        }

        // ---------------- 顶部栏 / 工具栏 ----------------

        private Control BuildHeader()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            var title = new Label
            {
                Text = "库存现存量", Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = CText, AutoSize = true, Location = new Point(18, 14)
            };
            var badge = new Label
            {
                Text = "v" + Workbench.Version, Font = new Font("Microsoft YaHei UI", 8.5F),
                BackColor = CAccentBg, ForeColor = CAccent, AutoSize = true,
                Padding = new Padding(6, 3, 6, 3), Location = new Point(124, 19)
            };
            var sub = new Label
            {
                Text = "现存量 / 可用量 / 预留量 / 在途量；以及「库存 − 待发量 = 剩余量」对账（A 区主仓 / B 区店面仓）。",
                Font = new Font("Microsoft YaHei UI", 8.5F), ForeColor = CSub,
                AutoSize = true, Location = new Point(20, 45)
            };
            var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CLine };

            // 「返回」固定贴右上，不随刷新区的按钮增减而挪位
            _btnBack = MakeButton("← 返回", 76, accent: false);
            _btnBack.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // This starting X only holds until the first resize, because the bar's Resize handler
            // recomputes Left from the bar width.
            _btnBack.Location = new Point(1070, 20);
            _btnBack.Click += (s, e) => { if (Back != null) Back(); };

            bar.Controls.Add(title);
            bar.Controls.Add(badge);
            bar.Controls.Add(sub);
            bar.Controls.Add(_btnBack);
            bar.Controls.Add(line);
            // Keeps the back button 94 pixels in from the right edge: at a bar width of 1164 its
            // Left becomes 1070, the same as the initial position.
            bar.Resize += (s, e) => { _btnBack.Left = bar.Width - 94; };
            return bar;
        }

        private Control BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top, Height = 46, BackColor = Color.White,
                Padding = new Padding(18, 8, 18, 6)
            };
            _btnFetch = MakeButton("① 从金蝶取数", 128, accent: true);
            _btnFetch.Location = new Point(18, 8);
            // The async lambda keeps the UI thread free while the fetch awaits; DoFetchAsync
            // catches its own exceptions and reports them in a dialog.
            _btnFetch.Click += async (s, e) => await DoFetchAsync();

            _btnReconcile = MakeButton("② 计算并导出 6 表", 146, accent: true);
            _btnReconcile.Location = new Point(154, 8);
            // Only a successful fetch turns this on; a failed fetch leaves it off because the
            // finally block re-enables the fetch button alone.
            _btnReconcile.Enabled = false;       // 取数之后再开
            _btnReconcile.Click += async (s, e) => await DoReconcileAsync();

            _btnPush = MakeButton("③ 推送 6 表到门户", 140, accent: true);
            _btnPush.Location = new Point(308, 8);
            _btnPush.Enabled = false;            // 本次算完之后再开
            // The button always passes silent=false, so the no-snapshot and missing-token dialogs
            // and the confirmation appear; only the automatic push after a reconcile runs
            // silently.
            _btnPush.Click += async (s, e) => await DoPushAsync(false);

            _btnOpenDir = MakeButton("打开输出目录", 106, accent: false);
            _btnOpenDir.Location = new Point(456, 8);
            // Turned on by a reconcile and turned off again whenever a new fetch starts.
            _btnOpenDir.Enabled = false;
            _btnOpenDir.Click += (s, e) => OpenOutputDir();

            // Used only as a busy indicator: each operation switches it to Marquee and resets it
            // to Continuous afterwards.
            _bar = new ProgressBar { Location = new Point(572, 13), Size = new Size(130, 16), Style = ProgressBarStyle.Continuous };

            _lblStatus = new Label
            {
                Location = new Point(712, 10), AutoSize = false, Size = new Size(430, 22),
                Font = new Font("Microsoft YaHei UI", 8.5F), ForeColor = Color.FromArgb(90, 90, 90),
                Text = "尚未取数", TextAlign = ContentAlignment.MiddleLeft
            };

            bar.Controls.Add(_btnFetch);
            bar.Controls.Add(_btnReconcile);
            bar.Controls.Add(_btnPush);
            bar.Controls.Add(_btnOpenDir);
            bar.Controls.Add(_bar);
            bar.Controls.Add(_lblStatus);
            bar.Controls.Add(new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CLine });
            return bar;
        }

        /// <summary>
        /// Accent buttons get blue text on a light blue fill with a blue border, and the others
        /// grey text on white; the height is fixed at 30 and only the width varies.
        /// </summary>
        private Button MakeButton(string text, int width, bool accent)
        {
            var b = new Button
            {
                Text = text, Size = new Size(width, 30), FlatStyle = FlatStyle.Flat,
                BackColor = accent ? CAccentBg : Color.White,
                ForeColor = accent ? CAccent : Color.FromArgb(60, 60, 60),
                Cursor = Cursors.Hand, Font = new Font("Microsoft YaHei UI", 9F)
            };
            b.FlatAppearance.BorderColor = accent ? Color.FromArgb(190, 214, 240) : Color.FromArgb(214, 218, 224);
            return b;
        }

        // ---------------- 标签页 ----------------

        private Control BuildTabs()
        {
            // Tab order matters: DoReconcileAsync switches to index 1, which is the reconcile tab
            // only while it is the second page added.
            _tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(14, 4) };
            _tabs.TabPages.Add(BuildStockTab());
            _tabs.TabPages.Add(BuildReconcileTab());
            _tabs.TabPages.Add(BuildLogTab());

            var wrap = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8, 4, 8, 8) };
            wrap.Controls.Add(_tabs);
            return wrap;
        }

        private TabPage BuildStockTab()
        {
            var tab = new TabPage("库存现存量") { BackColor = Color.White };

            // 左侧：仓库筛选清单（只影响本页展示，不影响对账计算）
            var left = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = Color.White, Padding = new Padding(0, 0, 8, 0) };
            var flbl = new Label
            {
                Dock = DockStyle.Top, Height = 26, Text = "仓库筛选（勾选即生效）",
                Font = new Font("Microsoft YaHei UI", 8.5F), ForeColor = CSub,
                TextAlign = ContentAlignment.MiddleLeft
            };
            _clbFilter = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 8.5F), IntegralHeight = false };
            // ItemCheck fires before the checked state actually changes, so the refresh is queued
            // with BeginInvoke to run after the new state is in place; calling RefreshStockGrid
            // directly would read the old state.
            _clbFilter.ItemCheck += (s, e) => BeginInvoke(new Action(RefreshStockGrid));
            var fbtns = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
            var fAll = MakeButton("全选", 62, false);
            var fNone = MakeButton("全不选", 70, false);
            // SetAllChecked raises ItemCheck once per item, so select-all queues one grid refresh
            // for every warehouse in the list.
            fAll.Click += (s, e) => SetAllChecked(_clbFilter, true);
            fNone.Click += (s, e) => SetAllChecked(_clbFilter, false);
            fbtns.Controls.Add(fAll);
            fbtns.Controls.Add(fNone);
            left.Controls.Add(_clbFilter);
            left.Controls.Add(fbtns);
            left.Controls.Add(flbl);

            // 中间：库存查询结果
            _gridStock = MakeGrid();
            // Column order here must match the argument order of Rows.Add in RefreshStockGrid.
            AddCol(_gridStock, "商品编码", 104, mono: true);
            AddCol(_gridStock, "商品", 250);
            AddCol(_gridStock, "规格型号", 96);
            AddCol(_gridStock, "辅助属性", 116);
            AddCol(_gridStock, "品类", 56);
            AddCol(_gridStock, "仓库", 120);
            AddColRight(_gridStock, "现存量", 74);
            AddColRight(_gridStock, "可用量", 74);
            AddColRight(_gridStock, "预留量", 74);
            AddColRight(_gridStock, "在途量", 74);

            var note = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 0, 0),
                Text = "库存来源：金蝶「库存综合查询」(rpt_stocksynthesize)。取数后按仓库汇总展示，勾选左侧仓库可筛选。",
                ForeColor = CSub, Font = new Font("Microsoft YaHei UI", 8.5F)
            };

            // The grid is added first so it fills whatever space remains after the bottom note and
            // the left filter panel are docked.
            tab.Controls.Add(_gridStock);
            tab.Controls.Add(note);
            tab.Controls.Add(left);
            return tab;
        }

        private TabPage BuildReconcileTab()
        {
            var tab = new TabPage("销售对账") { BackColor = Color.White };

            // ---- left: assignment panel ----
            var left = new Panel { Dock = DockStyle.Left, Width = 452, BackColor = Color.White, Padding = new Padding(0, 0, 8, 0) };

            var hdrMain = new Label { Text = "A 区 · 主厂区仓", Dock = DockStyle.Top, Height = 22, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold), ForeColor = CAccent, TextAlign = ContentAlignment.MiddleLeft };
            _clbMain = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 8.5F), IntegralHeight = false };
            var areaAPanel = new Panel { Dock = DockStyle.Left, Width = 216, BackColor = Color.White };
            areaAPanel.Controls.Add(_clbMain);
            areaAPanel.Controls.Add(hdrMain);
            // An empty 30-pixel spacer; being added last, it docks first and takes the very top of
            // the left panel.
            var topSpacer = new Panel { Dock = DockStyle.Top, Height = 30 };

            var hdrStore = new Label { Text = "B 区 · 店面仓", Dock = DockStyle.Top, Height = 22, Font = new Font("Microsoft YaHei UI", 8.5F, FontStyle.Bold), ForeColor = CAccent, TextAlign = ContentAlignment.MiddleLeft };
            _clbStore = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 8.5F), IntegralHeight = false };
            var areaBPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(8, 0, 0, 0) };
            areaBPanel.Controls.Add(_clbStore);
            areaBPanel.Controls.Add(hdrStore);

            var btnRow = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 34, WrapContents = false };
            _btnAutoAssign = MakeButton("按名称自动分配", 122, false);
            _btnClearAssign = MakeButton("全部清空", 82, false);
            _btnAutoAssign.Click += (s, e) => AutoAssignWarehouses();
            // Leaves both lists empty; a reconcile started from that state asks whether to run
            // over all warehouses.
            _btnClearAssign.Click += (s, e) => { SetAllChecked(_clbMain, false); SetAllChecked(_clbStore, false); };
            btnRow.Controls.Add(_btnAutoAssign);
            btnRow.Controls.Add(_btnClearAssign);

            var hint = new Label
            {
                Dock = DockStyle.Bottom, Height = 44, Padding = new Padding(2, 0, 0, 0),
                Text = "同一个仓库只勾在一边。A 区为空时，「仅主仓」视图等同全部库存。\n分配结果会记入 config.json，下次自动带出。",
                ForeColor = CSub, Font = new Font("Microsoft YaHei UI", 8F)
            };

            // Add order sets the docking: the B-area fill is added first, then the A-area column
            // docks left and the button row, hint and spacer take the bottom and top edges around
            // it.
            left.Controls.Add(areaBPanel);
            left.Controls.Add(areaAPanel);
            left.Controls.Add(btnRow);
            left.Controls.Add(hint);
            left.Controls.Add(topSpacer);

            // ---- right: summary cards + restock grid ----
            var right = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

            // Five equal 20% columns, one per summary card; the values stay as dashes until
            // ShowResult writes them.
            var cardRow = new TableLayoutPanel { Dock = DockStyle.Top, Height = 80, ColumnCount = 5, RowCount = 1, BackColor = Color.White };
            for (int i = 0; i < 5; i++) cardRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            cardRow.Controls.Add(MakeCard("商品条数", out _valItems, CText), 0, 0);
            cardRow.Controls.Add(MakeCard("库存量合计", out _valStock, CText), 1, 0);
            cardRow.Controls.Add(MakeCard("待发数量", out _valSale, CAccent), 2, 0);
            cardRow.Controls.Add(MakeCard("需补货件数", out _valRestock, Color.FromArgb(170, 60, 40)), 3, 0);
            cardRow.Controls.Add(MakeCard("无进价条数", out _valNoPrice, CSub), 4, 0);

            // Column order must match Rows.Add in ShowResult; the last column shows the negated
            // remainder as the suggested restock quantity.
            _gridRestock = MakeGrid();
            AddCol(_gridRestock, "品类", 64);
            AddCol(_gridRestock, "商品编码", 104, mono: true);
            AddCol(_gridRestock, "商品", 300);
            AddCol(_gridRestock, "规格型号", 116);
            AddCol(_gridRestock, "辅助属性", 160);
            AddColRight(_gridRestock, "库存量", 68);
            AddColRight(_gridRestock, "待发", 62);
            AddColRight(_gridRestock, "剩余量", 70);
            AddColRight(_gridRestock, "建议补货", 76);

            var noteR = new Label
            {
                Dock = DockStyle.Bottom, Height = 22, Padding = new Padding(6, 4, 0, 0),
                Text = "预览：剩余量为负的前 500 条。完整结果见导出的 6 张表（输出目录）。",
                ForeColor = CSub, Font = new Font("Microsoft YaHei UI", 8.5F)
            };

            right.Controls.Add(_gridRestock);
            right.Controls.Add(noteR);
            right.Controls.Add(cardRow);

            tab.Controls.Add(right);
            tab.Controls.Add(left);
            return tab;
        }

        private TabPage BuildLogTab()
        {
            var tab = new TabPage("运行日志") { BackColor = Color.White };
            // Read-only and multiline; Log only ever appends to it, so its text grows for the life
            // of the panel.
            _txtLog = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Font = new Font("Consolas", 9F), BackColor = Color.FromArgb(250, 251, 252), BorderStyle = BorderStyle.None
            };
            tab.Controls.Add(_txtLog);
            return tab;
        }

        /// <summary>
        /// The value label is handed back through the out parameter so the caller can keep it in a
        /// field and set its text later; it starts as an em dash.
        /// </summary>
        private static Panel MakeCard(string caption, out Label valueLabel, Color valueColor)
        {
            var p = new Panel { Dock = DockStyle.Fill, BackColor = CCardBg, Margin = new Padding(4), Padding = new Padding(10, 8, 10, 8) };
            var cap = new Label { Text = caption, Dock = DockStyle.Top, Height = 20, Font = new Font("Microsoft YaHei UI", 8.5F), ForeColor = CSub };
            var v = new Label
            {
                Text = "—", Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = valueColor, TextAlign = ContentAlignment.MiddleLeft
            };
            p.Controls.Add(v);
            p.Controls.Add(cap);
            valueLabel = v;
            return p;
        }

        private static DataGridView MakeGrid()
        {
            // 库存现存量页 / 补货预览 共用：只读、平铺、适合直接看。
            var g = new DataGridView
            {
                Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false,
                AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false,
                BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
                Font = new Font("Microsoft YaHei UI", 8.5F), ColumnHeadersHeight = 28,
                VirtualMode = false,
                ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(247, 248, 250), ForeColor = Color.FromArgb(60, 60, 60) },
                EnableHeadersVisualStyles = false,
                DefaultCellStyle = { SelectionBackColor = Color.FromArgb(226, 240, 253), SelectionForeColor = Color.FromArgb(20, 80, 160) }
            };
            return g;
        }

        /// <summary>
        /// Columns are not sortable, so rows keep their insertion order: product then model in the
        /// stock grid, most negative remainder first in the restock preview.
        /// </summary>
        private static void AddCol(DataGridView g, string header, int width, bool mono = false)
        {
            var c = new DataGridViewTextBoxColumn { HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable, ReadOnly = true };
            if (mono) c.DefaultCellStyle.Font = new Font("Consolas", 8.5F);
            g.Columns.Add(c);
        }

        /// <summary>
        /// Same as AddCol but right-aligned for numeric values; it has no monospace option.
        /// </summary>
        private static void AddColRight(DataGridView g, string header, int width)
        {
            var c = new DataGridViewTextBoxColumn
            {
                HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable, ReadOnly = true,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            };
            g.Columns.Add(c);
        }

        private static void SetAllChecked(CheckedListBox lb, bool on)
        {
            // Each SetItemChecked raises ItemCheck, so on the filter list this triggers the
            // deferred grid refresh per item.
            for (int i = 0; i < lb.Items.Count; i++) lb.SetItemChecked(i, on);
        }

        // ---------------- ① 取数 ----------------

        private async Task DoFetchAsync()
        {
            // A click during a running fetch is silently ignored.
            if (_busy) return;
            // Credentials are checked before any button is disabled, so a missing account returns
            // with the UI untouched.
            var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.Normalize();
            if (string.IsNullOrWhiteSpace(cfg.UserName) || string.IsNullOrWhiteSpace(cfg.Password))
            {
                MessageBox.Show(this, "尚未配置 ERP 账号密码，请先在工作台登录或填写 config.json。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _busy = true;
            // Push is left as it is here; it is only disabled once the fetch succeeds.
            _btnFetch.Enabled = _btnReconcile.Enabled = _btnOpenDir.Enabled = false;
            _bar.Style = ProgressBarStyle.Marquee;
            SetStatus("正在连接金蝶…");
            Log("");
            Log("==== 开始取数 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");

            // The using block disposes the client once the fetch ends, whether it succeeded or
            // threw.
            using (var api = new YdjApiClient(cfg))
            {
                _cts = new CancellationTokenSource();
                try
                {
                    await api.LoginAsync(_cts.Token);
                    _operator = api.LoggedInUser;
                    Log("登录成功：" + api.LoggedInUser);

                    var collector = new StockReconcileCollector(api, cfg);
                    // Each progress message from the collector goes to both the status label and
                    // the log.
                    _fetch = await collector.FetchAllAsync(m => { SetStatus(m); Log(m); }, _cts.Token);

                    Log("");
                    // InvariantCulture makes N0 use comma grouping on any machine; full-width
                    // spaces separate the three groups.
                    Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "库存 {0:N0} 行 / {1:N0} 件\u3000·\u3000销售 {2:N0} 行 / {3:N0} 单 / {4:N0} 件\u3000·\u3000价目 {5:N0} 个料号",
                        _fetch.StockRows, _fetch.StockQty, _fetch.SaleRows, _fetch.SaleBills, _fetch.SaleQty, _fetch.Prices.PriceCount));
                    Log("仓库 " + _fetch.Warehouses.Count + " 个：" + string.Join("、", _fetch.Warehouses));

                    // The lists are rebuilt before the grid refresh because RefreshStockGrid reads
                    // the filter checks.
                    FillWarehouseLists();
                    RefreshStockGrid();

                    _btnReconcile.Enabled = true;
                    _lastSnap = null; _btnPush.Enabled = false;   // 新取的数还没算过，推送快照作废
                    SetStatus(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "取数完成：库存 {0:N0} 行 / 销售 {1:N0} 单 / 用时 {2:0.0}s —— 点「② 计算并导出 6 表」（导完会自动推门户）",
                        _fetch.StockRows, _fetch.SaleBills, _fetch.ElapsedSeconds));
                }
                catch (Exception ex)
                {
                    SetStatus("取数失败：" + ex.Message);
                    Log("[错误] " + ex.Message);
                    MessageBox.Show(this, ex.Message, "取数失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // Always runs, so the progress bar and the fetch button are restored after
                    // both success and failure.
                    _bar.Style = ProgressBarStyle.Continuous; _bar.Value = 0;
                    _busy = false; _btnFetch.Enabled = true;
                }
            }
        }

        private void FillWarehouseLists()
        {
            var cfg = ToolConfig.Load(Workbench.ConfigPath);
            // All three lists are rebuilt from the same warehouse sequence, so they hold the same
            // names in the same order.
            _clbFilter.Items.Clear(); _clbMain.Items.Clear(); _clbStore.Items.Clear();

            var wh = _fetch.Warehouses;
            // Every warehouse starts checked in the display filter, so the first grid shows all
            // stock.
            foreach (var w in wh) _clbFilter.Items.Add(w, true);

            // 已保存的分配优先；两边都空（首次使用）才按名称猜一次。
            var savedMain = ParseWarehouseList(cfg.ReconcileMainWarehouses);
            var savedStore = ParseWarehouseList(cfg.ReconcileStoreWarehouses);
            // If either saved list has entries, the saved assignment is used for every warehouse it
            // names and names decide only new ones; name guessing covers all when both are empty.
            bool haveSaved = savedMain.Count + savedStore.Count > 0;

            foreach (var name in wh)
            {
                bool toMain, toStore;
                if (haveSaved)
                {
                    // Matching is exact and ordinal, so a saved name differing in case or inner
                    // spacing counts as absent; saved entries are already trimmed by
                    // ParseWarehouseList.
                    toMain = savedMain.Any(x => string.Equals(x, name, StringComparison.Ordinal));
                    toStore = savedStore.Any(x => string.Equals(x, name, StringComparison.Ordinal));
                    // A warehouse absent from both saved lists goes to A when its name looks like a
                    // main warehouse, and to B otherwise.
                    if (!toMain && !toStore) { toMain = IsMainWarehouseName(name); toStore = !toMain; }   // 新增的仓库默认按名称来
                }
                else
                {
                    toMain = IsMainWarehouseName(name);
                    toStore = !toMain;
                }
                _clbMain.Items.Add(name, toMain);
                _clbStore.Items.Add(name, toStore);
            }
        }

        /// <summary>名称里带「地库」即视为主厂区仓；否则带「店面/门店/店库/样板/淘宝/展厅」即视为店面仓；再否则带「主仓/总仓」视为主厂区仓。</summary>
        private static bool IsMainWarehouseName(string name)
        {
            // Blank names are not main, so auto-assignment puts them in the B area.
            if (string.IsNullOrWhiteSpace(name)) return false;
            // The checks run in order, so a name with the basement keyword is main even if it also
            // contains a store keyword.
            if (name.Contains("地库")) return true;
            // The store keywords are tested before the main-warehouse keywords, so a name with
            // both, such as 门店主仓, counts as a store warehouse.
            if (name.Contains("店面") || name.Contains("门店") || name.Contains("店库") || name.Contains("样板") || name.Contains("淘宝") || name.Contains("展厅")) return false;
            return name.Contains("主仓") || name.Contains("总仓");
        }

        /// <summary>按仓库名一键为 A/B 区自动分配。</summary>
        private void AutoAssignWarehouses()
        {
            // Only check states change while iterating, never the Items collection, so the foreach
            // is not disturbed.
            foreach (var item in _clbMain.Items)
            {
                bool toMain = IsMainWarehouseName(Convert.ToString(item));
                // Each warehouse gets opposite checks in the two lists; nothing is saved until the
                // next reconcile writes config.json.
                _clbMain.SetItemChecked(_clbMain.Items.IndexOf(item), toMain);
                int si = _clbStore.Items.IndexOf(item);
                // IndexOf returns -1 when the B list lacks the name, and that item is skipped.
                if (si >= 0) _clbStore.SetItemChecked(si, !toMain);
            }
            Log("已按仓库名自动分配 A/B 区。");
        }

        private void RefreshStockGrid()
        {
            // Before the first fetch there is nothing to show, so filter clicks do nothing.
            if (_fetch == null) return;
            var sel = new HashSet<string>(StringComparer.Ordinal);
            for (int i = 0; i < _clbFilter.Items.Count; i++)
                if (_clbFilter.GetItemChecked(i)) sel.Add(Convert.ToString(_clbFilter.Items[i]));
            // When no warehouse is checked, null is passed to BuildStockView instead of an empty
            // list.
            var items = StockReconcileEngine.BuildStockView(_fetch, sel.Count == 0 ? null : sel.ToList());

            // Layout is suspended while rows are cleared and re-added one by one.
            _gridStock.SuspendLayout();
            _gridStock.Rows.Clear();
            // Sorted by product name with an ordinal comparer, then by model with the default
            // comparer.
            foreach (var it in items.OrderBy(x => x.Product, StringComparer.Ordinal).ThenBy(x => x.Model))
            {
                _gridStock.Rows.Add(it.Code, it.Product, it.Model, it.AuxAttr, it.Category, it.Warehouse,
                    N(it.Qty), N(it.UsableQty), N(it.ReserveQty), N(it.InTransitQty));
            }
            _gridStock.ResumeLayout();
            SetStatus(string.Format(System.Globalization.CultureInfo.InvariantCulture, "库存现存量：{0:N0} 行（依仓库筛选）", items.Count));
        }

        // ---------------- 推送 6 表到门户 ----------------

        private async Task DoPushAsync(bool silent = false)
        {
            // Without a computed snapshot there is nothing to send; the manual button explains
            // why, the automatic call just returns.
            if (_lastSnap == null)
            {
                if (!silent) MessageBox.Show(this, "还没有算过对账。请先点「② 计算并导出 6 表」。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Config is reloaded on every push, so a token added to config.json after startup is
            // picked up without restarting.
            var cfg = ToolConfig.Load(Workbench.ConfigPath); cfg.Normalize();
            if (string.IsNullOrWhiteSpace(cfg.PortalToken))
            {
                // This log line is written even in silent mode, so the automatic push still
                // records why it was skipped.
                Log("[跳过] 未配置门户推送令牌（config.json 的 portalToken），6 张表只留在本地。");
                if (!silent) MessageBox.Show(this,
                    "还没有门户推送令牌。\n\n请到公司门户后台「数据推送」页复制令牌，填进 config.json 的 portalToken，再回来点推送。",
                    "缺少令牌", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // A local copy keeps the whole push on one snapshot even if _lastSnap is replaced
            // during the awaits.
            var snap = _lastSnap;
            // A missing summary gives an empty dictionary, and Rows then shows an em dash for
            // every table.
            var vc = snap.Summary != null ? snap.Summary.ViewCounts : new Dictionary<string, int>();
            if (!silent)
            {
                var ok = MessageBox.Show(this,
                    "即将把 6 张表推送到公司门户：\n\n" +
                    "① 主仓+店面仓\u3000\u3000\u3000" + Rows(vc, "t1") + " 行\n" +
                    "② 主仓+店面仓无进价 " + Rows(vc, "t2") + " 行\n" +
                    "③ 仅主仓\u3000\u3000\u3000\u3000\u3000" + Rows(vc, "t3") + " 行\n" +
                    "④ 仅主仓无进价\u3000\u3000" + Rows(vc, "t4") + " 行\n" +
                    "⑤ 补货说明\u3000\u3000\u3000\u3000" + Rows(vc, "t5") + " 行\n" +
                    "⑥ 全部对比明细\u3000\u3000" + Rows(vc, "t6") + " 行\n\n" +
                    "门户上原有的库存数据会整份替换（中途失败则保持上一版）。继续吗？",
                    "推送 6 表到门户", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (ok != DialogResult.OK) return;
            }

            // Disabled for the length of the push so the button cannot start a second push.
            _btnPush.Enabled = false;
            _bar.Style = ProgressBarStyle.Marquee;
            Log("");
            Log("==== 推送 6 表到门户 " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " ====");
            try
            {
                var pusher = new PortalPusher();
                // Rows are boxed into an object list; the board key, version, generation time,
                // operator and summary travel with them, and the batch size comes from config.
                var result = await pusher.PushBoardAsync(ReconcilePushStore.BoardKey, snap.Version, snap.GeneratedAt, snap.Operator ?? "",
                    snap.Summary, snap.Rows.Cast<object>().ToList(), "rows",
                    cfg.PortalUrl, cfg.PortalToken, cfg.PortalBatchSize,
                    onProgress: m => { SetStatus(m); Log(m); });

                // The outcome is saved for success and failure alike, together with the snapshot
                // version it refers to.
                ReconcilePushStore.SavePortalState(Workbench.AppDir, result.Ok, result.Accepted, result.Message, snap.Version);

                // Both outcome dialogs appear even in silent mode; silent only suppresses the
                // pre-checks, the confirmation and the exception dialog.
                if (result.Ok)
                {
                    Log("[完成] " + result.Message);
                    SetStatus("6 表已推送到门户 · 快照 v" + snap.Version + " · " + result.Parts + " 批");
                    MessageBox.Show(this, "推送完成。\n\n员工登录门户 → 数据中心 → 库存数据，六个页签就是这 6 张表。\n\n" + result.Message,
                        "推送成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    Log("[失败] " + result.Message);
                    SetStatus("推送失败：" + result.Message);
                    MessageBox.Show(this, result.Message, "推送失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                Log("[错误] " + ex.Message);
                SetStatus("推送异常：" + ex.Message);
                if (!silent) MessageBox.Show(this, ex.Message, "推送异常", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                _bar.Style = ProgressBarStyle.Continuous;
                // Re-enabled only while a snapshot exists, whatever the push outcome.
                _btnPush.Enabled = _lastSnap != null;
            }
        }

        private static string Rows(Dictionary<string, int> vc, string key)
        {
            // Formats with the current culture, for example 12345 becomes "12,345" on an English
            // locale; a missing key or null dictionary shows an em dash.
            int n; return vc != null && vc.TryGetValue(key, out n) ? n.ToString("N0") : "—";
        }

        // ---------------- ② 算并导出 ----------------

        private async Task DoReconcileAsync()
        {
            // The toolbar button stays disabled until a fetch succeeds, so this message is a
            // second guard.
            if (_fetch == null) { MessageBox.Show(this, "请先取数。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

            // Checked names come back in list order; the same lists drive the engine, the saved
            // config and the restock preview.
            var mainSel = CheckedItems(_clbMain);
            var storeSel = CheckedItems(_clbStore);
            // With both areas empty the run covers every warehouse, so the user is asked to
            // confirm.
            if (mainSel.Count == 0 && storeSel.Count == 0)
            {
                var ask = MessageBox.Show(this, "A 区和 B 区都没有勾选仓库，将按「全部仓库」计算。继续吗？", "提示",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (ask != DialogResult.OK) return;
            }
            // Any warehouse checked in both areas blocks the run, because each one must belong to
            // exactly one side.
            var dup = mainSel.Intersect(storeSel, StringComparer.Ordinal).ToList();
            if (dup.Count > 0)
            {
                MessageBox.Show(this, "以下仓库同时勾在了 A 区和 B 区，请只保留一边：\n\n" + string.Join("、", dup), "仓库重复",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // 记住这次的分配（供员工和下次使用）
            try
            {
                var cfg = ToolConfig.Load(Workbench.ConfigPath);
                cfg.ReconcileMainWarehouses = string.Join("|", mainSel);
                // Joined with '|', which ParseWarehouseList splits back, so a name containing '|',
                // ';' or ',' would return as several names.
                cfg.ReconcileStoreWarehouses = string.Join("|", storeSel);
                cfg.Save(Workbench.ConfigPath);
            }
            catch (Exception ex) { Log("保存仓库分配失败（不影响计算）：" + ex.Message); }

            // The timestamp has one-second resolution, so two runs in the same second produce the
            // same base path.
            string baseName = "库存销售对账_" + DateTime.Now.ToString("yyyyMMdd_HHmmss");
            string baseOut = Path.Combine(Workbench.OutputDir, baseName);

            try
            {
                Cursor = Cursors.WaitCursor; _bar.Style = ProgressBarStyle.Marquee;
                Log("");
                Log("==== 开始对账（A 区 " + mainSel.Count + " 仓 / B 区 " + storeSel.Count + " 仓）====");

                _lastSnap = null; _btnPush.Enabled = false;   // 上一次的推送快照作废，本次算好再生成
                var engine = new StockReconcileEngine();
                // Runs synchronously on the UI thread with CancellationToken.None, so the run
                // cannot be cancelled once started.
                _lastOutput = engine.Run(_fetch, mainSel, storeSel, baseOut,
                    m => { SetStatus(m); Log(m); }, CancellationToken.None);

                ShowResult(_lastOutput);
                _btnOpenDir.Enabled = true;

                Log("");
                Log("输出 6 个文件 → " + baseOut);
                foreach (var f in _lastOutput.Files) Log("   " + Path.GetFileName(f));

                // 生成推送快照，随后推到公司门户
                if (_lastOutput.Aggregate != null)
                {
                    var cfgForOp = ToolConfig.Load(Workbench.ConfigPath);
                    // 优先用本次登录账号；没有登录时退回配置里的用户名
                    string op = !string.IsNullOrWhiteSpace(_operator) ? _operator : (cfgForOp.UserName ?? "");
                    _lastSnap = ReconcileSnapshotBuilder.Build(_lastOutput.Aggregate, op);
                    // The snapshot is saved locally before any push; Save returns the file path
                    // for the log line.
                    string snapFile = ReconcilePushStore.Save(_lastSnap, Workbench.AppDir);
                    _btnPush.Enabled = true;
                    var vc = _lastSnap.Summary.ViewCounts;
                    Log("");
                    Log("6 表推送快照已存：" + Path.GetFileName(snapFile) + "（v" + _lastSnap.Version + "）");
                    // Get returns 0 for any table missing from ViewCounts, so the log line is
                    // always complete.
                    Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "  ①{0:N0} 行\u3000②{1:N0} 行\u3000③{2:N0} 行\u3000④{3:N0} 行\u3000⑤{4:N0} 行\u3000⑥{5:N0} 行",
                        Get(vc, "t1"), Get(vc, "t2"), Get(vc, "t3"), Get(vc, "t4"), Get(vc, "t5"), Get(vc, "t6")));
                }

                // 补价统计摘要
                var pf = _fetch.PriceFillStats;
                // The summary is logged only when the fetch recorded at least one price-fill
                // category.
                if (pf != null && pf.Count > 0)
                {
                    Log("");
                    Log("补价统计：" + string.Join("\u3000", pf.Select(kv => kv.Key + " " + kv.Value + " 条")));
                }

                SetStatus(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "对账完成：{0:N0} 个商品条，需补货 {1:N0} 件（{2:N0} 条），无进价 {3:N0} 条 · 用时 {4:0.0}s",
                    _lastOutput.TotalItems, _lastOutput.RestockQty, _lastOutput.RestockCount, _lastOutput.NoPriceCount, _lastOutput.ElapsedSeconds));
                // Switches to the reconcile tab so the cards and the restock preview are visible.
                _tabs.SelectedIndex = 1;
            }
            catch (Exception ex)
            {
                Log("[错误] " + ex.Message);
                MessageBox.Show(this, ex.Message, "对账失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Restores the cursor and progress bar whether the engine succeeded or threw.
                Cursor = Cursors.Default; _bar.Style = ProgressBarStyle.Continuous;
            }

            // 算好就自动推门户（没配令牌就只落在本地）
            if (_lastSnap != null)
            {
                // Config is reloaded here so the auto-push flag reflects the current file.
                var cfgAuto = ToolConfig.Load(Workbench.ConfigPath);
                if (cfgAuto.AutoPushReconcile)
                    await DoPushAsync(silent: true);
                else
                    Log("已关闭自动推送（config.json 的 autoPushReconcile=false），需要时点「③ 推送到门户」。");
            }
        }

        private static int Get(Dictionary<string, int> d, string key)
        {
            // Unlike Rows, returns 0 rather than a dash, for use in numeric format placeholders.
            int n; return d != null && d.TryGetValue(key, out n) ? n : 0;
        }

        private void ShowResult(ReconcileOutputResult r)
        {
            _valItems.Text = r.TotalItems.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            // The stock and pending totals come from the whole fetch, not from the A/B selection;
            // the other three cards come from the engine result.
            _valStock.Text = _fetch != null ? _fetch.StockQty.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "—";
            _valSale.Text = _fetch != null ? _fetch.SaleQty.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) : "—";
            _valRestock.Text = r.RestockQty.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            _valNoPrice.Text = r.NoPriceCount.ToString("N0", System.Globalization.CultureInfo.InvariantCulture);

            // The preview is rebuilt from the current A/B checks, which at this point are the same
            // ones passed to the engine.
            var items = _fetch == null ? new List<ReconcileItem>() : BuildRestockPreview();
            _gridRestock.SuspendLayout();
            _gridRestock.Rows.Clear();
            foreach (var it in items)
            {
                // The last column negates the remainder, so a remainder of -3 shows a suggested
                // restock of 3.
                int ri = _gridRestock.Rows.Add(it.Category, it.Code, it.Product, it.Model, it.AuxAttr, N(it.Qty), N(it.SaleQty), N(it.Rest), N(-it.Rest));
                // The preview only returns negative remainders, so in practice every row gets the
                // red text.
                if (it.Rest < 0)
                    _gridRestock.Rows[ri].DefaultCellStyle.ForeColor = Color.FromArgb(170, 50, 40);
            }
            _gridRestock.ResumeLayout();
        }

        /// <summary>补货预览：按当前 A/B 区勾选汇总库存与待发，取剩余量为负的前 500 条。</summary>
        private List<ReconcileItem> BuildRestockPreview()
        {
            var mainSel = new HashSet<string>(CheckedItems(_clbMain), StringComparer.Ordinal);
            var storeSel = new HashSet<string>(CheckedItems(_clbStore), StringComparer.Ordinal);
            // With nothing checked in either area, every stock row is included.
            bool restrict = mainSel.Count + storeSel.Count > 0;

            var dict = new Dictionary<string, ReconcileItem>(StringComparer.Ordinal);
            foreach (var s in _fetch.Stock)
            {
                bool inM = mainSel.Contains(s.Warehouse);
                bool inS = storeSel.Contains(s.Warehouse);
                // Stock rows whose warehouse is in neither area are skipped when any area is
                // checked.
                if (restrict && !inM && !inS) continue;
                ReconcileItem it;
                // Rows are merged by Key across warehouses; the first row seen supplies the
                // descriptive fields and the price.
                if (!dict.TryGetValue(s.Key, out it))
                {
                    it = new ReconcileItem { Code = s.Code, Product = s.Product, Model = s.Model, AuxAttr = s.AuxAttr, RawCategory = s.Category, Price = s.DealPrice };
                    dict[s.Key] = it;
                }
                it.Qty += s.Qty;
                // MainQty counts only the A-area part of the merged quantity.
                it.MainQty += (inM ? s.Qty : 0m);
            }
            // Sales are not filtered by warehouse, and sales with a blank code are dropped.
            foreach (var r in _fetch.Sales)
            {
                if (string.IsNullOrWhiteSpace(r.Code)) continue;
                ReconcileItem it;
                if (dict.TryGetValue(r.Key, out it)) { it.SaleQty += r.Qty; continue; }
                // A sale with no matching stock becomes an orphan item, its key split at the first
                // '|': "X001|A" gives code X001 and attribute A, and "X001" gives an empty
                // attribute.
                var parts = r.Key.Split(new[] { '|' }, 2);
                dict[r.Key] = new ReconcileItem { Code = parts[0], AuxAttr = parts.Length > 1 ? parts[1] : "", Product = r.Product, Model = r.Model, SaleQty = r.Qty, IsOrphan = true };
            }
            // Categories are assigned only after all merging, so orphans are classified from their
            // sales-side fields.
            foreach (var it in dict.Values) it.Category = StockReconcileEngine.Classify(it.RawCategory, it.Product, it.Model, it.AuxAttr);

            // Sorted ascending, so the most negative remainders come first and at most 500 rows
            // reach the grid.
            return dict.Values.Where(x => x.Rest < 0).OrderBy(x => x.Rest).Take(500).ToList();
        }

        private List<string> CheckedItems(CheckedListBox lb)
        {
            var outSet = new List<string>();
            for (int i = 0; i < lb.Items.Count; i++)
                if (lb.GetItemChecked(i)) outSet.Add(Convert.ToString(lb.Items[i]));
            return outSet;
        }

        private static List<string> ParseWarehouseList(string s)
        {
            // Accepts '|', ';' or ',' as separators and drops blanks, so "North| South;;East"
            // gives three names.
            var outSet = new List<string>();
            if (string.IsNullOrWhiteSpace(s)) return outSet;
            foreach (var w in s.Split(new[] { '|', ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = w.Trim(); if (t.Length > 0) outSet.Add(t);
            }
            return outSet;
        }

        private void OpenOutputDir()
        {
            // The last output folder is preferred while it exists; otherwise the base output
            // folder is used, created if missing.
            string dir = _lastOutput != null && Directory.Exists(_lastOutput.OutputDir) ? _lastOutput.OutputDir : Workbench.OutputDir;
            try
            {
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                // The path is quoted so folders with spaces reach Explorer as a single argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + dir + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { Log("打开目录失败：" + ex.Message); }
        }

        private void SetStatus(string text)
        {
            // Guards against calls made before BuildUi has created the label.
            if (_lblStatus != null) _lblStatus.Text = text;
        }

        private void Log(string text)
        {
            // Guards against calls made before BuildUi has created the log box.
            if (_txtLog == null) return;
            _txtLog.AppendText("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text + "\r\n");
        }

        private static string N(decimal v)
        {
            // Whole numbers show without decimals and others with two: 12 gives "12", 12.5 gives
            // "12.50", 1234567 gives "1,234,567".
            return v == Math.Truncate(v) ? ((long)v).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                                         : v.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        }

        private static readonly Color CText = Color.FromArgb(30, 30, 30);
        private static readonly Color CSub = Color.FromArgb(130, 130, 130);
        private static readonly Color CLine = Color.FromArgb(232, 235, 239);
        private static readonly Color CAccent = Color.FromArgb(20, 80, 160);
        private static readonly Color CAccentBg = Color.FromArgb(226, 240, 253);
        private static readonly Color CGreen = Color.FromArgb(30, 110, 60);
        private static readonly Color CCardBg = Color.FromArgb(247, 248, 250);
    }
}
