/*
 * Purchase-order push page, opened from DataPushPanel. Collect pulls purchase orders from the ERP
 * (incrementally from the saved watermark when there is one), merges them into the local full
 * snapshot and saves it with the next watermark; push sends the saved snapshot to the portal.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DorriTix.Core;
using DorriTix.Core.Api;
using DorriTix.Core.Models;
using DorriTix.Core.Push;

namespace DorriTix.App.Modules
{
    /// <summary>采购数据推送：采集 → 合并落盘 → 推送到门户。</summary>
    public class PurchasePushPanel : UserControl
    {
        /// <summary>Invoked by the back button when set.</summary>
        public Action Back;

        private readonly Button _btnCollect, _btnPush;
        private readonly CheckBox _chkFull = new CheckBox { Text = "全量重采", AutoSize = true, Margin = new Padding(12, 8, 0, 0) };
        private readonly ProgressBar _bar = new ProgressBar { Width = 160, Margin = new Padding(12, 8, 0, 0) };
        private readonly Label _lblStatus = ModuleToolbar.StatusLine("尚未采集");
        private readonly TextBox _txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public PurchasePushPanel()
        {
            var bar = ModuleToolbar.Create(this, () => { if (Back != null) Back(); });
            _btnCollect = new Button { Text = "① 采集采购订单", AutoSize = true };
            _btnCollect.Click += async (s, e) => await DoCollectAsync();
            _btnPush = new Button { Text = "② 推送到门户", AutoSize = true };
            _btnPush.Click += async (s, e) => await DoPushAsync();
            bar.Controls.AddRange(new Control[] { _btnCollect, _chkFull, _btnPush, _bar });
            Controls.Add(_txtLog);
            Controls.Add(_lblStatus);
            Controls.Add(bar);
        }

        private void Log(string m)
        {
            if (InvokeRequired) { BeginInvoke(new Action<string>(Log), m); return; }
            _txtLog.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + m + Environment.NewLine);
        }

        private void SetBusy(bool busy, string status)
        {
            _btnCollect.Enabled = _btnPush.Enabled = !busy;
            _bar.Style = busy ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
            _lblStatus.Text = status;
        }

        private async Task DoCollectAsync()
        {
            SetBusy(true, "采集中…");
            try
            {
                var api = await WorkbenchSession.GetApiAsync();
                var cfg = WorkbenchSession.Config;
                var since = _chkFull.Checked ? "" : PushStore.LoadWatermark(Workbench.AppDir);
                Log(since.Length == 0 ? "全量采集开始" : "增量采集：修改时间 ≥ " + since);
                var r = await new PurchaseCollector(api).CollectAsync(new PurchaseCollectOptions
                {
                    SinceModifyDate = since, ExcludeCancelled = true, Operator = WorkbenchSession.UserName
                }, Log);
                var full = r.IsIncremental ? PushStore.LoadFull(Workbench.AppDir) : new PurchaseSnapshot();
                var stats = PushStore.MergeInto(full, r.Snapshot, true);
                full.GeneratedAt = r.Snapshot.GeneratedAt;   // 本次采集的时间与操作人（Save 保留已有 GeneratedAt）
                full.Operator = r.Snapshot.Operator;
                var wm = Watermark.Compute(r.ServerNow, r.MaxModifyDate, cfg.PushOverlapSeconds);
                var saved = PushStore.Save(full, r.Snapshot, stats, wm, r.IsIncremental ? "incremental" : "full", Workbench.AppDir);
                Log($"合并：新增 {stats.Added} / 更新 {stats.Updated} / 移除 {stats.Removed}；共 {full.Orders.Count} 张订单 → {saved.SnapshotPath}");
                Log("下次水位：" + wm);
                SetBusy(false, $"已采集 {full.Orders.Count} 张订单（v{full.Version}）");
            }
            catch (Exception ex)
            {
                Log("[失败] " + ex.Message);
                SetBusy(false, "采集失败");
            }
        }

        private async Task DoPushAsync()
        {
            var cfg = WorkbenchSession.Config ?? ToolConfig.Load(Workbench.ConfigPath);
            if (string.IsNullOrWhiteSpace(cfg.PortalToken))
            {
                MessageBox.Show(this, "未配置 portalToken（config.json），无法推送。", "推送", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SetBusy(true, "推送中…");
            try
            {
                var snap = PushStore.LoadFull(Workbench.AppDir);
                var pr = await new PortalPusher().PushAsync(snap, cfg.PortalUrl, cfg.PortalToken, cfg.PortalBatchSize, Log);
                PushStore.SavePortalState(Workbench.AppDir, pr.Ok, pr.Accepted, pr.Message, snap.Version);
                Log((pr.Ok ? "[推送成功] " : "[推送失败] ") + pr.Message);
                SetBusy(false, pr.Ok ? $"已推送 {pr.Accepted} 条" : "推送失败");
            }
            catch (Exception ex)
            {
                Log("[失败] " + ex.Message);
                SetBusy(false, "推送失败");
            }
        }
    }
}
