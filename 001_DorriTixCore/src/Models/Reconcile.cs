/*
 * Holds raw reconciliation rows: stock lines, sales order lines and warehouse entries. Stock and
 * sales rows build Key the same way, so the two sides can be matched on material code plus
 * auxiliary attribute.
 */
using DorriTix.Core.Models;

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
}
