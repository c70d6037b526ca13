/*
 * Models a sales-order line along with the rules that decide whether it counts as settled and how
 * long its reservation may last, plus small stock, trace and key types. IsDeliveredClosed checks
 * IsReturnedClosed first, and the two reservation methods share one expiry computation built from
 * DeliveryDate and a day count. ReleaseKey gives value equality over bill number, material and
 * attribute so it can serve as a dictionary or set key.
 */
using System;
using DorriTix.Core.Models;

namespace DorriTix.Core.Models
{
    /// <summary>单条订单明细及其预留状态。</summary>
    public class OrderEntry
    {
        public string BillHeadId { get; set; }
        public string BillNo { get; set; }
        public string BillType { get; set; }
        public string Customer { get; set; }
        public string ApproveDate { get; set; }
        public string EntryId { get; set; }
        public int FSeq { get; set; }
        public string MaterialCode { get; set; }
        public string ProductName { get; set; }
        public string Attr { get; set; }
        public double Qty { get; set; }
        public double OutQty { get; set; }
        public double PurQty { get; set; }
        public double ReturnQty { get; set; }
        public double ReserveQty { get; set; }
        /// <summary>明细 FIsOutSpot（是否现货订单）</summary>
        public bool IsOutSpot { get; set; }
        /// <summary>表体 FLnkPro（下游关联状态），用于判定已出库/已退货。</summary>
        public string LinkPro { get; set; } = "";

        /// <summary>表体 FCloseStatus（关闭状态，如 "整单关闭"）。</summary>
        public string CloseStatus { get; set; } = "";

        public string Warehouse { get; set; }
        public string DeliveryDate { get; set; }

        /// <summary>
        /// 该明细是否视为已交付结清：已退货关闭、LinkPro 含出库/送货信号、整单关闭，或已全部出库且无退货。
        /// </summary>
        public bool IsDeliveredClosed
        {
            get
            {
                if (IsReturnedClosed) return true;
                var lp = LinkPro ?? "";
                if (lp.IndexOf("已出库", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (lp.IndexOf("已送货", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if (lp.IndexOf("已推出库", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                if ((CloseStatus ?? "").IndexOf("整单关闭", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // The 1e-9 tolerance absorbs floating-point error: Qty 5 with OutQty 4.9999999999
                // counts as fully shipped, while a zero-quantity line never closes by this rule.
                if (Qty > 1e-9 && OutQty >= Qty - 1e-9 && ReturnQty <= 1e-9) return true;
                return false;
            }
        }

        /// <summary>
        /// 是否已销退关闭。
        /// 信号：FLnkPro 含"已退货"，或 OutQty>0 与 ReturnQty>0 并存。
        /// </summary>
        public bool IsReturnedClosed
        {
            get
            {
                if (LinkPro.IndexOf("已退货", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                // A line with both shipped and returned quantity counts as returned even when the
                // return is partial, e.g. OutQty 5 with ReturnQty 1.
                if (OutQty > 1e-9 && ReturnQty > 1e-9) return true;
                return false;
            }
        }

        /// <summary>
        /// 计算当前 validDays 下的预留期满日。rebaseOld=true 时，若按交货日期算出的期满日
        /// 已早于今天，则改以今天为锚点重算。
        /// </summary>
        public string ReserveUntil(int validDays, DateTime today, bool rebaseOld = false)
        {
            // An unparseable DeliveryDate yields an empty string here, whereas IsReservable treats
            // the same case as reservable.
            if (!DateTime.TryParse(DeliveryDate, out var d)) return "";
            // Rebasing happens only when the normal expiry has already passed. A delivery 40 days
            // ago with validDays 30 expired 10 days ago, so the anchor moves to today and the
            // result becomes today plus 30 days.
            if (rebaseOld && d.Date.AddDays(validDays).Date < today.Date)
                d = today.Date;
            var until = d.Date.AddDays(validDays);
            return until.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// 期满日是否落在今天或之后（才允许新建预留）。
        /// until == today 仍视为可预留（预留当天到期），因此比较口径为 &gt;= today。
        /// 交货日期无法解析时视为可预留。
        /// </summary>
        public bool IsReservable(int validDays, DateTime today, bool rebaseOld = false)
        {
            if (!DateTime.TryParse(DeliveryDate, out var d)) return true;
            if (rebaseOld && d.Date.AddDays(validDays).Date < today.Date)
                d = today.Date;
            var until = d.Date.AddDays(validDays);
            // This uses the same anchor rule as ReserveUntil, so with rebaseOld true the result is
            // true whenever validDays is non-negative, because the anchor becomes today.
            return until.Date >= today.Date;
        }

        /// <summary>
        /// Need is the quantity still owed. Qty 10, OutQty 6 and ReturnQty 2 give 6, because
        /// returned goods are owed again; Gap then subtracts what is already reserved, so
        /// ReserveQty 4 leaves 2.
        /// </summary>
        public double Need => Qty - OutQty + ReturnQty;
        public double Gap => Need - ReserveQty;

        /// <summary>
        /// The check is inclusive at day precision: a line approved on the cutoff day is old, and
        /// an unparseable ApproveDate is never old.
        /// </summary>
        public bool IsOld(DateTime cutoff)
        {
            if (!DateTime.TryParse(ApproveDate, out var d)) return false;
            return d.Date <= cutoff.Date;
        }
    }


    /// <summary>库存项目快照。</summary>
    public class StockItem
    {
        public string MaterialCode { get; set; }
        public string Attr { get; set; }
        public double Usable { get; set; }
        public double StockQty { get; set; }
        /// <summary>库存预留量。</summary>
        public double ReserveQty { get; set; }
    }

    /// <summary>预留轨迹记录。</summary>
    public class ReserveTrace
    {
        public string OpName { get; set; }
        public string Direction { get; set; }
        public double Qty { get; set; }
        public string OpTime { get; set; }
    }

    /// <summary>预留释放聚合键（单号 + 物料 + 属性）。</summary>
    public class ReleaseKey : IEquatable<ReleaseKey>
    {
        public string BillNo { get; set; }
        public string MaterialCode { get; set; }
        public string Attr { get; set; }
        public ReleaseKey() { }
        public ReleaseKey(string billNo, string code, string attr)
        {
            BillNo = billNo ?? "";
            MaterialCode = code ?? "";
            Attr = attr ?? "";
        }
        /// <summary>
        /// The separator keeps the parts from running together, so bill A with material BC differs
        /// from bill AB with material C; null parts concatenate as empty.
        /// </summary>
        private string Key => BillNo + "\x01" + MaterialCode + "\x01" + Attr;
        public bool Equals(ReleaseKey other) => other != null && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ReleaseKey);
        /// <summary>
        /// Hash and equality both come from Key, so changing a property after the key is in a
        /// dictionary or set makes it unfindable.
        /// </summary>
        public override int GetHashCode() => Key.GetHashCode();
    }
}
