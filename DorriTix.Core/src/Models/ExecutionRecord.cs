/*
 * Defines a plain mutable record for one reservation step on an order line. It holds the
 * identifying keys, the quantities before the step, the planned target and delta, the raw request
 * and response text, the parsed outcome and messages, the quantity read back afterward, and
 * timing. It has no behavior, and the three message lists start empty so callers can append to
 * them without null checks.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DorriTix.Core.Models
{
    public class ExecutionRecord
    {
        public int Seq { get; set; }
        public string Time { get; set; }
        public string Mode { get; set; }
        public string OrderNo { get; set; }
        public string Customer { get; set; }
        public string BillHeadPk { get; set; }
        public string EntryPk { get; set; }
        public string MaterialCode { get; set; }
        public string ProductName { get; set; }
        public string Attr { get; set; }
        public string Warehouse { get; set; }
        public string ApproveDate { get; set; }
        public string TierText { get; set; }
        public double NeedBefore { get; set; }
        public double ReserveBefore { get; set; }
        public double GapBefore { get; set; }
        public double DialogSumBefore { get; set; }
        public double PlannedQty { get; set; }
        public double TargetTotal { get; set; }
        public double Delta { get; set; }
        public double Adjust { get; set; }
        public string RequestUrl { get; set; }
        public string RequestBody { get; set; }
        public string ResponseBody { get; set; }
        /// <summary>
        /// Nullable, so an attempt whose outcome was never parsed stays distinct from an explicit
        /// false.
        /// </summary>
        public bool? Success { get; set; }
        public string ServerMessage { get; set; }
        public List<string> SuccessMessages { get; set; } = new List<string>();
        public List<string> WarningMessages { get; set; } = new List<string>();
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public double ReserveAfter { get; set; }
        public bool Verified { get; set; }
        public long ElapsedMs { get; set; }
        public bool RollbackNeeded { get; set; }
        public string RenewFrom { get; set; }
        public string RenewTo { get; set; }
        public string Note { get; set; }
    }

}
