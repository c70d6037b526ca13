/*
 * Builds a static home screen: a title and subtitle at fixed positions, a three-column row of
 * module cards, and a footer hint. Each card's button only reports a fixed module name through the
 * OpenModule callback, so the host decides what opening a module means. The panel keeps no other
 * state, and its whole layout is built once in the constructor.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DorriTix.App;

/// <summary>工具箱首页：模块卡片入口。</summary>
public class HomePanel : UserControl
{
    /// <summary>
    /// The callback can be assigned at any time after construction, because each button reads it
    /// when clicked rather than when the card is built.
    /// </summary>
    public Action<string>? OpenModule;   // 传入模块名，打开由宿主处理

    public HomePanel()
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        // Build runs only here, so calling it again would add a second full set of controls on top
        // of the first.
        Build();
    }

    private void Build()
    {
        // The title and subtitle are not docked; they sit at absolute positions near the top of
        // the panel.
        var title = new Label
        {
            Text = "慕思家具 ERP PC 工具集",
            Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 30, 30),
            AutoSize = true,
            Location = new Point(24, 20)
        };
        var sub = new Label
        {
            Text = "打开程序先登录 ERP 账号，登录后预留补录、进销查询、数据推送统一在一个工作台完成，共用同一套会话、配置与日志体系。",
            Font = new Font("Microsoft YaHei UI", 9f),
            ForeColor = Color.FromArgb(130, 130, 130),
            AutoSize = true,
            Location = new Point(24, 52)
        };

        // The 84-pixel top padding keeps the cards below the absolutely placed title (y 20) and
        // subtitle (y 52). The 40-pixel bottom padding leaves room for the bottom-docked footer.
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Padding = new Padding(0, 84, 0, 40),
            BackColor = Color.White
        };
        // The three percentages add up to exactly 100 (33.34 + 33.33 + 33.33), so the columns
        // share the full width.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33f));

        // Each lambda uses a null-conditional call, so a click does nothing while OpenModule is
        // unassigned. Cells are addressed as (column, row); the cards use columns 0, 1 and 2 of
        // the single row.
        grid.Controls.Add(BuildCard(
            "预留补录助手",
            "已集成 · v1.2.9",
            Color.FromArgb(220, 245, 228), Color.FromArgb(30, 110, 60),
            "找出「应预留而未预留」的订单商品行，按四档优先级批量补录回 ERP。",
            new[] { "· 只读扫描生成候选清单，先核对再写入", "· 一键补录 + 试运行，全程留痕可回滚", "· 老单续期、仓库服务端动态拉取" },
            () => OpenModule?.Invoke("预留补录")), 0, 0);

        grid.Controls.Add(BuildCard(
            "进销查询 · 商品进销存对比",
            "已集成 · v1.3.9",
            Color.FromArgb(226, 240, 253), Color.FromArgb(20, 80, 160),
            "输入商品编码 / 名称 / 拼音缩写，统计这个商品的采购量、入库量、出库量并做对比。",
            new[] { "· 采购 = 采购订单；入库 = 采购入库单 + 其他入库单", "· 出库 = 销售出库单 + 其他出库单；支持扫码枪", "· 净结存 / 采购待入库 / 出库超入库 差异分析，明细可导出 CSV" },
            () => OpenModule?.Invoke("进销查询")), 1, 0);

        grid.Controls.Add(BuildCard(
            "数据推送",
            "新增 · v1.5.0",
            Color.FromArgb(255, 237, 213), Color.FromArgb(180, 90, 20),
            "从金蝶采集不敏感数据，生成快照推送到公司门户，员工用门户账号自助查询。",
            new[] { "· 采集只读，不写入金蝶任何数据", "· 首个板块：采购订单（表头 10 项 + 商品分录 6 项）", "· 快照存本地 JSON / CSV，可先核对再推门户" },
            () => OpenModule?.Invoke("数据推送")), 2, 0);

        var footer = new Label
        {
            Text = "提示：账号在程序启动的登录窗填写，全工作台共用；右上角可随时切换账号。每次写操作都有完整日志，可回滚。",
            Font = new Font("Microsoft YaHei UI", 9f),
            ForeColor = Color.FromArgb(150, 150, 150),
            AutoSize = true,
            Dock = DockStyle.Bottom
        };

        Controls.Add(title);
        Controls.Add(sub);
        Controls.Add(footer);
        Controls.Add(grid);
    }

    /// <summary>
    /// The card fills its grid cell. The description and bullet labels have fixed heights of 46 and
    /// 72, so text longer than that is cut off instead of making the card taller.
    /// </summary>
    private Panel BuildCard(string title, string badge, Color badgeBack, Color badgeFore,
        string desc, string[] bullets, Action onClick)
    {
        var card = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            BorderStyle = BorderStyle.FixedSingle,
            Margin = new Padding(10),
            Padding = new Padding(20)
        };

        // 标题行 + 角标
        var head = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 32,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false
        };
        head.Controls.Add(new Label
        {
            Text = title,
            Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 30, 30),
            AutoSize = true,
            Padding = new Padding(0, 3, 0, 0)
        });
        head.Controls.Add(new Label
        {
            Text = badge,
            Font = new Font("Microsoft YaHei UI", 8.5f),
            BackColor = badgeBack,
            ForeColor = badgeFore,
            AutoSize = true,
            Padding = new Padding(6, 4, 6, 4),
            Margin = new Padding(10, 5, 0, 0)
        });

        var desc_ = new Label
        {
            Text = desc,
            Dock = DockStyle.Top,
            Height = 46,
            Font = new Font("Microsoft YaHei UI", 9f),
            ForeColor = Color.FromArgb(90, 90, 90),
            Padding = new Padding(0, 8, 0, 0)
        };

        // All bullets are joined into one multi-line label; three short lines fit in the 72-pixel
        // height.
        var bul = new Label
        {
            Text = string.Join(Environment.NewLine, bullets),
            Dock = DockStyle.Top,
            Height = 72,
            Font = new Font("Microsoft YaHei UI", 9f),
            ForeColor = Color.FromArgb(130, 130, 130),
            Padding = new Padding(0, 6, 0, 0)
        };

        // 按钮放在卡片底部
        var btnPanel = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        var btn = new Button
        {
            Text = "进入模块",
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(226, 240, 253),
            ForeColor = Color.FromArgb(20, 80, 160),
            Size = new Size(96, 30),
            Location = new Point(20, 8),
            Cursor = Cursors.Hand
        };
        btn.FlatAppearance.BorderColor = Color.FromArgb(150, 190, 230);
        // onClick is captured separately for each card, so each button raises only its own module
        // name.
        btn.Click += (_, _) => onClick();
        btnPanel.Controls.Add(btn);

        // WinForms docks controls in reverse z-order, and controls added later sit further back.
        // The button strip, bullets, description and head are therefore added in reverse, so the
        // top-docked parts stack head, then description, then bullets, with the button strip at
        // the bottom.
        card.Controls.Add(btnPanel);
        card.Controls.Add(bul);
        card.Controls.Add(desc_);
        card.Controls.Add(head);
        return card;
    }
}
