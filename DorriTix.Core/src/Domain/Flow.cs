/*
 * Kinds of bill a stock-flow query reads, and which bill statuses a query keeps.
 */
namespace DorriTix.Core.Domain;

public enum FlowCategory
{
    Order,
    Purchase,
    StockIn,
    StockOut,
}

public enum FlowStatusFilter
{
    AuditedOnly,
    AuditedAndSubmitted,
    All,
}
