/*
 * A single host panel swaps between a card list of export features and two sub-pages. Each
 * sub-page is created once on first use and then reused. The list page is built on the first
 * ShowList and kept. Each sub-page's Back callback calls ShowList, which re-adds the list and
 * re-reads the local purchase state to refresh the summary line. Cards for planned features get a
 * disabled button with no click handler.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using DorriTix.Core;
using DorriTix.Core.Push;

namespace DorriTix.App.Modules
{
    /// <summary>
    /// 数据推送专属面板：工作台右栏的一个面板。
    /// 顶部是「功能列表」—— 各数据推送功能以卡片排列；
    /// 点「采购数据推送」进入 PurchasePushPanel，点「库存现存量」进入 StockPanel，子页面通过 Back 返回功能列表。
    /// </summary>
    public class DataPushPanel : UserControl
    {
        /// <summary>
        /// Palette shared by the header, the state bar and the cards.
        /// </summary>
        private static readonly Color CText = Color.FromArgb(30, 30, 30);
        private static readonly Color CSub = Color.FromArgb(130, 130, 130);
        private static readonly Color CLine = Color.FromArgb(232, 235, 239);
        private static readonly Color CAccent = Color.FromArgb(20, 80, 160);
        private static readonly Color CAccentBg = Color.FromArgb(226, 240, 253);
        private static readonly Color CCardBg = Color.FromArgb(247, 248, 250);

        /// <summary>
        /// Holds exactly one child at a time: the list page or one sub-page.
        /// </summary>
        private Panel _host;        // 承载列表或子功能面板
        private Panel _listView;    // 功能列表页
        private PurchasePushPanel _purchaseView;
        private StockPanel _stockView;
        /// <summary>
        /// Created in BuildStateBar, so it exists only after BuildListView. ShowList builds the
        /// list before calling RefreshState, which keeps that order.
        /// </summary>
        private Label _lblState;

        public DataPushPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // BuildUi must run first because ShowList adds into _host.
            BuildUi();
            ShowList();
        }

        private void BuildUi()
        {
            _host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            Controls.Add(_host);
        }

        // ---------- 功能列表页 ----------

        private Control BuildHeader()
        {
            var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.White };
            var title = new Label
            {
                Text = "数据推送",
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(18, 14)
            };
            // Placed at a fixed point to the right of the title rather than by a layout panel.
            var badge = new Label
            {
                Text = "v" + Workbench.Version,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                BackColor = CAccentBg,
                ForeColor = CAccent,
                AutoSize = true,
                Padding = new Padding(6, 3, 6, 3),
                Location = new Point(94, 19)
            };
            var sub = new Label
            {
                Text = "从金蝶采集不敏感数据 → 生成板块快照存本地 → 推送到公司门户，员工用门户账号自助查询（绕开金蝶复杂权限）。",
                Font = new Font("Microsoft YaHei UI", 8.5F),
                ForeColor = CSub,
                AutoSize = true,
                Location = new Point(20, 45)
            };
            var line = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CLine };
            head.Controls.Add(title);
            head.Controls.Add(badge);
            head.Controls.Add(sub);
            head.Controls.Add(line);
            return head;
        }

        private Control BuildStateBar()
        {
            var bar = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.White, Padding = new Padding(18, 6, 18, 6) };
            _lblState = new Label
            {
                Dock = DockStyle.Fill,
                Text = "上次采集：—",
                Font = new Font("Microsoft YaHei UI", 9F),
                ForeColor = Color.FromArgb(90, 90, 90),
                TextAlign = ContentAlignment.MiddleLeft,
            };
            bar.Controls.Add(_lblState);
            return bar;
        }

        private void BuildListView()
        {
            _listView = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

            // Top-down with no wrapping and with AutoScroll, so cards stack in one column and
            // scroll vertically.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                BackColor = Color.White,
                Padding = new Padding(14, 4, 14, 14)
            };

            // The anonymous delegate converts ShowPurchase into the Action the card expects.
            flow.Controls.Add(BuildFeatureCard(
                "采购数据推送", "可用", true,
                "采集全部采购订单：表头 13 项（单据编号 / 单据类型 / 创建人 / 订单日期 / 客户 / 采购员 / 数据状态 / 总部合同号 / 总部合同状态 / 总部终审时间 / 预计交货日期 / 交货日期 / 备注）+ 每单商品分录 6 项（商品编码 / 商品 / 规格型号 / 采购数量 / 采购入库量 / 辅助属性），存本地 JSON + CSV。",
                "打开采集页",
                delegate { ShowPurchase(); }));

            flow.Controls.Add(BuildFeatureCard(
                "库存现存量", "可用", true,
                "两张视图共用一次取数：①各仓库现存量 / 可用量 / 预留量 / 在途量（员工查库存不必再开金蝶库存报表权限）；②库存销售对账 —— 库存 − 销售合同待发量 = 剩余量，按 A 区主仓 / B 区店面仓两套视图导出 6 张表。",
                "打开库存页",
                delegate { ShowStock(); }));

            flow.Controls.Add(BuildFeatureCard(
                "商品资料", "规划中", false,
                "商品编码 / 名称 / 规格型号 / 辅助属性 / 条码 / 单位等基础档案。", "尚未开放", null));

            flow.Controls.Add(BuildFeatureCard(
                "单据进度", "规划中", false,
                "销售合同的已出库 / 待出库 / 交货日期等进度信息。", "尚未开放", null));

            // WinForms docks controls in reverse order of addition. The header (added last) takes
            // the top first, the state bar goes below it, and the flow fills the rest.
            _listView.Controls.Add(flow);
            _listView.Controls.Add(BuildStateBar());
            _listView.Controls.Add(BuildHeader());
        }

        /// <summary>一张功能卡片：左侧是标题 + 描述，右侧是按钮（enabled=false 表示规划中、按钮置灰）。</summary>
        private Panel BuildFeatureCard(string title, string badgeText, bool enabled, string desc, string buttonText, Action onClick)
        {
            var borderColor = enabled ? Color.FromArgb(190, 214, 240) : Color.FromArgb(226, 229, 233);
            // Fixed width, so cards do not stretch with the panel.
            var card = new Panel
            {
                Width = 1020,
                Height = 108,
                BackColor = enabled ? Color.White : Color.FromArgb(252, 252, 253),
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 0, 10),
                Padding = new Padding(16, 12, 16, 12)
            };

            var titleRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 26,
                WrapContents = false,
                AutoSize = false
            };
            var lblTitle = new Label
            {
                Text = title,
                Font = new Font("Microsoft YaHei UI", 12F, FontStyle.Bold),
                ForeColor = enabled ? CText : Color.FromArgb(150, 150, 150),
                AutoSize = true,
                Padding = new Padding(0, 2, 0, 0)
            };
            var lblBadge = new Label
            {
                Text = badgeText,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                BackColor = enabled ? CAccentBg : Color.FromArgb(243, 244, 246),
                ForeColor = enabled ? CAccent : Color.FromArgb(150, 150, 150),
                AutoSize = true,
                Padding = new Padding(6, 3, 6, 3),
                Margin = new Padding(10, 3, 0, 0)
            };
            titleRow.Controls.Add(lblTitle);
            titleRow.Controls.Add(lblBadge);

            var lblDesc = new Label
            {
                Text = desc,
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                ForeColor = enabled ? Color.FromArgb(100, 100, 100) : Color.FromArgb(170, 170, 170),
                Padding = new Padding(2, 6, 120, 0)
            };

            var btn = new Button
            {
                Text = buttonText,
                Size = new Size(112, 30),
                FlatStyle = FlatStyle.Flat,
                Enabled = enabled,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Cursor = enabled ? Cursors.Hand : Cursors.Default,
                BackColor = enabled ? CAccentBg : Color.FromArgb(247, 248, 250),
                ForeColor = enabled ? CAccent : Color.FromArgb(160, 160, 160),
            };
            btn.FlatAppearance.BorderColor = borderColor;
            // A handler is attached only for enabled cards with a callback. Planned cards pass
            // null and stay inert.
            if (enabled && onClick != null) btn.Click += (s, e) => onClick();

            var rightHost = new Panel { Dock = DockStyle.Right, Width = 124, BackColor = Color.Transparent };
            btn.Location = new Point(6, 26);
            rightHost.Controls.Add(btn);

            // The description is added first so it docks last and fills the space left by the
            // title row (top) and the button column (right).
            card.Controls.Add(lblDesc);
            card.Controls.Add(rightHost);
            card.Controls.Add(titleRow);
            return card;
        }

        // ---------- 页面切换 ----------

        private void ShowList()
        {
            // Built once; later calls reuse the same list page.
            if (_listView == null) BuildListView();
            _host.SuspendLayout();
            // Controls.Clear detaches without disposing, so the list and sub-pages keep their
            // state between switches.
            _host.Controls.Clear();
            _listView.Dock = DockStyle.Fill;
            _host.Controls.Add(_listView);
            _host.ResumeLayout();
            // Re-read on every return to the list, so a collection just run on the purchase page
            // shows up immediately.
            RefreshState();
        }

        private void ShowPurchase()
        {
            if (_purchaseView == null)
            {
                _purchaseView = new PurchasePushPanel();
                // Back is wired once at creation; the sub-page calls it to return here.
                _purchaseView.Back = ShowList;
            }
            _host.SuspendLayout();
            _host.Controls.Clear();
            _purchaseView.Dock = DockStyle.Fill;
            _host.Controls.Add(_purchaseView);
            _host.ResumeLayout();
        }

        private void ShowStock()
        {
            if (_stockView == null)
            {
                _stockView = new StockPanel();
                _stockView.Back = ShowList;
            }
            _host.SuspendLayout();
            _host.Controls.Clear();
            _stockView.Dock = DockStyle.Fill;
            _host.Controls.Add(_stockView);
            _host.ResumeLayout();
        }

        // ---------- 状态栏 ----------

        private void RefreshState()
        {
            try
            {
                // A null result means no purchase collection has been saved yet.
                var idx = PushStore.LoadPurchaseState(Workbench.AppDir);
                if (idx == null)
                {
                    _lblState.Text = "上次采集：尚未采集过 —— 点下面「采购数据推送 → 打开采集页」开始第一次采集。";
                    _lblState.ForeColor = CSub;
                    return;
                }
                // A missing lastRunAt becomes "". Text that parses as a date is reformatted;
                // anything else is shown as-is.
                var last = Convert.ToString(idx["lastRunAt"] ?? "");
                DateTime dt;
                if (DateTime.TryParse(last, out dt)) last = dt.ToString("yyyy-MM-dd HH:mm:ss");
                var bills = Num(idx["billCount"]);
                var entries = Num(idx["entryCount"]);
                // A missing version shows as "v?".
                var ver = Convert.ToString(idx["version"] ?? "?");
                var qty = Num(idx["totalQty"]);
                var ins = Num(idx["totalInstockQty"]);
                // Invariant culture keeps the layout fixed; the numbers are already formatted by
                // Num.
                _lblState.Text = string.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "上次采集：{0}　·　{1} 张采购订单 / {2} 条分录　·　采购数量 {3} / 入库量 {4}　·　快照 v{5}",
                    last, bills, entries, qty, ins, ver);
                _lblState.ForeColor = Color.FromArgb(70, 110, 70);
            }
            catch (Exception)
            {
                // Any failure, including a malformed index, ends in this fallback line instead of
                // breaking the panel.
                _lblState.Text = "上次采集：读取本地索引失败（不影响采集）。";
                _lblState.ForeColor = CSub;
            }
        }

        private static string Num(JToken t)
        {
            // Null or JSON null gives "0", and non-numeric text is returned unchanged. Whole
            // values get thousands separators and no decimals (12345.0 → "12,345"). Other values
            // get two decimals (3.456 → "3.46").
            if (t == null || t.Type == JTokenType.Null) return "0";
            double d;
            if (!double.TryParse(Convert.ToString(t), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out d))
                return Convert.ToString(t);
            // A tolerance of 1e-9 treats values like 5.0000000001 as whole.
            if (Math.Abs(d - Math.Round(d)) < 1e-9)
                return ((long)Math.Round(d)).ToString("N0", System.Globalization.CultureInfo.InvariantCulture);
            return d.ToString("N2", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
