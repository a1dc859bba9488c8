/*
 * Runs every due, enabled report subscription for the host and then for each tenant, and returns a
 * one-line summary. One clock reading is taken up front and used as the cutoff for every tenant.
 * Each tenant is processed under its own tenant context and its own new unit of work, and all
 * tenants add into a shared Tally. Within a tenant, rows without a next run time are backfilled
 * first. Due rows are then run one by one, and their next run time is moved forward.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RenraTia.Platform;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.TenantManagement;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 报表订阅的跨租户调度内核：遍历 host + 每个租户上到期（或首次没算过）的启用订阅，逐条交给
/// <see cref="IReportSubscriptionRunner"/> 执行。供 <c>ReportSubscriptionJobExecutor</c>（内建任务 Key
/// <c>report-subscription</c>）调用。
/// </summary>
public class ReportSubscriptionDispatcher : IReportSubscriptionDispatcher, ITransientDependency
{
	private readonly IRepository<ReportSubscription, Guid> _subscriptionRepository;
	private readonly IReportSubscriptionRunner _runner;
	private readonly ITenantRepository _tenantRepository;
	private readonly ICurrentTenant _currentTenant;
	private readonly IUnitOfWorkManager _unitOfWorkManager;
	private readonly IClock _clock;
	private readonly ILogger<ReportSubscriptionDispatcher> _logger;

	public ReportSubscriptionDispatcher(
		IRepository<ReportSubscription, Guid> subscriptionRepository,
		IReportSubscriptionRunner runner,
		ITenantRepository tenantRepository,
		ICurrentTenant currentTenant,
		IUnitOfWorkManager unitOfWorkManager,
		IClock clock,
		ILogger<ReportSubscriptionDispatcher> logger)
	{
		_subscriptionRepository = subscriptionRepository;
		_runner = runner;
		_tenantRepository = tenantRepository;
		_currentTenant = currentTenant;
		_unitOfWorkManager = unitOfWorkManager;
		_clock = clock;
		_logger = logger;
	}

	public async Task<string> DispatchDueAsync(CancellationToken cancellationToken = default)
	{
		var now = _clock.Now;
		var total = new Tally();

		// Host 侧（租户 id 为 null）
		await DispatchTenantAsync(null, "host", now, total, cancellationToken);

		// 各租户：先在短 uow 里拿到租户清单，再逐租户切换上下文处理
		List<Volo.Abp.TenantManagement.Tenant> tenants;
		// The tenant list is read in its own short, separate unit of work, which is completed
		// before any tenant is processed, so the per-tenant work does not run inside it.
		using (var scanUow = _unitOfWorkManager.Begin(requiresNew: true))
		{
			tenants = await _tenantRepository.GetListAsync(cancellationToken: cancellationToken);
			await scanUow.CompleteAsync(cancellationToken);
		}

		foreach (var tenant in tenants)
		{
			await DispatchTenantAsync(tenant.Id, tenant.Name, now, total, cancellationToken);
		}

		return total.Describe();
	}

	/// <summary>单个租户的调度；单租户失败只影响自己，调度循环继续。</summary>
	private async Task DispatchTenantAsync(
		Guid? tenantId,
		string tenantName,
		DateTime now,
		Tally tally,
		CancellationToken cancellationToken)
	{
		// Any exception from a tenant, including a failed commit, is logged and counted as a
		// single failure in the tally, however many subscriptions the tenant held. Later tenants
		// still run.
		try
		{
			using (_currentTenant.Change(tenantId))
			using (var uow = _unitOfWorkManager.Begin(requiresNew: true))
			{
				await DispatchCurrentTenantAsync(now, tally, cancellationToken);
				await uow.CompleteAsync(cancellationToken);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "报表订阅调度失败：租户 {Tenant}", tenantName);
			tally.Failed++;
		}
	}

	private async Task DispatchCurrentTenantAsync(DateTime now, Tally tally, CancellationToken cancellationToken)
	{
		// 尚未算过下一次时间的订阅先回填，本轮不执行
		var uninitialised = await _subscriptionRepository.GetListAsync(
			x => x.IsEnabled && x.NextRunTime == null, cancellationToken: cancellationToken);
		foreach (var subscription in uninitialised)
		{
			// If the cron cannot be parsed, NextRunTime stays null and this backfill retries the
			// row on every round.
			subscription.NextRunTime = NextOccurrence(subscription.CronExpression, now);
			await _subscriptionRepository.UpdateAsync(subscription, autoSave: true, cancellationToken: cancellationToken);
		}

		var due = await _subscriptionRepository.GetListAsync(
			x => x.IsEnabled && x.NextRunTime != null && x.NextRunTime <= now, cancellationToken: cancellationToken);
		foreach (var subscription in due)
		{
			cancellationToken.ThrowIfCancellationRequested();

			ReportSubscriptionRunResultDto result;
			try
			{
				result = await _runner.RunAsync(subscription, cancellationToken);
			}
			catch (Exception ex)
			{
				// 单条失败不能拖垮整批：记一笔失败结果、照常前移时间
				_logger.LogError(ex, "报表订阅执行异常：{Name}", subscription.Name);
				result = new ReportSubscriptionRunResultDto { Success = false, Message = ex.Message };
			}

			// MarkRun stores the run time, the next occurrence computed from this round's now and
			// the message. It does this for failures as well as successes, so a failing row is not
			// retried before its next cron time.
			subscription.MarkRun(now, NextOccurrence(subscription.CronExpression, now), result.Message);
			await _subscriptionRepository.UpdateAsync(subscription, autoSave: true, cancellationToken: cancellationToken);

			if (result.Success)
			{
				tally.Succeeded++;
			}
			else
			{
				tally.Failed++;
			}
		}
	}

	/// <summary>
	/// Works like the app service's helper, but computes from the round's fixed now instead of
	/// reading the clock.
	/// </summary>
	private static DateTime? NextOccurrence(string cron, DateTime now)
	{
		return CronSchedule.TryParse(cron, out var schedule, out _)
			? schedule!.GetNextOccurrence(now)
			: null;
	}

	/// <summary>单轮调度汇总（成功/失败条数）。</summary>
	private sealed class Tally
	{
		public int Succeeded { get; set; }

		public int Failed { get; set; }

		public string Describe()
		{
			// A round with no runs and no failures gives the empty message. Failures count
			// whole-tenant failures as well as single rows.
			if (Succeeded == 0 && Failed == 0)
			{
				return "本轮没有到期的报表订阅";
			}

			return Failed == 0
				? $"已执行 {Succeeded} 个报表订阅"
				: $"已执行 {Succeeded} 个报表订阅，失败 {Failed} 个（详见各订阅的最近结果）";
		}
	}
}
