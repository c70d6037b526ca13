/*
 * Reserve-entry page ("预留补录"), the window form of Program's --scan / --execute mode. Scan
 * resolves the configured warehouse, applies the server's reserve validity days, scans for
 * reservation gaps and lists the candidates; execute writes (or, as a dry run, only plans) the
 * allocated rows until done or stopped, writes the session and rollback logs and adds an
 * OperationLog entry. Export writes the same two candidate CSVs as the command line.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DorriTix.Core;
using DorriTix.Core.Export;
using DorriTix.Core.Log;
using DorriTix.Core.Models;
using DorriTix.Core.Scan;
using DorriTix.Core.Write;

namespace DorriTix.App.Modules
{
    /// <summary>预留补录：扫描缺口 → 核对候选 → 补录（可试运行）。</summary>
    public class ReservePanel : UserControl
    {
        /// <summary>Invoked by the back button when set.</summary>
        public Action Back;

        private readonly Button _btnScan, _btnExecute, _btnStop, _btnExport;
        private readonly CheckBox _chkDry = new CheckBox { Text = "试运行（不写库）", Checked = true, AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
        private readonly Label _lblStatus = ModuleToolbar.StatusLine("尚未扫描");
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = Color.White };
        private readonly TextBox _txtLog = new TextBox { Dock = DockStyle.Bottom, Height = 150, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        private ScanResult _scan;
        private ToolConfig _cfg;
        private CancellationTokenSource _cts;

        public ReservePanel()
        {
            var bar = ModuleToolbar.Create(this, () => { if (Back != null) Back(); });
            _btnScan = new Button { Text = "① 扫描缺口", AutoSize = true };
            _btnScan.Click += async (s, e) => await DoScanAsync();
            _btnExecute = new Button { Text = "② 执行补录", AutoSize = true, Enabled = false };
            _btnExecute.Click += async (s, e) => await DoExecuteAsync();
            _btnStop = new Button { Text = "停止", AutoSize = true, Enabled = false };
            _btnStop.Click += (s, e) => _cts?.Cancel();
            _btnExport = new Button { Text = "导出 CSV", AutoSize = true, Enabled = false };
            _btnExport.Click += (s, e) => DoExport();
            bar.Controls.AddRange(new Control[] { _btnScan, _btnExecute, _btnStop, _chkDry, _btnExport });
            foreach (var h in new[] { "档位", "订单编号", "客户", "商品编码", "商品", "辅助属性", "缺口", "可用量", "建议写入" })
                _grid.Columns.Add(h, h);
            Controls.Add(_grid);
            Controls.Add(_txtLog);
            Controls.Add(_lblStatus);
            Controls.Add(bar);
        }

        private void Log(string m)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), m); return; }
            _txtLog.AppendText(m + Environment.NewLine);
        }

        private async Task DoScanAsync()
        {
            _btnScan.Enabled = _btnExecute.Enabled = _btnExport.Enabled = false;
            _lblStatus.Text = "扫描中…";
            try
            {
                var api = await WorkbenchSession.GetApiAsync();
                _cfg = WorkbenchSession.Config;
                var hit = (await api.GetWarehousesAsync()).FirstOrDefault(w => w.Name == _cfg.Warehouse);
                if (hit == null) { _lblStatus.Text = "配置的仓库「" + _cfg.Warehouse + "」不在服务端仓库列表中"; return; }
                _cfg.WarehouseId = hit.Id; _cfg.WarehouseNumber = hit.Number;
                _cfg.ApplyStockParam(await api.GetStockParamAsync());
                Log("预留有效期：" + _cfg.ReserveValidDays + " 天（" + _cfg.ReserveValidDaysSource + "）");
                _scan = await new ReserveScanner(api, _cfg) { Progress = Log }.ScanAsync();
                _grid.Rows.Clear();
                foreach (var c in _scan.Allocated.Where(c => c.AllocQty > 0))
                    _grid.Rows.Add(c.TierText, c.BillNo, c.Customer, c.MaterialCode, c.Entry?.ProductName, c.Attr, c.Gap, c.Usable, c.AllocQty);
                _lblStatus.Text = $"缺口 {_scan.GapRows} 行 · 可执行 {_scan.Executables.Count} 行 · 可补 {_scan.AllocatedTotal:0.##} 件";
                _btnExecute.Enabled = _grid.Rows.Count > 0;
                _btnExport.Enabled = true;
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "扫描失败：" + ex.Message;
            }
            finally { _btnScan.Enabled = true; }
        }

        private async Task DoExecuteAsync()
        {
            bool dry = _chkDry.Checked;
            var writable = _scan.Allocated.Where(c => c.AllocQty > 0).ToList();
            if (!dry && MessageBox.Show(this, "将向 ERP 写入 " + writable.Count + " 行预留，是否继续？", "预留补录", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _btnScan.Enabled = _btnExecute.Enabled = false;
            _cts = new CancellationTokenSource();
            _btnStop.Enabled = true;
            try
            {
                var api = await WorkbenchSession.GetApiAsync();
                var logger = new ExecutionLogger(Workbench.AppDir, Workbench.Version);
                var res = await new ReserveWriter(api, _cfg, logger) { Progress = Log }
                    .ExecuteAsync(writable, dry, _cfg.MaxExecutePerRun, _cfg.MaxTotalPerRun, _cfg.ContinuousExecute, _cts.Token);
                logger.WriteSessionSummary(res, _cfg, dry);
                logger.WriteRollbackCsv(res.Records);
                OperationLog.Append(new OperationRecord
                {
                    Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Module = "预留补录",
                    Operator = WorkbenchSession.UserName,
                    Summary = Program.ReserveSummary(res, dry),
                    Path = logger.SessionDir
                });
                _lblStatus.Text = $"{(res.UserStopped ? "已手动停止 · " : "")}{(dry ? "试运行" : "写入")} {res.Executed} 条 · 跳过 {res.Skipped} · 拒绝 {res.Refused} · 失败 {res.Failed}";
                Log("会话日志 → " + logger.SessionDir);
            }
            catch (Exception ex)
            {
                _lblStatus.Text = "补录失败：" + ex.Message;
            }
            finally { _btnScan.Enabled = true; _btnStop.Enabled = false; }
        }

        private void DoExport()
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            var path = Path.Combine(Workbench.OutputDir, "预留补录候选_" + stamp + ".csv");
            CsvExporter.ExportCandidates(path, _scan.Allocated.Where(c => c.AllocQty > 0).ToList());
            CsvExporter.ExportCandidates(Path.Combine(Workbench.OutputDir, "全部候选_" + stamp + ".csv"), _scan.Candidates);
            Log("候选清单 → " + path);
        }
    }
}
