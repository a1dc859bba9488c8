/*
 * Runs a fixed sequence that turns a tenant record into a working school: verify the tenant,
 * ensure its database, point its default connection string at it, migrate, seed, report its
 * domains, test the connection, then mark the database ready or failed. Each step runs through
 * RunStepAsync, which turns exceptions into failed step entries. A later step runs only when the
 * one before succeeded; otherwise it is recorded through Skipped. CreateTenantWithDatabasesAsync
 * creates the tenant, its database record and optional entry domains, then hands off to
 * ProvisionAsync, which returns a report of every step with timings and entry links.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenraTia;
using RenraTia.MultiTenancy.Provisioning;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Uow;

namespace RenraTia.MultiTenancy;

/// <summary>
/// The class-level policy guards all members, and the two provisioning methods also require the
/// Manage policy.
/// </summary>
[Authorize("RenraTia.TenantDatabases")]
public class TenantProvisioningAppService : RenraTiaAppService, ITenantProvisioningAppService
{
    private readonly ITenantRepository _tenantRepository;
    private readonly ITenantManager _tenantManager;
    private readonly TenantDatabaseManager _databaseManager;
    private readonly TenantDomainManager _domainManager;
    private readonly ITenantDatabaseProvisioner _provisioner;
    private readonly TenantDomainSettings _domainSettings;
    private readonly ICurrentTenant _currentTenant;
    private readonly TenantCodeAssigner _codeAssigner;

    public TenantProvisioningAppService(
        ITenantRepository tenantRepository,
        ITenantManager tenantManager,
        TenantDatabaseManager databaseManager,
        TenantDomainManager domainManager,
        ITenantDatabaseProvisioner provisioner,
        IOptions<TenantDomainSettings> domainSettings,
        ICurrentTenant currentTenant,
        TenantCodeAssigner codeAssigner)
    {
        _tenantRepository = tenantRepository;
        _tenantManager = tenantManager;
        _databaseManager = databaseManager;
        _domainManager = domainManager;
        _provisioner = provisioner;
        _domainSettings = domainSettings.Value;
        _currentTenant = currentTenant;
        _codeAssigner = codeAssigner;
    }

    /// <summary>
    /// Non-transactional, so each autoSave write stands even when a later step fails; the final
    /// state is then recorded by MarkReadyAsync or MarkFailedAsync.
    /// </summary>
    [Authorize("RenraTia.TenantDatabases.Manage")]
    [UnitOfWork(false)]
    public virtual async Task<TenantProvisioningReportDto> ProvisionAsync(
        Guid tenantId,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var report = new TenantProvisioningReportDto { TenantId = tenantId };

        // Switching to the host context makes the tenant repository and managers work on host-side
        // records instead of the caller's tenant; the scope ends before the final tally.
        using (_currentTenant.Change(null))
        {
        // ── ① 校验租户 ────────────────────────────────
        var tenant = await _tenantRepository.FindAsync(tenantId, true, cancellationToken);
        // The tuple is (Success, Skipped, Message); the tenant is looked up outside the lambda so
        // the report and later checks can use it.
        var step1 = await RunStepAsync(1, "校验租户", async () =>
        {
            if (tenant == null)
            {
                return (false, false, "租户不存在");
            }

            return (true, false, $"租户：{tenant.Name}");
        });
        report.Steps.Add(step1);
        report.TenantName = tenant?.Name;

        // An unknown tenant stops here with only step 1 in the report, no entry links and no
        // change to the database status.
        if (tenant == null || !step1.Success)
        {
            report.Success = false;
            report.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
            return report;
        }

        // ── ② 创建数据库 ──────────────────────────────
        var step2 = await RunStepAsync(2, "创建数据库", async () =>
        {
            var created = await _provisioner.EnsureDatabaseAsync(tenantId, cancellationToken);
            // An existing database is still a success, flagged as skipped, so running provisioning
            // again on the same tenant continues to the later steps.
            return (true, !created, created ? "已新建数据库" : "数据库已存在，跳过");
        });
        report.Steps.Add(step2);

        // ── ③ 写入租户连接串 ──────────────────────────
        var step3 = step2.Success
            ? await RunStepAsync(3, "写入租户连接串", async () =>
            {
                // The stored database record is turned into a connection string and saved as the
                // tenant's default connection string, so tenant-scoped work resolves to the new
                // database.
                var database = await _databaseManager.FindByTenantIdAsync(tenantId);
                if (database == null)
                {
                    return (false, false, "缺少租户库配置");
                }

                var connectionString = _databaseManager.BuildConnectionString(database);
                // The tenant is loaded again with details and saved at once with autoSave true.
                var targetTenant = await _tenantRepository.GetAsync(tenantId, true, cancellationToken);
                targetTenant.SetConnectionString(ConnectionStrings.DefaultConnectionStringName, connectionString);
                await _tenantRepository.UpdateAsync(targetTenant, true, cancellationToken);
                return (true, false, "已指向独立库");
            })
            : Skipped(3, "写入租户连接串", "上一步失败");
        report.Steps.Add(step3);

        // ── ④ 执行迁移 ────────────────────────────────
        var step4 = step3.Success
            ? await RunStepAsync(4, "执行迁移", async () =>
            {
                var migration = await _provisioner.MigrateAsync(tenantId, cancellationToken);
                // On success the message shows the migration range, with "-" standing for a
                // missing name on either side.
                var message = migration.Success
                    ? $"{migration.FromMigration ?? "-"} → {migration.ToMigration ?? "-"}"
                    : migration.ErrorMessage;
                return (migration.Success, false, message);
            })
            : Skipped(4, "执行迁移", "上一步失败");
        report.Steps.Add(step4);

        // ── ⑤ 初始化种子数据 ──────────────────────────
        var step5 = step4.Success
            ? await RunStepAsync(5, "初始化种子数据", async () =>
            {
                await _provisioner.SeedAsync(tenantId, cancellationToken);
                return (true, false, "管理员/角色/权限已初始化");
            })
            : Skipped(5, "初始化种子数据", "上一步失败");
        report.Steps.Add(step5);

        // ── ⑥ 登记域名（本步仅汇报现状，域名入口在「租户域名」页新增）────
        var step6 = step5.Success
            ? await RunStepAsync(6, "登记域名", async () =>
            {
                // This step never fails on its own and is always flagged as skipped, since it only
                // reports how many domains exist; zero domains still lets step 7 run.
                var domains = await _domainManager.GetListByTenantAsync(tenantId);
                if (domains.Count > 0)
                {
                    return (true, true, $"已有 {domains.Count} 条域名");
                }

                return (true, true, "尚未登记域名（请在租户域名页添加）");
            })
            : Skipped(6, "登记域名", "上一步失败");
        report.Steps.Add(step6);

        // ── ⑦ 连通性校验 ──────────────────────────────
        var step7 = step6.Success
            ? await RunStepAsync(7, "连通性校验", async () =>
            {
                // The probe decides success; its timing and last applied migration go into the
                // message, or its error text when it fails.
                var probe = await _provisioner.TestConnectionAsync(tenantId, cancellationToken);
                var ok = probe.Success;
                var message = ok
                    ? $"连接正常（{probe.ElapsedMilliseconds} ms，迁移 {probe.LastAppliedMigration ?? "-"}）"
                    : probe.Error;
                return (ok, false, message);
            })
            : Skipped(7, "连通性校验", "上一步失败");
        report.Steps.Add(step7);

        // Step 8 is added directly rather than through RunStepAsync, so an exception from
        // MarkReadyAsync reaches the caller instead of becoming a failed step.
        if (step7.Success)
        {
            await _databaseManager.MarkReadyAsync(tenantId);
            report.Steps.Add(new TenantProvisioningStepDto
            {
                Order = 8,
                Name = "标记就绪",
                Success = true,
                Message = "租户库状态：就绪"
            });
        }
        else
        {
            // Skipped steps all come after the one that failed, so the first unsuccessful entry is
            // the real cause, for example step 4 with its migration error; a fallback name is used
            // if none is found.
            var failed = report.Steps.FirstOrDefault(x => !x.Success);
            await _databaseManager.MarkFailedAsync(
                tenantId,
                failed?.Name ?? "未知步骤",
                failed?.Message);
            report.Steps.Add(Skipped(8, "标记就绪", "上一步失败"));
        }

        // Entry links are built for both outcomes, from whatever domains the tenant has.
        report.EntryLinks = await BuildEntryLinksAsync(tenantId);
        } // using (_currentTenant.Change(null)) 结束

        // Success is read per step, so steps flagged skipped but successful (an existing database,
        // the domain report) do not fail the report, while any entry made by Skipped does.
        report.Success = report.Steps.All(x => x.Success);
        report.ElapsedMilliseconds = stopwatch.ElapsedMilliseconds;
        return report;
    }

    [Authorize("RenraTia.TenantDatabases.Manage")]
    [UnitOfWork(false)]
    public virtual async Task<TenantProvisioningReportDto> CreateTenantWithDatabasesAsync(
        ProvisionNewTenantInput input,
        CancellationToken cancellationToken = default)
    {
        Check.NotNull(input, nameof(input));

        using (_currentTenant.Change(null))
        {
        // The tenant is created and given a code before insert, and the insert is saved at once so
        // ProvisionAsync can find it by id.
        var tenant = await _tenantManager.CreateAsync(input.TenantName);
        await _codeAssigner.EnsureCodeAsync(tenant);
        await _tenantRepository.InsertAsync(tenant, true, cancellationToken);

        // Without an explicit database name, the slug, or else the tenant name, is prefixed: slug
        // "demo" gives "RenraTia_demo".
        var databaseName = string.IsNullOrWhiteSpace(input.DatabaseName)
            ? $"RenraTia_{(string.IsNullOrWhiteSpace(input.Slug) ? tenant.Name : input.Slug)}"
            : input.DatabaseName;

        // Registers the database record that step 3 later reads; platform tenants pass "platform"
        // as the last argument, others null.
        await _databaseManager.CreateAsync(
            tenant.Id,
            databaseName,
            null,
            null,
            null,
            null,
            input.IsPlatformTenant ? "platform" : null);

        // Domains are created only when requested and a slug exists, one host per entry type built
        // from the slug and the default base domain.
        if (input.CreateDomains && !string.IsNullOrWhiteSpace(input.Slug))
        {
            var entries = new[]
            {
                TenantEntryType.Student,
                TenantEntryType.Teacher,
                TenantEntryType.Admin,
                TenantEntryType.Website
            };

            foreach (var entry in entries)
            {
                var host = TenantDomainParser.BuildHost(entry, input.Slug, _domainSettings.GetDefaultBaseDomain());
                // Only BusinessException is tolerated per host; any other exception leaves the
                // method before ProvisionAsync runs, with the tenant already inserted.
                try
                {
                    await _domainManager.CreateAsync(tenant.Id, host, entry, true, true, input.IsPlatformTenant);
                }
                catch (Volo.Abp.BusinessException ex)
                {
                    // 域名已被他人占用等业务校验失败不阻断开通，登记被跳过并写日志
                    Logger.LogWarning(
                        ex,
                        "为租户 {TenantId} 登记域名 {Host} 失败，已跳过。",
                        tenant.Id,
                        host);
                }
            }
        }

        // ProvisionAsync opens its own host scope inside this one; TenantName is set again so the
        // report carries the name even when step 1 does not find the tenant.
        var report = await ProvisionAsync(tenant.Id, cancellationToken);
        report.TenantName = tenant.Name;
        return report;
        } // using (_currentTenant.Change(null)) 结束
    }

    /// <summary>
    /// Times the action and wraps its tuple into a step entry; any exception is logged and becomes
    /// a failed, non-skipped step carrying the exception message, so the chain in ProvisionAsync
    /// moves on to its skips.
    /// </summary>
    private async Task<TenantProvisioningStepDto> RunStepAsync(
        int order,
        string name,
        Func<Task<(bool Success, bool Skipped, string Message)>> action)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            var (success, skipped, message) = await action();
            return new TenantProvisioningStepDto
            {
                Order = order,
                Name = name,
                Success = success,
                Skipped = skipped,
                Message = message,
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "开通步骤「{Step}」失败。", name);
            return new TenantProvisioningStepDto
            {
                Order = order,
                Name = name,
                Success = false,
                Skipped = false,
                Message = ex.Message,
                ElapsedMilliseconds = stopwatch.ElapsedMilliseconds
            };
        }
    }

    /// <summary>
    /// Entries built here carry no elapsed time and are always unsuccessful, which is what stops
    /// every later step in the chain.
    /// </summary>
    private static TenantProvisioningStepDto Skipped(int order, string name, string reason)
        => new()
        {
            Order = order,
            Name = name,
            Success = false,
            Skipped = true,
            Message = reason
        };

    /// <summary>每个入口取第一条域名作为业务入口链接。</summary>
    private async Task<List<TenantEntryLinkDto>> BuildEntryLinksAsync(Guid tenantId)
    {
        // Display names for each entry type; an entry not in the map falls back to its enum name.
        var names = new Dictionary<TenantEntryType, string>
        {
            [TenantEntryType.Admin] = "后台",
            [TenantEntryType.Teacher] = "教师端",
            [TenantEntryType.Student] = "学生端",
            [TenantEntryType.Website] = "官网"
        };

        var domains = await _domainManager.GetListByTenantAsync(tenantId);
        // Grouping keeps each entry's first domain in the order the manager returned them, then
        // entries are sorted by enum value; IsBound mirrors the domain's active flag.
        return domains
            .GroupBy(x => x.Entry)
            .Select(g => g.First())
            .OrderBy(x => x.Entry)
            .Select(x => new TenantEntryLinkDto
            {
                Entry = x.Entry,
                EntryName = names.TryGetValue(x.Entry, out var name) ? name : x.Entry.ToString(),
                Host = x.Host,
                IsBound = x.IsActive
            })
            .ToList();
    }
}
