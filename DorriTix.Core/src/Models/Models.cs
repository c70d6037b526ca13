/*
 * Carries the state of the reservation backfill. EntryState is a snapshot of one order line's need
 * and current reservation, WriteOutcome is the result of writing one line, and BatchResult holds
 * the running counters and records of a whole session. The logger later serializes BatchResult
 * field by field into the session summary. Its derived members are computed on each read, so they
 * always reflect the counters and timestamps as last set.
 */
using System;
using System.Collections.Generic;

namespace DorriTix.Core.Models
{
    public class EntryState
    {
        public string BillHeadPk { get; set; }        // 订单 PK
        public string OrderNo { get; set; }
        public string EntryPk { get; set; }           // 行标识
        public string PageId { get; set; }
        public string MaterialCode { get; set; }
        public string Attr { get; set; }
        public string ProductName { get; set; }
        public double Need { get; set; }              // 需求量
        public double ReserveQty { get; set; }        // 已预留量
        /// <summary>
        /// Goes negative when more is reserved than needed; for example, Need 5 with ReserveQty 7
        /// gives -2.
        /// </summary>
        public double Gap => Need - ReserveQty;       // 按需求量预留还差多少
        public bool DeliveredClosed { get; set; }     // 已交货·关闭
    }

    public class WriteOutcome
    {
        public bool Ok { get; set; }
        public bool NoRequest { get; set; }
        public string Mode { get; set; } = "";
        public double TargetTotal { get; set; }
        public double Delta { get; set; }
        public double ReserveAfter { get; set; }
        public bool Verified { get; set; }            // 保存后回查是否落库
        public string Message { get; set; } = "";
    }

    public class BatchResult
    {
        /// <summary>
        /// Getter-only: the list can be filled but never replaced, so every holder of this result
        /// sees the same records.
        /// </summary>
        public List<ExecutionRecord> Records { get; } = new List<ExecutionRecord>();   // 本次会话逐条执行记录
        public int Requested { get; set; }   // 本次请求执行的订单数
        public int Executed { get; set; }    // 已落库且回查相符
        public int Skipped { get; set; }     // 执行阶段跳过
        public int PreSkipped { get; set; }  // 候选阶段已定跳过
        public int Failed { get; set; }
        public int VerifyFailed { get; set; }
        public int Refused { get; set; }     // 服务端拒绝
        public double TotalWritten { get; set; }
        public double BeforeTotal { get; set; }
        public double AfterTotal { get; set; }
        public bool Continuous { get; set; } = true;
        public int ProcessedTotal { get; set; }        // 会话全程已处理的候选订单数
        public int TraversedTotal { get; set; }        // 会话全程已遍历的候选数
        public int CandidateTotal { get; set; }        // 现存候选总数
        /// <summary>
        /// Clamped at zero, so a traversal count above the current candidate count reports 0; for
        /// example, 40 candidates and 45 traversed give 0, not -5.
        /// </summary>
        public int PendingTotal => Math.Max(0, CandidateTotal - TraversedTotal);  // 剩余待查 = 现存候选总数 − 已遍历
        public int BatchSize { get; set; }             // 请求的批量大小（"全部"为 0）
        public int BatchCount { get; set; }            // 请求的批次数（"无限"为 0）
        public int MaxTotal { get; set; }              // 请求的总单量上限（"无限"为 0）
        public bool HitLimit { get; set; }             // 到批次数/批量边界后停止
        public bool HitMaxTotal { get; set; }          // 到总单量上限后停止
        public bool UserStopped { get; set; }          // 被用户点"停止"中断
        public DateTime StartedAt { get; set; }
        public DateTime FinishedAt { get; set; }
        /// <summary>
        /// Derived from both timestamps. With neither set it is zero; with only StartedAt set it is
        /// negative.
        /// </summary>
        public TimeSpan Elapsed => FinishedAt - StartedAt;
        public string SessionDir { get; set; } = "";   // 本次会话的日志目录
    }
}
