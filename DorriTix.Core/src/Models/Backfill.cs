/*
 * Holds two data types for reservation backfill. A candidate wraps one order entry and adds its
 * ranking tier, usable quantity, allocation and reservation-window fields. A flat set of stock
 * parameters sits beside it, with the raw JSON object kept in Raw. The candidate's read-only
 * fields pass through to the wrapped entry at read time, so they follow the entry; every other
 * field is set by the caller.
 */
using DorriTix.Core.Log;
using DorriTix.Core.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Concurrent;

namespace DorriTix.Core.Models
{
    public class ReserveCandidate
    {
        public OrderEntry Entry { get; set; }
        public Tier Tier { get; set; }
        public bool Released { get; set; }
        /// <summary>
        /// Each pass-through reads the wrapped entry when called and falls back to an empty string
        /// when Entry is null, so a candidate without an entry still displays.
        /// </summary>
        public string BillNo => Entry?.BillNo ?? "";
        public string Customer => Entry?.Customer ?? "";
        public string MaterialCode => Entry?.MaterialCode ?? "";
        public string Attr => Entry?.Attr ?? "";
        public string ApproveDate => Entry?.ApproveDate ?? "";
        public string DeliveryDate => Entry?.DeliveryDate ?? "";
        public double Usable { get; set; }
        /// <summary>
        /// Falls back to 0 when there is no entry.
        /// </summary>
        public double Gap => Entry?.Gap ?? 0;
        public double AllocQty { get; set; }
        public bool Truncated { get; set; }
        public bool RebasedOld { get; set; }
        public bool IsBorrowed { get; set; }
        public string TierText
        {
            get
            {
                // A borrowed candidate shows the borrowed label whatever its Tier. Otherwise the
                // three named tiers get labels 1 to 3, and any other Tier value, including members
                // added later, falls to label 4.
                if (IsBorrowed) return "借出待还";
                switch (Tier)
                {
                    case Models.Tier.SpotNoPur: return "档1 现货+未转采购";
                    case Models.Tier.OldReleased: return "档2 老单+曾撤单";
                    case Models.Tier.Either: return "档3 其余";
                    default: return "档4 在途+未到货";
                }
            }
        }
        /// <summary>
        /// Starts true, so a candidate counts as reservable until a caller clears it.
        /// </summary>
        public bool CanReserve { get; set; } = true;
        public string ReserveAnchorDate { get; set; } = "";
        public string ReserveUntil { get; set; } = "";
    }

    public sealed class StockParamInfo
    {
        public int ReserveDay { get; set; }
        public int StockSynthesizeCacheSeconds { get; set; }
        public bool AllowSalesControl { get; set; }
        public bool EnableBarcode { get; set; }
        public bool AutoStockinOrder { get; set; }
        public bool EnableAutoStkinOut { get; set; }
        public bool VerifyPrice { get; set; }
        public bool IsCheckStoreHouse { get; set; }
        public bool AllowInventoryClose { get; set; }
        public bool ProhibitPdaFinish { get; set; }
        public bool PdaCheckWarehouseStatus { get; set; }
        public string DefaultStore { get; set; } = "";
        public string DefaultLocation { get; set; } = "";
        public string WmsEnableDate { get; set; } = "";
        public string SortRuleId { get; set; } = "";
        public string SortRuleName { get; set; } = "";
        public string PdaInStockConfigId { get; set; } = "";
        public string PdaInStockConfigName { get; set; } = "";
        public JObject Raw { get; set; }
        /// <summary>
        /// A ReserveDay of zero or below counts as not configured; for example, 0 gives false and 3
        /// gives true.
        /// </summary>
        public bool HasValidReserveDay => ReserveDay > 0;
        public override string ToString() => "reserveDay=" + ReserveDay + "，sortRule=" + SortRuleName + "，校验仓库=" + IsCheckStoreHouse;
    }
}
