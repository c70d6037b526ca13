/*
 * Shows a full-window notice when the remote config marks the service closed. The whole layout is
 * built in code: a red top bar, a title, a subtitle, a content card with contact text, and a
 * single quit button. The title, content and contact fall back to fixed default texts when the
 * config leaves them blank, and a null config is replaced by an empty one. Closing is refused
 * unless the quit button has set _allowClose or the application itself is exiting, so the form
 * stays until the user presses quit.
 */
using DorriTix.Core.Update;

namespace DorriTix.App;

/// <summary>
/// 停运/公告页：服务端停运时，工作台弹出白底大标题公告，
/// 不显示任何功能按钮，仅保留「退出」按钮。
/// </summary>
public sealed class ServiceClosedForm : Form
{
    /// <summary>
    /// Set only by the quit button; OnFormClosing reads it to decide whether to allow the close.
    /// </summary>
    private bool _allowClose;

    public ServiceClosedForm(ServiceClosedConfig cfg)
    {
        // A null config becomes an empty one, so every text below falls back to its default.
        cfg ??= new ServiceClosedConfig();
        Text = "服务暂停公告 · 慕思PC工作台";
        Width = 820; Height = 560;
        MinimumSize = new System.Drawing.Size(700, 480);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        MinimizeBox = false;
        ControlBox = false; // 不允许关闭，防止绕过
        ShowInTaskbar = true;
        BackColor = System.Drawing.Color.White;
        Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);

        // 顶部红条
        var bar = new Panel { Dock = DockStyle.Top, Height = 8, BackColor = System.Drawing.Color.FromArgb(192, 57, 43) };
        Controls.Add(bar);

        // 大标题
        var title = new Label
        {
            Text = string.IsNullOrWhiteSpace(cfg.NoticeTitle) ? "服务暂停公告" : cfg.NoticeTitle!,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 22f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.FromArgb(192, 57, 43),
            AutoSize = true,
            Location = new System.Drawing.Point(52, 48)
        };
        Controls.Add(title);

        var sub = new Label
        {
            Text = "慕思PC工作台当前已暂停使用",
            Font = new System.Drawing.Font("Microsoft YaHei UI", 11f),
            ForeColor = System.Drawing.Color.FromArgb(119, 119, 119),
            AutoSize = true,
            Location = new System.Drawing.Point(54, 92)
        };
        Controls.Add(sub);

        // 正文卡片
        var card = new Panel
        {
            Location = new System.Drawing.Point(48, 132),
            Size = new System.Drawing.Size(724, 268),
            BackColor = System.Drawing.Color.FromArgb(247, 249, 250)
        };
        // AutoSize is off with a fixed 680 by 180 size, so the text wraps inside this box and
        // anything that doesn't fit is cut off.
        var content = new Label
        {
            Text = string.IsNullOrWhiteSpace(cfg.NoticeContent) ? "本工作台服务已暂停，由此带来的不便敬请谅解。" : cfg.NoticeContent!,
            Font = new System.Drawing.Font("Microsoft YaHei UI", 12f),
            ForeColor = System.Drawing.Color.FromArgb(51, 51, 51),
            AutoSize = false,
            Location = new System.Drawing.Point(22, 22),
            Size = new System.Drawing.Size(680, 180)
        };
        var contact = new Label
        {
            Text = "联系方式：" + (string.IsNullOrWhiteSpace(cfg.Contact) ? "请联系公司管理员" : cfg.Contact),
            Font = new System.Drawing.Font("Microsoft YaHei UI", 11f),
            ForeColor = System.Drawing.Color.FromArgb(85, 85, 85),
            AutoSize = false,
            Location = new System.Drawing.Point(22, 214),
            Size = new System.Drawing.Size(680, 34)
        };
        card.Controls.Add(content);
        card.Controls.Add(contact);
        Controls.Add(card);

        // 退出按钮（唯一操作）：关闭工作台
        var quit = new Button
        {
            Text = "退 出",
            Font = new System.Drawing.Font("Microsoft YaHei UI", 12f, System.Drawing.FontStyle.Bold),
            ForeColor = System.Drawing.Color.White,
            FlatStyle = FlatStyle.Flat,
            BackColor = System.Drawing.Color.FromArgb(192, 57, 43),
            Size = new System.Drawing.Size(180, 46),
            Location = new System.Drawing.Point((ClientSize.Width - 180) / 2, 440)
        };
        // The button's horizontal position was computed once from the client width at construction
        // time. The fixed border keeps the user from resizing the window.
        quit.FlatAppearance.BorderSize = 0;
        // The flag must be set before Close, otherwise OnFormClosing would cancel this close as
        // well.
        quit.Click += (s, e) => { _allowClose = true; Close(); };
        Controls.Add(quit);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only an application exit call gets through without the flag. Every other reason,
        // including the user closing keys and Windows shutdown, is cancelled.
        if (!_allowClose && e.CloseReason != CloseReason.ApplicationExitCall)
        {
            e.Cancel = true;
        }
        base.OnFormClosing(e);
    }
}
