/*
 * Computes and shifts the text timestamps used as lower bounds for incremental collection, all in
 * second-precision yyyy-MM-dd HH:mm:ss form; TryParse is the parser both other methods rely on.
 */
using System;
using System.Globalization;

namespace DorriTix.Core.Push
{
    /// <summary>
    /// 采购订单增量水位工具。
    /// 水位以 ERP 服务器时间为基准并减去重叠冗余秒数，宁冗勿漏。
    /// </summary>
    public static class Watermark
    {
        /// <summary>日期字段秒级格式（如 2026-11-28 14:33:46）</summary>
        public const string Format = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// 由一次成功扫描的回执计算「下一轮采集的下界」。
        /// serverNow    : ERP 服务器当前时间
        /// maxModify    : 本批记录里 ModifyDate 的最大值；为空表示本批为空
        /// overlapSeconds: 重叠冗余秒数
        /// 下界 = ERP 服务器时间减重叠；若 maxModify 落在 (下界, 服务器时间] 内则取 maxModify。
        /// </summary>
        public static string Compute(string serverNow, string maxModify, int overlapSeconds)
        {
            if (!TryParse(serverNow, out var now))
                now = DateTime.Now; // ERP 时间拿不到就退本机时间
            // Math.Abs makes a negative overlap still move the bound back. For example, server
            // time 14:00:00 with overlap 300 gives 13:55:00. A maxModify of 13:58:00 lies in that
            // window and becomes the bound, while 13:50:00, or any time later than the server's,
            // is ignored.
            var candidate = now.AddSeconds(-Math.Abs(overlapSeconds));
            if (TryParse(maxModify, out var max) && max > candidate && max <= now)
                candidate = max;
            return candidate.ToString(Format, CultureInfo.InvariantCulture);
        }

        /// <summary>把一个时间戳向前推 N 秒（重叠冗余）</summary>
        public static string Minus(string stamp, int seconds)
        {
            // An unparseable stamp is returned unchanged, not blanked.
            if (!TryParse(stamp, out var t)) return stamp;
            return t.AddSeconds(-Math.Abs(seconds)).ToString(Format, CultureInfo.InvariantCulture);
        }

        public static bool TryParse(string s, out DateTime t)
        {
            t = DateTime.MinValue;
            s = (s ?? "").Trim();
            if (s.Length == 0) return false;
            // 可能带 T 分隔或不带秒，回退到宽松解析
            if (DateTime.TryParseExact(s, Format, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return true;
            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return true;
            return false;
        }
    }
}
