/*
 * Shows a modal login dialog that is pre-filled from the config file and, on success, closes with
 * DialogResult.OK. The login button and Enter in the password or server box both go through
 * DoLoginAsync, which the _busy flag guards. That method overlays the typed values on a freshly
 * loaded config and awaits WorkbenchSession.LoginAsync. The config file is written only after a
 * successful login: with the password if "remember" is checked, and with a blank password
 * otherwise.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using DorriTix.Core;

namespace DorriTix.App;

/// <summary>统一登录窗口：账号 / 密码 / 服务器地址（服务端业务唯一入口）。</summary>
public class LoginForm : Form
{
    /// <summary>true = 切换账号模式。</summary>
    public bool SwitchMode { get; set; }

    /// <summary>
    /// The path is read once at construction; every later load and save uses this same file.
    /// </summary>
    private readonly string _cfgPath = Workbench.ConfigPath;
    private TextBox _txtUser = null!;
    private TextBox _txtPwd = null!;
    private TextBox _txtBaseUrl = null!;
    private CheckBox _chkRemember = null!;
    private Button _btnLogin = null!;
    private Button _btnExit = null!;
    private Label _lblMsg = null!;
    /// <summary>
    /// This flag is true while a login is in flight. It blocks repeat logins and stops Escape from
    /// closing the dialog.
    /// </summary>
    private bool _busy;

    public LoginForm()
    {
        Text = "慕思PC工作台 · 登录";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(430, 296);
        BackColor = Color.White;
        Font = new Font("Microsoft YaHei UI", 9f);
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        KeyPreview = true;
        // There is no accept button; Enter is handled by the text-box KeyDown handlers below
        // instead.
        AcceptButton = null!;

        Build();
        Load += (_, _) => LoadConfig();   // SwitchMode 由对象初始化器在构造之后才设置
    }

    private void Build()
    {
        var lblTitle = new Label
        {
            Text = "慕思PC工作台",
            Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
            ForeColor = Color.FromArgb(30, 30, 30),
            AutoSize = true,
            Location = new Point(24, 22)
        };
        var lblSub = new Label
        {
            Text = "登录后可使用「预留补录」「进销查询」等全部功能",
            Font = new Font("Microsoft YaHei UI", 9f),
            ForeColor = Color.FromArgb(130, 130, 130),
            AutoSize = true,
            Location = new Point(26, 58)
        };
        var line = new Panel { BackColor = Color.FromArgb(232, 235, 239), Location = new Point(24, 86), Size = new Size(382, 1) };

        var lblUser = new Label { Text = "账号", AutoSize = true, Location = new Point(26, 104), ForeColor = Color.FromArgb(70, 70, 70) };
        _txtUser = new TextBox { Location = new Point(96, 100), Width = 310, Font = new Font("Microsoft YaHei UI", 10f) };

        var lblPwd = new Label { Text = "密码", AutoSize = true, Location = new Point(26, 140), ForeColor = Color.FromArgb(70, 70, 70) };
        _txtPwd = new TextBox { Location = new Point(96, 136), Width = 310, UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei UI", 10f) };

        var lblBase = new Label { Text = "服务端", AutoSize = true, Location = new Point(26, 176), ForeColor = Color.FromArgb(70, 70, 70) };
        _txtBaseUrl = new TextBox { Location = new Point(96, 172), Width = 310, Font = new Font("Microsoft YaHei UI", 10f) };

        _chkRemember = new CheckBox
        {
            Text = "记住密码（保存在程序目录 config.json）",
            Checked = true,
            AutoSize = true,
            Location = new Point(96, 206),
            ForeColor = Color.FromArgb(90, 90, 90)
        };

        _lblMsg = new Label
        {
            Text = "",
            AutoSize = false,
            Location = new Point(26, 234),
            Size = new Size(380, 20),
            ForeColor = Color.FromArgb(180, 60, 60),
            Font = new Font("Microsoft YaHei UI", 9f)
        };

        _btnLogin = new Button
        {
            Text = "登 录",
            Location = new Point(226, 256),
            Size = new Size(88, 30),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Microsoft YaHei UI", 9.5f)
        };
        _btnLogin.FlatAppearance.BorderColor = Color.FromArgb(120, 160, 210);
        _btnLogin.Click += async (_, _) => await DoLoginAsync();

        // Because this button sets DialogResult, a click closes the dialog with Cancel when it is
        // shown modally, without any click handler.
        _btnExit = new Button
        {
            Text = "退 出",
            Location = new Point(322, 256),
            Size = new Size(84, 30),
            FlatStyle = FlatStyle.Flat,
            DialogResult = DialogResult.Cancel
        };
        _btnExit.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);

        Controls.Add(lblTitle);
        Controls.Add(lblSub);
        Controls.Add(line);
        Controls.Add(lblUser);
        Controls.Add(_txtUser);
        Controls.Add(lblPwd);
        Controls.Add(_txtPwd);
        Controls.Add(lblBase);
        Controls.Add(_txtBaseUrl);
        Controls.Add(_chkRemember);
        Controls.Add(_lblMsg);
        Controls.Add(_btnLogin);
        Controls.Add(_btnExit);

        KeyDown += (_, e) =>
        {
            // KeyPreview lets the form see Escape before the focused control. The busy check keeps
            // the dialog open while a login is pending.
            if (e.KeyCode == Keys.Escape && !_busy)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };

        _txtUser.KeyDown += (_, e) =>
        {
            // Setting SuppressKeyPress stops Enter from reaching the text box; in the user box,
            // Enter only moves focus to the password box.
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _txtPwd.Focus(); }
        };
        _txtPwd.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await DoLoginAsync(); }
        };
        _txtBaseUrl.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; await DoLoginAsync(); }
        };
    }

    private void LoadConfig()
    {
        ToolConfig cfg;
        // If the file cannot be read, empty defaults are used so the dialog still opens.
        try { cfg = ToolConfig.Load(_cfgPath); }
        catch { cfg = new ToolConfig(); }

        _txtUser.Text = cfg.UserName;
        _txtPwd.Text = cfg.Password;
        _txtBaseUrl.Text = cfg.BaseUrl;

        Text = SwitchMode ? "慕思PC工作台 · 切换账号" : "慕思PC工作台 · 登录";
        // The prompt appears only when no user name is saved.
        if (string.IsNullOrWhiteSpace(cfg.UserName))
            _lblMsg.Text = "请输入 ERP 账号与密码";
    }

    private async Task DoLoginAsync()
    {
        // This covers the case where a click and an Enter key press arrive together; the second
        // call returns at once.
        if (_busy) return;

        var user = _txtUser.Text.Trim();
        // Unlike the user name and server address, the password is not trimmed, so leading and
        // trailing spaces are sent as typed.
        var pwd = _txtPwd.Text;
        var baseUrl = _txtBaseUrl.Text.Trim();

        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pwd))
        {
            SetMsg("请填写账号与密码。", true);
            return;
        }

        SetBusy(true);
        SetMsg("正在登录 " + user + " …", false);

        try
        {
            // Unlike LoadConfig, there is no fallback here: a load error is reported as a login
            // failure.
            var cfg = ToolConfig.Load(_cfgPath);
            cfg.UserName = user;
            cfg.Password = pwd;
            // A blank server box keeps the address already stored in the file.
            if (!string.IsNullOrWhiteSpace(baseUrl)) cfg.BaseUrl = baseUrl;
            // Normalize runs before both login and saving, so both use the same normalized values.
            cfg.Normalize();

            await WorkbenchSession.LoginAsync(cfg);

            if (_chkRemember.Checked)
            {
                cfg.Save(_cfgPath);
            }
            else
            {
                // The config is reloaded from the file rather than reusing cfg, so the saved file
                // gets the user name and normalized server address with an empty password. All
                // other settings keep their stored values.
                var mem = ToolConfig.Load(_cfgPath);
                mem.UserName = user;
                mem.Password = "";
                mem.BaseUrl = cfg.BaseUrl;
                mem.Save(_cfgPath);
            }

            // The form is left in its busy state on success, since it closes right away.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            SetMsg("登录失败：" + ex.Message, true);
            // Controls are re-enabled only on failure. The password is then selected so the user
            // can retype it straight away.
            SetBusy(false);
            _txtPwd.SelectAll();
            _txtPwd.Focus();
        }
    }

    private void SetMsg(string msg, bool error)
    {
        // Errors are shown in red and progress messages in gray.
        _lblMsg.ForeColor = error ? Color.FromArgb(180, 60, 60) : Color.FromArgb(110, 110, 110);
        _lblMsg.Text = msg;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        _txtUser.Enabled = !busy;
        _txtPwd.Enabled = !busy;
        _txtBaseUrl.Enabled = !busy;
        _chkRemember.Enabled = !busy;
        _btnLogin.Enabled = !busy;
        // The exit button is disabled as well, so the dialog cannot be cancelled while a login is
        // pending.
        _btnExit.Enabled = !busy;
        _btnLogin.Text = busy ? "登录中…" : "登 录";
        UseWaitCursor = busy;
    }
}
