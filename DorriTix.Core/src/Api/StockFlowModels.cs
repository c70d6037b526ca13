/*
 * Data shapes for product lookup and stock-flow reporting: product hits and candidates, flow rows
 * and the bills that group them, and per-bill-type totals. Only StockFlowBill has logic, deriving
 * an attribute, a cancel flag and a status-filter test from its fields.
 */
using DorriTix.Core.Domain;
using DorriTix.Core.Models;
using Newtonsoft.Json.Linq;

namespace DorriTix.Core.Api;

public sealed class ProductHit
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string PyCode { get; set; } = "";
    /// <summary>
    /// Number and name are separated by two spaces.
    /// </summary>
    public override string ToString() => $"{Number}  {Name}";
}

public sealed class ProductCandidate
{
    public string Number { get; set; } = "";
    public string Name { get; set; } = "";
    public string AttrId { get; set; } = "";
    public string AttrName { get; set; } = "";
    public string LastDate { get; set; } = "";
    public int PurchaseBills { get; set; }
    public double PurchaseQty { get; set; }
    public override string ToString() =>
        $"{Number}{(string.IsNullOrEmpty(AttrName) ? "" : "  " + AttrName)}";
}

public sealed class StockFlowRow
{
    public string FormId { get; set; } = "";
    public FlowCategory Category { get; set; }
    public string BillType { get; set; } = "";
    public int Seq { get; set; }
    public string EntryId { get; set; } = "";
    public string HeadId { get; set; } = "";
    public string BillNo { get; set; } = "";
    public DateTime? Date { get; set; }
    public string DateText { get; set; } = "";
    public string ItemNumber { get; set; } = "";
    public string Attr { get; set; } = "";
    public string AttrId { get; set; } = "";
    public double Qty { get; set; }
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Remark { get; set; } = "";
    public string Warehouse { get; set; } = "";
    public string SourceBillNo { get; set; } = "";
    public string Consignee { get; set; } = "";
    public bool? NoPurchase { get; set; }
    public string CloseStatusText { get; set; } = "";
    public double ShippedQty { get; set; }
    public double PendingShipQty { get; set; }
    public bool OrderClosed { get; set; }
}

public sealed class StockFlowBill
{
    public string FormId { get; set; } = "";
    public FlowCategory Category { get; set; }
    public string BillType { get; set; } = "";
    public string HeadId { get; set; } = "";
    public string BillNo { get; set; } = "";
    public DateTime? Date { get; set; }
    public string DateText { get; set; } = "";
    public string Status { get; set; } = "";
    public string StatusText { get; set; } = "";
    public string Creator { get; set; } = "";
    public string Cancelled { get; set; } = "";
    public string SourceBillNo { get; set; } = "";
    public string Consignee { get; set; } = "";
    public bool? NoPurchase { get; set; }
    public double Qty { get; set; }
    public List<StockFlowRow> Rows { get; set; } = new();

    /// <summary>
    /// Returns the first non-blank row attribute in list order, or "" when no row has one.
    /// </summary>
    public string Attr
    {
        get
        {
            foreach (var r in Rows)
                if (!string.IsNullOrWhiteSpace(r.Attr)) return r.Attr;
            return "";
        }
    }

    /// <summary>
    /// Only the exact text "1" counts as cancelled; "", "0" or anything else does not.
    /// </summary>
    public bool IsCancelled => Cancelled == "1";

    public bool InScope(FlowStatusFilter f)
    {
        // A cancelled bill is out of scope under every filter.
        if (IsCancelled) return false;
        switch (f)
        {
            // AuditedOnly keeps status "E", AuditedAndSubmitted keeps "E" or "D", and any other
            // filter value keeps all bills that are not cancelled.
            case FlowStatusFilter.AuditedOnly: return Status == "E";
            case FlowStatusFilter.AuditedAndSubmitted: return Status == "E" || Status == "D";
            default: return true;
        }
    }
}

public sealed class BillTypeStat
{
    public FlowCategory Category { get; set; }
    public string FormId { get; set; } = "";
    public string Label { get; set; } = "";
    public int Bills { get; set; }
    public double Qty { get; set; }
}
