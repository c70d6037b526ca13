/*
 * Stock-flow query page ("进销查询"). Search turns a keyword into product candidates from the
 * purchase bills and the product catalogue; query traces the chosen candidate through
 * StockFlowService with the chosen status filter, lists its bills and records the query in the
 * operation log. Changing the filter afterwards re-scopes the result without a new query.
 * Export writes the listed bills to a CSV file in the output directory.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorriTix.Core;
using DorriTix.Core.Api;
using DorriTix.Core.Domain;
using DorriTix.Core.Io;
using DorriTix.Core.Log;

namespace DorriTix.App.Modules
{
    /// <summary>进销查询：关键词 → 商品候选 → 单据流水。</summary>
    public class StockFlowPanel : UserControl
    {
        /// <summary>Invoked by the back button when set.</summary>
        public Action Back;

        private readonly TextBox _txtKeyword = new TextBox { Width = 200, Margin = new Padding(12, 8, 0, 0) };
        private readonly ComboBox _cmbFilter = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120, Margin = new Padding(12, 8, 0, 0) };
        private readonly Button _btnSearch, _btnQuery, _btnExport;
        private readonly Label _lblStatus = ModuleToolbar.StatusLine("输入编码 / 型号 / 名称后搜索");
        private readonly ListBox _lstCandidates = new ListBox { Dock = DockStyle.Left, Width = 300 };
        private readonly DataGridView _grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, BackgroundColor = Color.White };
        private StockFlowResult _result;

        public StockFlowPanel()
        {
            var bar = ModuleToolbar.Create(this, () => { if (Back != null) Back(); });
            _btnSearch = new Button { Text = "搜索商品", AutoSize = true };
            _btnSearch.Click += async (s, e) => await DoSearchAsync();
            // 下拉项顺序与 FlowStatusFilter 一致，SelectedIndex 即筛选值
            _cmbFilter.Items.AddRange(new object[] { StockFlowResult.FilterName(FlowStatusFilter.AuditedOnly), StockFlowResult.FilterName(FlowStatusFilter.AuditedAndSubmitted), StockFlowResult.FilterName(FlowStatusFilter.All) });
            _cmbFilter.SelectedIndex = 0;
            _cmbFilter.SelectedIndexChanged += (s, e) => { if (_result != null) { _result.Rescope((FlowStatusFilter)_cmbFilter.SelectedIndex); ShowResult(); } };
            _btnQuery = new Button { Text = "查询流水", AutoSize = true };
            _btnQuery.Click += async (s, e) => await DoQueryAsync();
            _btnExport = new Button { Text = "导出 CSV", AutoSize = true, Enabled = false };
            _btnExport.Click += (s, e) => DoExport();
            bar.Controls.AddRange(new Control[] { _txtKeyword, _btnSearch, _cmbFilter, _btnQuery, _btnExport });
            foreach (var h in new[] { "类别", "单据类型", "单据编号", "日期", "状态", "数量", "源单号", "制单人" })
                _grid.Columns.Add(h, h);
            Controls.Add(_grid);
            Controls.Add(_lstCandidates);
            Controls.Add(_lblStatus);
            Controls.Add(bar);
        }

        private async Task DoSearchAsync()
        {
            _btnSearch.Enabled = false;
            _lblStatus.Text = "搜索中…";
            try
            {
                var svc = new StockFlowService(await WorkbenchSession.GetApiAsync());
                var res = await svc.SearchFromBillsAsync(_txtKeyword.Text);
                var list = res.Candidates.ToList();
                _lstCandidates.Items.Clear();
                _lstCandidates.Items.AddRange(list.Cast<object>().ToArray());
                if (list.Count > 0) _lstCandidates.SelectedIndex = 0;
                _lblStatus.Text = list.Count > 0 ? $"找到 {list.Count} 个候选" : (res.Note.Length > 0 ? res.Note : "没有匹配的商品");
            }
            catch (Exception ex) { _lblStatus.Text = "搜索失败：" + ex.Message; }
            finally { _btnSearch.Enabled = true; }
        }

        private async Task DoQueryAsync()
        {
            if (!(_lstCandidates.SelectedItem is ProductCandidate p)) { _lblStatus.Text = "请先搜索并选择一个商品"; return; }
            _btnQuery.Enabled = false;
            _lblStatus.Text = "查询中…";
            try
            {
                var svc = new StockFlowService(await WorkbenchSession.GetApiAsync());
                _result = await svc.QueryAsync(p, (FlowStatusFilter)_cmbFilter.SelectedIndex);
                ShowResult();
                _btnExport.Enabled = true;
                OperationLog.Append(new OperationRecord
                {
                    Module = "进销查询",
                    Operator = WorkbenchSession.UserName,
                    Summary = "查询了 " + p.Number + " 的进销存（" + _result.Bills.Count + " 张单据）"
                });
            }
            catch (Exception ex) { _lblStatus.Text = "查询失败：" + ex.Message; }
            finally { _btnQuery.Enabled = true; }
        }

        private void ShowResult()
        {
            _grid.Rows.Clear();
            foreach (var b in _result.Bills)
                _grid.Rows.Add(b.Category, b.BillType, b.BillNo, b.DateText, b.StatusText, b.Qty, b.SourceBillNo, b.Creator);
            _lblStatus.Text = $"{_result.Bills.Count} 张单据 · 采购 {_result.PurchaseQty:0.##} · 入库 {_result.StockInQty:0.##} · 出库 {_result.StockOutQty:0.##} · 结存 {_result.NetStock:0.##}";
        }

        private void DoExport()
        {
            var path = Path.Combine(Workbench.OutputDir, "进销查询_" + _result.Product?.Number + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            var lines = _result.Bills.Select(b => Csv.Line(b.Category, b.BillType, b.BillNo, b.DateText, b.StatusText, b.Qty, b.SourceBillNo, b.Creator)).ToList();
            lines.Insert(0, Csv.Line("类别", "单据类型", "单据编号", "日期", "状态", "数量", "源单号", "制单人"));
            Csv.Write(path, lines);
            _lblStatus.Text = "已导出 → " + path;
        }
    }
}
