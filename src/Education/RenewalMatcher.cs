/*
 * Finds which students with expired enrollments renewed by placing a new paid order soon after
 * expiry. Match groups enrollments by student, filters that student's orders once, then checks
 * each dated enrollment against a window starting at its ValidTo. Any order in the window that
 * does not list that enrollment as a source counts as a renewal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RenraTia.Education;

/// <summary>
/// 到期续费匹配的输入：一条已到期未续入报名。
/// </summary>
public sealed record RenewalEnrollmentInput(Guid EnrollmentId, Guid StudentId, Guid ClassId, string ClassName, DateTime? ValidTo);

/// <summary>
/// 到期续费匹配的输入：一条已支付订单。
/// </summary>
public sealed record RenewalOrderInput(Guid OrderId, Guid StudentId, DateTime CreationTime, decimal PaidAmount, IReadOnlyCollection<Guid> SourceEnrollmentIds);

/// <summary>
/// 续费匹配结果：已续费学员 Ids 与匹配到的订单 Ids（以及这些订单已入账金额）。
/// </summary>
public sealed record RenewalMatchResult(IReadOnlySet<Guid> RenewedStudents, IReadOnlyDictionary<Guid, decimal> MatchedOrders);

/// <summary>
/// 到期续费匹配逻辑（纯领域逻辑，不依赖数据库）。
/// </summary>
public static class RenewalMatcher
{
    /// <summary>
    /// 匹配到期续费的订单与到期班级报名。
    /// 规则：
    /// 1. 仅当学员在班级 ValidTo 之后 graceDays 天内存在至少一笔新的已支付订单时，才自动续入；
    /// 2. 新订单的 SourceEnrollmentIds 不能包含本报名。
    /// 一次性返回需要自动续入的学员与匹配订单（及其已入账金额），
    /// 整个过程不感知数据库。
    /// </summary>
    /// <param name="expiredEnrollments">到期班级报名快照（EnrollmentId、StudentId、ClassId、ClassName、ValidTo）。</param>
    /// <param name="paidOrders">已支付订单快照（OrderId、StudentId、CreationTime、PaidAmount、SourceEnrollmentIds）。</param>
    /// <param name="graceDays">续费宽限天数（0 表示 ValidTo 当天）。</param>
    public static RenewalMatchResult Match(
        IEnumerable<RenewalEnrollmentInput> expiredEnrollments,
        IEnumerable<RenewalOrderInput> paidOrders,
        int graceDays)
    {
        // Set and dictionary deduplicate: a student renewing several enrollments appears once, and
        // an order matching several enrollments is stored once under its OrderId.
        var renewedStudents = new HashSet<Guid>();
        var matchedOrders = new Dictionary<Guid, decimal>();

        foreach (var group in expiredEnrollments.GroupBy(e => e.StudentId))
        {
            // Materialized once per student so each enrollment's check scans only this list;
            // paidOrders itself is enumerated once per student group.
            List<RenewalOrderInput> studentPaidOrders = paidOrders
                .Where(o => o.StudentId == group.Key)
                .ToList();

            foreach (var enrollment in group)
            {
                // Enrollments with no ValidTo can never match and are skipped.
                if (enrollment.ValidTo is not { } validTo)
                {
                    continue;
                }

                // 有效续费窗口：[ValidTo, ValidTo 当天 + graceDays 天结束)
                DateTime upper = validTo.Date.AddDays(graceDays + 1);
                // Lower bound is the exact ValidTo time, upper is midnight after the grace days.
                // With ValidTo at 15:00 and graceDays 2, an order at 10:00 that day is excluded,
                // while one at 23:59 two days later counts.
                List<RenewalOrderInput> matched = studentPaidOrders
                    .Where(o => o.CreationTime >= validTo && o.CreationTime < upper)
                    .Where(o => !o.SourceEnrollmentIds.Contains(enrollment.EnrollmentId))
                    .ToList();

                if (matched.Count == 0)
                {
                    continue;
                }

                renewedStudents.Add(group.Key);
                foreach (RenewalOrderInput order in matched)
                {
                    // Duplicate matches overwrite the entry with the same PaidAmount.
                    matchedOrders[order.OrderId] = order.PaidAmount;
                }
            }
        }

        return new RenewalMatchResult(renewedStudents, matchedOrders);
    }
}
