/*
 * Scans every tenant and then the host for expired balances and low balances, adding counts and
 * failure notes to one shared result object. ScanAsync reads the tenant list in its own unit of
 * work. It then switches the ambient tenant and opens a fresh unit of work for each call to
 * ScanTenantAsync. ScanTenantAsync resolves that tenant's rules, zeroes expired enrollments with a
 * matching negative consumption log entry, and messages guardians when sessions fall to or below
 * the threshold. A failure inside one tenant is caught, so the remaining tenants and the host are
 * still scanned; an exception once the run is cancelled is not caught, so the scan stops there.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Education;
using RenraTia.Platform.Messaging;
using Microsoft.Extensions.Logging;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Education;

/// <summary>扫描结果（用于日志）。</summary>
public class BalanceAlertScanResult
{
    /// <summary>
    /// Counts successful sends, one per guardian, so an enrollment with two guardians adds two.
    /// </summary>
    public int AlertsSent { get; set; }
    public int ExpiredCleared { get; set; }
    /// <summary>
    /// Adds one for each tenant whose scan threw and one for each failed message, so the two kinds
    /// of failure share this count.
    /// </summary>
    public int Failed { get; set; }
    public List<string> Notes { get; } = new();

    public override string ToString()
    {
        // The failure clause is appended only when Failed is above zero, and Notes never appear in
        // this text.
        var s = $"催费 {AlertsSent} 条，过期清零 {ExpiredCleared} 个学籍";
        if (Failed > 0) s += $"，失败 {Failed} 个";
        return s;
    }
}

/// <summary>
/// 余额预警与有效期扫描器：遍历所有租户，按「消课配置」规则预警余额不足、并清零已过有效期的学籍余额。
/// </summary>
public class BalanceAlertScanner : IBalanceAlertScanner, ITransientDependency
{
    /// <summary>
    /// Every low-balance message is sent with this template code.
    /// </summary>
    public const string BalanceAlertTemplateCode = "Education.BalanceAlert";

    private readonly IRepository<ClassEnrollment, Guid> _enrollmentRepository;
    private readonly IRepository<ConsumptionLog, Guid> _consumptionRepository;
    private readonly IRepository<Guardian, Guid> _guardianRepository;
    private readonly IConsumptionPolicy _policy;
    private readonly IMessageDispatcher _dispatcher;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantRepository _tenantRepository;
    private readonly IUnitOfWorkManager _unitOfWorkManager;
    private readonly IGuidGenerator _guidGenerator;
    private readonly IClock _clock;
    private readonly ILogger<BalanceAlertScanner> _logger;

    public BalanceAlertScanner(
        IRepository<ClassEnrollment, Guid> enrollmentRepository,
        IRepository<ConsumptionLog, Guid> consumptionRepository,
        IRepository<Guardian, Guid> guardianRepository,
        IConsumptionPolicy policy,
        IMessageDispatcher dispatcher,
        ICurrentTenant currentTenant,
        ITenantRepository tenantRepository,
        IUnitOfWorkManager unitOfWorkManager,
        IGuidGenerator guidGenerator,
        IClock clock,
        ILogger<BalanceAlertScanner> logger)
    {
        _enrollmentRepository = enrollmentRepository;
        _consumptionRepository = consumptionRepository;
        _guardianRepository = guardianRepository;
        _policy = policy;
        _dispatcher = dispatcher;
        _currentTenant = currentTenant;
        _tenantRepository = tenantRepository;
        _unitOfWorkManager = unitOfWorkManager;
        _guidGenerator = guidGenerator;
        _clock = clock;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task<BalanceAlertScanResult> ScanAsync(CancellationToken cancellationToken = default)
    {
        var result = new BalanceAlertScanResult();
        List<Tenant> tenants;
        // The tenant list is read and its unit of work is completed before the loop, so each
        // tenant's unit of work is opened after this one has closed.
        using (var findUow = _unitOfWorkManager.Begin(requiresNew: true))
        {
            tenants = await _tenantRepository.GetListAsync(includeDetails: false);
            await findUow.CompleteAsync(cancellationToken);
        }

        foreach (var tenant in tenants)
        {
            try
            {
                // The ambient tenant is switched before the scan runs, so the rules and repository
                // queries apply to this tenant; the using block restores the previous tenant
                // afterwards.
                using (_currentTenant.Change(tenant.Id))
                using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
                {
                    await ScanTenantAsync(result);
                    await uow.CompleteAsync(cancellationToken);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A thrown exception skips CompleteAsync, and the failure is recorded once for the
                // whole tenant using its name.
                result.Failed++;
                result.Notes.Add($"租户 {tenant.Name}: {ex.Message}");
                _logger.LogWarning(ex, "余额预警扫描失败：租户 {Tenant}", tenant.Name);
            }
        }

        // 宿主（无租户）数据单独扫描一次
        try
        {
            // A null tenant scans the host's own records, and a failure here is only logged, never
            // added to Failed or Notes.
            using (_currentTenant.Change(null))
            using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
            {
                await ScanTenantAsync(result);
                await uow.CompleteAsync(cancellationToken);
            }
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "余额预警扫描失败：宿主");
        }

        return result;
    }

    private async Task ScanTenantAsync(BalanceAlertScanResult result)
    {
        var rules = await _policy.ResolveAsync();
        // Only the date part of the clock's time is used, so an enrollment with ValidTo on the
        // 10th still counts as valid all day on the 10th and is cleared from the 11th.
        var today = _clock.Now.Date;

        // ---------------- 有效期到期 ----------------
        if (rules.Expiry == ExpiryPolicyKind.ForceZero)
        {
            // Enrollments whose sessions and amount are both already zero are excluded, so a later
            // run does not clear them again or write a second log entry.
            var expired = await _enrollmentRepository.GetListAsync(x =>
                x.Status == EnrollmentStatus.Enrolled &&
                x.ValidTo != null && x.ValidTo!.Value.Date < today &&
                (x.RemainingSessions > 0 || x.RemainingAmount > 0));

            foreach (var enrollment in expired)
            {
                // The cleared amounts are logged as negatives, and the remaining values are read
                // after clearing. For example, clearing 5 sessions and 300 records -5 and -300.
                var (sessions, amount) = enrollment.ClearForExpiry();
                // The enrollment update is saved before its log entry is inserted.
                await _enrollmentRepository.UpdateAsync(enrollment, autoSave: true);
                await _consumptionRepository.InsertAsync(new ConsumptionLog(
                    _guidGenerator.Create(), _currentTenant.Id, enrollment.Id, enrollment.StudentId,
                    enrollment.StudentName, enrollment.ClassId, enrollment.ClassName,
                    null, null, ConsumptionLogType.ExpiryClear,
                    -sessions, -amount, enrollment.RemainingSessions, enrollment.RemainingAmount,
                    "有效期到期，按租户策略清零"), autoSave: true);
                result.ExpiredCleared++;
            }
        }

        // ---------------- 余额不足预警 ----------------
        if (rules.BalanceAlertThreshold > 0)
        {
            // Only enrollments billed by quantity are checked, and the comparison is inclusive:
            // with a threshold of 3, a student with 3 sessions left is alerted and one with 4 is
            // not. No record of earlier alerts is kept, so every scan alerts again while the
            // balance stays low.
            var low = await _enrollmentRepository.GetListAsync(x =>
                x.Status == EnrollmentStatus.Enrolled &&
                (x.BillingType == CourseBillingType.Quantity || x.BillingType == CourseBillingType.QuantityAndAmount) &&
                x.RemainingSessions <= rules.BalanceAlertThreshold);

            foreach (var enrollment in low)
            {
                // 收件人：该学员的主监护人，没有则取全部监护人
                var guardians = await _guardianRepository.GetListAsync(g =>
                    g.StudentId == enrollment.StudentId && g.IsPrimary);
                if (guardians.Count == 0)
                {
                    guardians = await _guardianRepository.GetListAsync(g => g.StudentId == enrollment.StudentId);
                }

                foreach (var guardian in guardians)
                {
                    // Each send has its own try block, so one failed guardian does not stop the
                    // others or roll back the clearing done above.
                    try
                    {
                        // The message goes to the guardian's phone and also carries the guardian's
                        // user id for in-app delivery, and the Model keys fill the template.
                        await _dispatcher.SendAsync(new MessageSendRequest
                        {
                            TemplateCode = BalanceAlertTemplateCode,
                            Receiver = guardian.Phone,
                            InAppReceiverUserId = guardian.UserId,
                            Model =
                            {
                                ["studentName"] = enrollment.StudentName,
                                ["className"] = enrollment.ClassName,
                                ["remainingSessions"] = enrollment.RemainingSessions,
                                ["threshold"] = rules.BalanceAlertThreshold
                            }
                        });
                        result.AlertsSent++;
                    }
                    catch (Exception ex)
                    {
                        result.Failed++;
                        result.Notes.Add($"{enrollment.StudentName}/{guardian.Name}: {ex.Message}");
                        _logger.LogWarning(ex, "催费通知发送失败：学员 {Student}", enrollment.StudentName);
                    }
                }
            }
        }
    }
}
