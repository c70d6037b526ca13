/*
 * Holds raw reconciliation rows: stock lines, sales order lines and warehouse entries. Stock and
 * sales rows build Key the same way, so the two sides can be matched on material code plus
 * auxiliary attribute.
 *
 * Models the reconciliation of stock against sales orders. The fetch result holds raw stock and
 * sales rows plus a price book. The aggregate holds items in all-warehouse, main-warehouse and
 * restock lists with their counts. The output result repeats those counts next to the written file
 * list. Balances and amounts on an item are computed from its stored quantities each time they are
 * read, so changing a quantity changes them at once.
 */
using DorriTix.Core.Models;
using System;
using System.Collections.Generic;

namespace DorriTix.Core.Models
{
    public class StockRawRow
    {
        public string Code { get; set; } = "";
        public string Product { get; set; } = "";
        public string Model { get; set; } = "";
        public string Category { get; set; } = "";
        public string AuxAttr { get; set; } = "";
        public string Warehouse { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal UsableQty { get; set; }
        public decimal ReserveQty { get; set; }
        public decimal InTransitQty { get; set; }
        public decimal DealPrice { get; set; }
        public decimal FacPrice { get; set; }
        public decimal CostPrice { get; set; }
        /// <summary>
        /// Joins code and auxiliary attribute with a bar. Code A1 with an empty attribute gives
        /// "A1|", the same key a sales row with those values produces.
        /// </summary>
        public string Key => Code + "|" + AuxAttr;
    }
    public class SaleRawRow
    {
        public string BillNo { get; set; } = "";
        public string BillHeadId { get; set; } = "";
        public string EntryId { get; set; } = "";
        public string Status { get; set; } = "";
        public string StatusText { get; set; } = "";
        public string CloseStatus { get; set; } = "";
        public string BillType { get; set; } = "";
        public string Code { get; set; } = "";
        public string Product { get; set; } = "";
        public string Model { get; set; } = "";
        public string AuxAttr { get; set; } = "";
        public decimal Qty { get; set; }
        public decimal OutQty { get; set; }
        public string OrderDate { get; set; } = "";
        public string Key => Code + "|" + AuxAttr;
    }
    public class WarehouseInfo
    {
        public string Id { get; set; } = "";
        public string Number { get; set; } = "";
        public string Name { get; set; } = "";
        /// <summary>
        /// String conversion yields only Name, so any list that shows these objects directly
        /// displays names rather than ids or numbers.
        /// </summary>
        public override string ToString() => Name;
    }

    // 库存对账的数据模型：库存明细 × 销售订单
    public class ReconcileItem
    {
        public string Code { get; set; } = "";
        public string Product { get; set; } = "";
        public string Model { get; set; } = "";
        public string AuxAttr { get; set; } = "";
        public string Category { get; set; } = "";
        public string RawCategory { get; set; } = "";
        public string Warehouse { get; set; } = "";

        public decimal MainQty { get; set; }
        public decimal StoreQty { get; set; }
        public decimal Qty { get; set; }
        public decimal UsableQty { get; set; }
        public decimal ReserveQty { get; set; }
        public decimal InTransitQty { get; set; }
        public decimal InTransitMainQty { get; set; }
        public decimal SaleQty { get; set; }
        public decimal Price { get; set; }
        public string PriceSource { get; set; } = "";

        /// <summary>
        /// Balances subtract sales from stock and go negative when sales exceed it. For example,
        /// Qty 10 and SaleQty 12 give Rest -2; RestMain does the same with MainQty in place of Qty.
        /// </summary>
        public decimal Rest => Qty - SaleQty;
        public decimal RestMain => MainQty - SaleQty;

        // 含在途的结余：全部口径 / 主仓口径
        public decimal RestWithTransit => Qty + InTransitQty - SaleQty;
        /// <summary>
        /// Adds in-transit stock before subtracting sales. For example, MainQty 4, InTransitMainQty
        /// 6 and SaleQty 8 give 2, where RestMain alone would give -4.
        /// </summary>
        public decimal RestWithTransitMain => MainQty + InTransitMainQty - SaleQty;

        /// <summary>
        /// Prices the all-warehouse balance, so a negative Rest yields a negative Amount.
        /// Math.Round on decimal rounds half to even: Rest 3 at Price 1.235 is 3.705, which becomes
        /// 3.70.
        /// </summary>
        public decimal Amount => Math.Round(Rest * Price, 2);
        public bool IsOrphan { get; set; }
    }

    public class PriceBook
    {
        /// <summary>
        /// All three maps compare keys ignoring case, so codes or names that differ only in case
        /// hit the same entry.
        /// </summary>
        public Dictionary<string, decimal> ByCode { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One product name can map to several codes.
        /// </summary>
        public Dictionary<string, List<string>> CodesByName { get; set; } = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, decimal> StockByCode { get; set; } = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts only entries in ByCode; names and stock entries are not included.
        /// </summary>
        public int PriceCount => ByCode.Count;
    }

    public class ReconcileFetchResult
    {
        public List<StockRawRow> Stock { get; set; } = new List<StockRawRow>();
        public List<SaleRawRow> Sales { get; set; } = new List<SaleRawRow>();
        public PriceBook Prices { get; set; } = new PriceBook();
        public List<string> Warehouses { get; set; } = new List<string>();
        /// <summary>
        /// StockRows and SaleRows follow the lists. SaleBills, SaleQty and StockQty are separate
        /// values set by whoever fills the result, so they keep their set values if the lists
        /// change later.
        /// </summary>
        public int StockRows => Stock.Count;
        public int SaleRows => Sales.Count;
        public int SaleBills { get; set; }
        public decimal SaleQty { get; set; }
        public decimal StockQty { get; set; }
        public Dictionary<string, int> PriceFillStats { get; set; } = new Dictionary<string, int>();
        public double ElapsedSeconds { get; set; }
    }

    public class ReconcileAggregate
    {
        public List<ReconcileItem> AllView { get; set; } = new List<ReconcileItem>();
        public List<ReconcileItem> MainView { get; set; } = new List<ReconcileItem>();
        public List<ReconcileItem> Restock { get; set; } = new List<ReconcileItem>();
        public int TotalItems { get; set; }
        public int OrphanCount { get; set; }
        public int NoPriceCount { get; set; }
        public int RestockCount { get; set; }
        public decimal RestockQty { get; set; }
        public int ExcludedCount { get; set; }
        public Dictionary<string, int> ExcludedByRule { get; set; } = new Dictionary<string, int>();
        public int ReclassifiedCount { get; set; }
        public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
        public List<string> MainWarehouses { get; set; } = new List<string>();
        public List<string> StoreWarehouses { get; set; } = new List<string>();
        public bool MainDistinct { get; set; }
    }

    public class ReconcileOutputResult
    {
        /// <summary>
        /// Can stay null. The flat counts below are independent properties and are not read from
        /// it.
        /// </summary>
        public ReconcileAggregate Aggregate { get; set; }
        public string OutputDir { get; set; } = "";
        public List<string> Files { get; set; } = new List<string>();
        public int TotalItems { get; set; }
        public int RestockCount { get; set; }
        public decimal RestockQty { get; set; }
        public int OrphanCount { get; set; }
        public int NoPriceCount { get; set; }
        public int ExcludedCount { get; set; }
        public Dictionary<string, int> ExcludedByRule { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, int> CategoryCounts { get; set; } = new Dictionary<string, int>();
        public int ReclassifiedCount { get; set; }
        public double ElapsedSeconds { get; set; }
    }
}
