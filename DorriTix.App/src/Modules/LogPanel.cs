/*
 * Shows the cross-session operation log that modules write through OperationLog as a read-only
 * grid filtered by date range and operator. The constructor builds the controls and then calls
 * Reload. Reload loads every record into _all, rebuilds the operator choices and calls
 * ApplyFilter. Changing either combo box reruns only ApplyFilter, which filters _all in memory and
 * passes the result to Render. Render stores each record in its row's Tag, so a double-click can
 * open that record's Path, or the log folder when the Path is blank or missing. Clearing calls
 * OperationLog.Clear after confirmation and then reloads.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorriTix.Core;
using DorriTix.Core.Log;

namespace DorriTix.App.Modules
{
    /// <summary>
    /// 执行日志：所有模块共用的操作记录列表（Core.Log.OperationLog）。
    /// 这里是跨会话累计的完整操作历史
    /// （预留补录的执行结果日志、进销查询的查询结果日志），由各模块写入。
    /// </summary>
    public class LogPanel : UserControl
    {
        private ComboBox _cmbDate;
        private ComboBox _cmbOperator;
        private Button _btnRefresh;
        private Button _btnClear;
        private Button _btnOpenRoot;
        private DataGridView _grid;
        private Label _lblEmpty;
        private Label _lblCount;
        /// <summary>
        /// Holds every record from the last Reload, unfiltered. ApplyFilter reads it, and the count
        /// label and ClearLog compare against it.
        /// </summary>
        private List<OperationRecord> _all = new List<OperationRecord>();

        public LogPanel()
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F);
            BuildUi();
            // Must come after BuildUi, because Reload fills _cmbOperator and ApplyFilter writes to
            // the grid and labels.
            Reload();
        }

        private void BuildUi()
        {
            // ---------- 顶部：标题 + 说明 ----------
            var head = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.White };
            var lblTitle = new Label
            {
                Text = "执行日志",
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold),
                ForeColor = CText,
                AutoSize = true,
                Location = new Point(18, 12)
            };
            // The badge sits at a fixed x of 104 beside the title; it is not positioned from the
            // title's measured width.
            var lblVer = new Label
            {
                Text = "v" + DorriTix.Core.Workbench.Version,
                Font = new Font("Microsoft YaHei UI", 8.5F),
                BackColor = CAccentBg,
                ForeColor = CAccent,
                AutoSize = true,
                Padding = new Padding(6, 3, 6, 3),
                Location = new Point(104, 17)
            };
            var lblHint = new Label
            {
                Text = "所有模块的关键操作都在这里留痕：预留补录（成功预留多少产品）、进销查询（查了哪个商品的进销存）；双击一行可打开对应的日志 / 输出目录。",
                Font = new Font("Microsoft YaHei UI", 8.5F),
                ForeColor = CSub,
                AutoSize = true,
                Location = new Point(20, 40)
            };
            var headLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CLine };
            head.Controls.Add(lblTitle);
            head.Controls.Add(lblVer);
            head.Controls.Add(lblHint);
            head.Controls.Add(headLine);

            // ---------- 工具栏：日期 / 操作人 / 刷新 / 打开日志目录 / 清空 ----------
            var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Color.White, Padding = new Padding(14, 6, 14, 4) };
            var barLine = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = CLine };

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                WrapContents = false,
                AutoSize = false,
                Margin = new Padding(0)
            };
            flow.Controls.Add(new Label { Text = "日期", Width = 36, Padding = new Padding(0, 7, 0, 0), ForeColor = Color.FromArgb(70, 70, 70) });
            _cmbDate = new ComboBox { Width = 96, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 9F) };
            _cmbDate.Items.AddRange(new object[] { "全部", "今天", "近7天", "近30天" });
            // The index is set before the handler is attached, so no ApplyFilter runs while
            // _cmbOperator and _grid are still null.
            _cmbDate.SelectedIndex = 0;
            _cmbDate.SelectedIndexChanged += OnFilterChanged;
            flow.Controls.Add(_cmbDate);
            flow.Controls.Add(new Label { Text = "操作人", Width = 48, Padding = new Padding(12, 7, 0, 0), ForeColor = Color.FromArgb(70, 70, 70) });
            _cmbOperator = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList, Font = new Font("Microsoft YaHei UI", 9F) };
            // The list is left empty here; Reload fills it with "全部" plus the distinct operators
            // found in the log.
            _cmbOperator.SelectedIndexChanged += OnFilterChanged;
            flow.Controls.Add(_cmbOperator);
            _lblCount = new Label
            {
                Text = "",
                AutoSize = false,
                Width = 160,
                Padding = new Padding(14, 7, 0, 0),
                ForeColor = CSub,
                Font = new Font("Microsoft YaHei UI", 8.5F)
            };
            flow.Controls.Add(_lblCount);
            _btnRefresh = FlatButton("刷新", 70);
            _btnRefresh.Click += (s, e) => Reload();
            flow.Controls.Add(_btnRefresh);
            _btnOpenRoot = FlatButton("打开日志目录", 100);
            _btnOpenRoot.Click += (s, e) => OpenLogRoot();
            flow.Controls.Add(_btnOpenRoot);
            _btnClear = new Button
            {
                Text = "清空日志", Width = 80, Height = 26,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 4, 2),
                ForeColor = Color.FromArgb(180, 30, 30),
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            _btnClear.FlatAppearance.BorderColor = Color.FromArgb(220, 180, 180);
            _btnClear.Click += (s, e) => ClearLog();
            flow.Controls.Add(_btnClear);
            bar.Controls.Add(flow);
            bar.Controls.Add(barLine);

            // ---------- 表格：时间 / 模块 / 操作人 / 执行内容 ----------
            var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14, 8, 14, 12) };
            _grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackgroundColor = Color.White,
                GridColor = CLine,
                CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                EnableHeadersVisualStyles = false,
                ColumnHeadersHeight = 30,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowTemplate = { MinimumHeight = 26 }
            };
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 248, 250);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(80, 80, 80);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(247, 248, 250);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F);
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.DefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9F);
            _grid.DefaultCellStyle.ForeColor = CText;
            _grid.DefaultCellStyle.SelectionBackColor = CAccentBg;
            _grid.DefaultCellStyle.SelectionForeColor = CText;
            // The fill weights 16, 9, 9 and 66 add to 100, so each column takes that percentage of
            // the free width, never less than the 60-pixel minimum set in Col.
            _grid.Columns.Add(Col("时间", 16, false));
            _grid.Columns.Add(Col("模块", 9, false));
            _grid.Columns.Add(Col("操作人", 9, false));
            var colSum = Col("操作内容", 66, false);
            colSum.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.Columns.Add(colSum);
            _grid.CellDoubleClick += (s, e) =>
            {
                // A double-click on the column header arrives with RowIndex -1 and is ignored.
                if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
                {
                    return;
                }
                // The Tag is set in Render. A row without an OperationRecord does nothing.
                if (!(_grid.Rows[e.RowIndex].Tag is OperationRecord r))
                {
                    return;
                }
                // A record with no Path, or one whose folder no longer exists, falls back to the
                // shared log folder, so the double-click still opens something.
                var dir = (r.Path ?? "").Trim();
                if (dir.Length == 0 || !Directory.Exists(dir))
                {
                    dir = DorriTix.Core.Workbench.LogDir;
                }
                OpenPath(dir);
            };
            _lblEmpty = new Label
            {
                Text = "暂无记录",
                Dock = DockStyle.Fill,
                Font = new Font("Microsoft YaHei UI", 11F),
                ForeColor = Color.FromArgb(160, 160, 160),
                TextAlign = ContentAlignment.MiddleCenter,
                BackColor = Color.White
            };
            // The empty label and the grid both fill the same area. Render hides one and shows the
            // other.
            content.Controls.Add(_lblEmpty);
            content.Controls.Add(_grid);

            // WinForms docks the control added last first, so head takes the top edge, bar sits
            // under it, and content fills what is left.
            Controls.Add(content);
            Controls.Add(bar);
            Controls.Add(head);
        }

        private static readonly Color CText = Color.FromArgb(30, 30, 30);
        private static readonly Color CSub = Color.FromArgb(130, 130, 130);
        private static readonly Color CLine = Color.FromArgb(232, 235, 239);
        private static readonly Color CAccent = Color.FromArgb(20, 80, 160);
        private static readonly Color CAccentBg = Color.FromArgb(226, 240, 253);

        /// <summary>
        /// Builds a fixed-order, non-sortable text column. The right flag picks right alignment,
        /// but all four calls pass false.
        /// </summary>
        private static DataGridViewTextBoxColumn Col(string header, float weight, bool right)
        {
            var c = new DataGridViewTextBoxColumn
            {
                HeaderText = header,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                FillWeight = weight,
                MinimumWidth = 60
            };
            c.DefaultCellStyle.Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft;
            c.DefaultCellStyle.Padding = new Padding(4, 0, 4, 0);
            return c;
        }

        private static Button FlatButton(string text, int width)
        {
            var b = new Button
            {
                Text = text,
                Width = width,
                Height = 26,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(0, 2, 4, 2),
                Cursor = Cursors.Hand,
                Font = new Font("Microsoft YaHei UI", 9F)
            };
            b.FlatAppearance.BorderColor = Color.FromArgb(200, 205, 212);
            return b;
        }

        /// <summary>重新读取日志文件并按筛选器刷新。</summary>
        public void Reload()
        {
            // The selected operator is read before the items are cleared, so the same choice can
            // be restored after the list is rebuilt.
            _all = OperationLog.Load();
            var prevOp = _cmbOperator.SelectedItem as string;
            // Operators are trimmed, blank ones are skipped, and duplicates are removed with
            // ordinal comparison. Records with no operator therefore appear only under "全部".
            var ops = _all.Select(r => (r.Operator ?? "").Trim())
                          .Where(o => o.Length > 0)
                          .Distinct(StringComparer.Ordinal)
                          .OrderBy(o => o, StringComparer.Ordinal)
                          .ToList();
            // The handler is detached because clearing and refilling the items changes the
            // selection and would run ApplyFilter several times. It runs once at the end instead.
            _cmbOperator.SelectedIndexChanged -= OnFilterChanged;
            _cmbOperator.Items.Clear();
            _cmbOperator.Items.Add("全部");
            foreach (var o in ops)
            {
                _cmbOperator.Items.Add(o);
            }
            // If the previous operator no longer exists, for example after the log was cleared,
            // IndexOf returns -1 and the selection falls back to index 0, "全部".
            int keep = prevOp == null ? -1 : _cmbOperator.Items.IndexOf(prevOp);
            _cmbOperator.SelectedIndex = keep >= 0 ? keep : 0;
            _cmbOperator.SelectedIndexChanged += OnFilterChanged;
            ApplyFilter();
        }

        private void OnFilterChanged(object s, EventArgs e)
        {
            ApplyFilter();
        }

        /// <summary>按当前日期 / 操作人筛选后渲染表格（不重新读文件）。</summary>
        private void ApplyFilter()
        {
            // Each range counts whole calendar days including today. With today as the 10th, "近7天"
            // starts at the 4th and "近30天" starts 29 days back. "全部" uses MinValue, so only the
            // upper bound applies.
            var today = DateTime.Now.Date;
            DateTime from;
            string dSel = _cmbDate.SelectedItem as string;
            if (dSel == "今天")
            {
                from = today;
            }
            else if (dSel == "近7天")
            {
                from = today.AddDays(-6);
            }
            else if (dSel == "近30天")
            {
                from = today.AddDays(-29);
            }
            else
            {
                from = DateTime.MinValue;
            }
            var opSel = _cmbOperator.SelectedItem as string;
            bool opAll = opSel == null || opSel == "全部";
            var view = _all.Where(r =>
            {
                // The time text is parsed with the current culture. A record whose time is missing
                // or unparsable is dropped even under "全部".
                if (!DateTime.TryParse((r.Time ?? "").Trim(), out var t))
                {
                    return false;
                }
                // Records dated after today are excluded in every range.
                if (t.Date < from || t.Date > today)
                {
                    return false;
                }
                if (!opAll)
                {
                    // The record's operator is trimmed the same way as the combo items, so the
                    // ordinal comparison matches the entries built in Reload.
                    if ((r.Operator ?? "").Trim() != opSel)
                    {
                        return false;
                    }
                }
                return true;
            }).ToList();
            Render(view);
        }

        private void Render(List<OperationRecord> view)
        {
            // The old rows are cleared on every render, so the grid always shows exactly the
            // filtered view.
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            foreach (var r in view)
            {
                int i = _grid.Rows.Add(
                    (r.Time ?? "").Trim(),
                    r.Module ?? "",
                    string.IsNullOrWhiteSpace(r.Operator) ? "—" : r.Operator.Trim(),
                    r.Summary ?? "");
                // Rows.Add returns the new row's index, and the record is attached to that row for
                // the double-click handler.
                var row = _grid.Rows[i];
                row.Tag = r;
                // 模块列按模块着色
                row.Cells[1].Style.ForeColor = (r.Module ?? "") == "预留补录"
                    ? Color.FromArgb(30, 110, 60)
                    : CAccent;
                // The module colour is copied into SelectionForeColor. Without it, the grid
                // default (CText) would replace the colour while the row is selected.
                row.Cells[1].Style.SelectionForeColor = row.Cells[1].Style.ForeColor;
            }
            _grid.ResumeLayout();
            // When nothing matches, the grid is hidden and the centred "暂无记录" label is brought to
            // the front in its place.
            bool empty = view.Count == 0;
            _grid.Visible = !empty;
            _lblEmpty.Visible = empty;
            _lblEmpty.BringToFront();
            // The total from _all is appended only when filtering removed rows. Three matches out
            // of ten gives "共 3 条（筛选自 10 条）", and ten out of ten gives just "共 10 条".
            _lblCount.Text = "共 " + view.Count + " 条" + (view.Count == _all.Count ? "" : "（筛选自 " + _all.Count + " 条）");
        }

        private void ClearLog()
        {
            // This checks _all, the whole loaded log, not the filtered view. An empty filter
            // result with records still present goes on to the confirmation.
            if (_all.Count == 0)
            {
                MessageBox.Show(this, "当前没有操作日志记录。", "清空日志", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only an explicit OK proceeds. Cancel or closing the dialog leaves the log untouched.
            if (MessageBox.Show(this,
                    "确定清空全部操作日志？\n\n将删除 exe 同级「日志\\操作日志.jsonl」（跨会话累计）。\n预留补录的各次会话日志目录不受影响，可回滚性不变。",
                    "清空日志", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
            {
                return;
            }
            OperationLog.Clear();
            // Reloading rereads the log and rebuilds the operator list, which falls back to "全部".
            Reload();
        }

        private void OpenLogRoot()
        {
            var dir = DorriTix.Core.Workbench.LogDir;
            try
            {
                // CreateDirectory does nothing when the folder already exists. It ensures Explorer
                // has a folder to open before any log has been written.
                Directory.CreateDirectory(dir);
                OpenPath(dir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开日志目录失败：" + ex.Message, "出错了", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void OpenPath(string dir)
        {
            try
            {
                // The path is wrapped in quotes so Explorer receives a path containing spaces as
                // one argument. Launch failures are shown to the user instead of being thrown.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "打开目录失败：" + ex.Message, "出错了", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
