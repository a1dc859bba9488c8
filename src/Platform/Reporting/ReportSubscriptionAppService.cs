/*
 * Manages scheduled report subscriptions and runs one on demand. Create and update check the input
 * against the registered export providers, the caller's side (host or tenant), the provider's
 * permission and the cron text, then store the next run time computed from the cron. Update,
 * delete and manual runs first check ownership and fall back to the manage permission. Every
 * returned DTO goes through a batched owner-name lookup, so a page of rows costs one user query.
 */
using Microsoft.AspNetCore.Authorization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using RenraTia.Platform;
using RenraTia.Platform.Exporting;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace RenraTia.Platform.Reporting;

/// <summary>
/// 定时报表订阅：把「定时导出 + 定时邮件」登记成订阅。
/// 到期由 <see cref="ReportSubscriptionDispatcher"/> 调用 <see cref="IReportSubscriptionRunner"/> 执行。
/// 订阅归属创建人（<see cref="ReportSubscription.OwnerUserId"/>）；
/// 本人只能改/删/手动触发自己的；<c>RenraTia.ExportCenter.Manage</c> 可管理全部。
/// </summary>
[Authorize("RenraTia.ExportCenter")]
public class ReportSubscriptionAppService : RenraTiaAppService, IReportSubscriptionAppService
{
	private readonly IRepository<ReportSubscription, Guid> _repository;
	/// <summary>
	/// All registered export providers; a subscription's ProviderKey must match the Key of one of
	/// them.
	/// </summary>
	private readonly IEnumerable<IExportProvider> _providers;
	private readonly IRepository<IdentityUser, Guid> _userRepository;
	private readonly IReportSubscriptionRunner _runner;
	private readonly IAuthorizationService _authorization;

	public ReportSubscriptionAppService(
		IRepository<ReportSubscription, Guid> repository,
		IEnumerable<IExportProvider> providers,
		IRepository<IdentityUser, Guid> userRepository,
		IReportSubscriptionRunner runner,
		IAuthorizationService authorization)
	{
		_repository = repository;
		_providers = providers;
		_userRepository = userRepository;
		_runner = runner;
		_authorization = authorization;
	}

	/// <summary>
	/// Lists subscriptions newest first with skip/take paging. No owner filter is applied, so every
	/// subscription the repository query returns is listed, not only the caller's.
	/// </summary>
	public async Task<PagedResultDto<ReportSubscriptionDto>> GetListAsync(GetReportSubscriptionsInput input)
	{
		var query = await _repository.GetQueryableAsync();
		if (!input.FilterText.IsNullOrWhiteSpace())
		{
			var keyword = input.FilterText.Trim();
			query = query.Where(x => x.Name.Contains(keyword) || x.ProviderKey.Contains(keyword));
		}

		if (input.IsEnabled.HasValue)
		{
			query = query.Where(x => x.IsEnabled == input.IsEnabled.Value);
		}

		// The total is counted on the filtered query before paging, so it covers all matches and
		// not just the page.
		var totalCount = await AsyncExecuter.CountAsync(query);
		var items = await AsyncExecuter.ToListAsync(
			query.OrderByDescending(x => x.CreationTime).Skip(input.SkipCount).Take(input.MaxResultCount));
		var names = await ResolveUserNamesAsync(items.Select(x => x.OwnerUserId));
		return new PagedResultDto<ReportSubscriptionDto>(totalCount, items.Select(x => ToDto(x, names)).ToList());
	}

	public async Task<ReportSubscriptionDto> GetAsync(Guid id)
	{
		var entity = await _repository.GetAsync(id);
		var names = await ResolveUserNamesAsync([entity.OwnerUserId]);
		return ToDto(entity, names);
	}

	public async Task<ReportSubscriptionDto> CreateAsync(CreateUpdateReportSubscriptionInput input)
	{
		await ValidateAsync(input);
		// OwnerUserId is always the caller. NextRunTime is set here so the dispatcher can treat
		// the row as due without a backfill round.
		var entity = new ReportSubscription(
			GuidGenerator.Create(),
			input.Name.Trim(),
			input.ProviderKey,
			input.CronExpression.Trim(),
			CurrentUser.GetId(),
			input.FilterText,
			input.Recipients,
			input.IsEnabled)
		{
			NextRunTime = NextOccurrence(input.CronExpression.Trim())
		};

		await _repository.InsertAsync(entity, true);
		var names = await ResolveUserNamesAsync([entity.OwnerUserId]);
		return ToDto(entity, names);
	}

	public async Task<ReportSubscriptionDto> UpdateAsync(Guid id, CreateUpdateReportSubscriptionInput input)
	{
		await ValidateAsync(input);
		var entity = await _repository.GetAsync(id);
		await EnsureOwnershipAsync(entity);

		entity.Name = input.Name.Trim();
		entity.ProviderKey = input.ProviderKey;
		entity.FilterText = input.FilterText;
		entity.Recipients = input.Recipients;
		entity.IsEnabled = input.IsEnabled;

		var cron = input.CronExpression.Trim();
		// The comparison is ordinal on the trimmed text, so a cron that differs only in
		// surrounding whitespace keeps the old NextRunTime. When the cron is unchanged,
		// NextRunTime is kept even if it lies in the past, so re-enabling such a subscription
		// makes it due on the dispatcher's next round.
		if (!string.Equals(entity.CronExpression, cron, StringComparison.Ordinal))
		{
			// Cron 变了：按新表达式重算下一次执行时间
			entity.CronExpression = cron;
			entity.NextRunTime = NextOccurrence(cron);
		}

		await _repository.UpdateAsync(entity, true);
		var names = await ResolveUserNamesAsync([entity.OwnerUserId]);
		return ToDto(entity, names);
	}

	public async Task DeleteAsync(Guid id)
	{
		var entity = await _repository.GetAsync(id);
		await EnsureOwnershipAsync(entity);
		await _repository.DeleteAsync(entity, true);
	}

	public async Task<ReportSubscriptionRunResultDto> RunNowAsync(Guid id)
	{
		var entity = await _repository.GetAsync(id);
		await EnsureOwnershipAsync(entity);

		// A manual run records only LastRunTime, RunCount and LastResult. NextRunTime is left
		// alone, so the scheduled run still happens at its planned time.
		var result = await _runner.RunAsync(entity);
		entity.LastRunTime = Clock.Now;
		entity.RunCount += 1;
		// LastResult keeps at most the first 512 characters of the runner's message.
		entity.LastResult = result.Message.Length > 512 ? result.Message[..512] : result.Message;
		await _repository.UpdateAsync(entity, true);
		return result;
	}

	/// <summary>
	/// The checks run in a fixed order and the first failure throws: name, provider exists,
	/// provider side, provider permission, then cron syntax.
	/// </summary>
	private async Task ValidateAsync(CreateUpdateReportSubscriptionInput input)
	{
		if (input.Name.IsNullOrWhiteSpace())
		{
			throw new BusinessException("RenraTia:010001")
				.WithData("Reason", "Name");
		}

		var provider = _providers.FirstOrDefault(x => x.Key == input.ProviderKey);
		if (provider is null)
		{
			throw new BusinessException("RenraTia:020003")
				.WithData("ProviderKey", input.ProviderKey ?? "");
		}

		// Side is a flags value. A provider marked for both sides passes for every caller. A
		// provider marked only for tenants fails for a host caller, because Tenant & Host is not
		// Host.
		var side = CurrentTenant.Id is null ? MultiTenancySides.Host : MultiTenancySides.Tenant;
		if ((provider.Descriptor.Side & side) != side)
		{
			throw new BusinessException("RenraTia:020006")
				.WithData("ProviderKey", provider.Key);
		}

		var requiredPermission = provider.Descriptor.RequiredPermission;
		// An empty RequiredPermission means the provider needs no extra grant.
		if (!requiredPermission.IsNullOrWhiteSpace() &&
			!await _authorization.IsGrantedAsync(requiredPermission))
		{
			throw new BusinessException("RenraTia:020006")
				.WithData("ProviderKey", provider.Key);
		}

		if (!CronSchedule.TryParse(input.CronExpression, out _, out _))
		{
			throw new BusinessException("RenraTia:010001")
				.WithData("Reason", "CronExpression");
		}
	}

	private async Task EnsureOwnershipAsync(ReportSubscription entity)
	{
		// CurrentUser.Id is null for an anonymous caller, so such a caller never matches an owner
		// and needs the manage permission.
		if (entity.OwnerUserId == CurrentUser.Id)
		{
			return;
		}

		if (!await AuthorizationService.IsGrantedAsync("RenraTia.ExportCenter.Manage"))
		{
			throw new BusinessException("RenraTia:020006")
				.WithData("ProviderKey", entity.ProviderKey);
		}
	}

	/// <summary>
	/// Returns null when the cron cannot be parsed; otherwise it returns the occurrence the
	/// schedule computes from Clock.Now.
	/// </summary>
	private DateTime? NextOccurrence(string cron)
	{
		return CronSchedule.TryParse(cron, out var schedule, out _)
			? schedule!.GetNextOccurrence(Clock.Now)
			: null;
	}

	private async Task<Dictionary<Guid, string>> ResolveUserNamesAsync(IEnumerable<Guid> userIds)
	{
		// Duplicate owners on a page are removed so each user is loaded once. An empty id list
		// returns an empty map without querying.
		var ids = userIds.Distinct().ToList();
		var result = new Dictionary<Guid, string>();
		if (ids.Count == 0)
		{
			return result;
		}

		foreach (var user in await _userRepository.GetListAsync(x => ids.Contains(x.Id)))
		{
			// The display name falls back from UserName to Email to the id text. Owners no longer
			// found are simply absent, and ToDto turns that into a null OwnerUserName.
			result[user.Id] = user.UserName.IsNullOrWhiteSpace()
				? user.Email ?? user.Id.ToString()
				: user.UserName!;
		}

		return result;
	}

	private ReportSubscriptionDto ToDto(ReportSubscription entity, Dictionary<Guid, string> names)
	{
		// A provider key that no registered provider has leaves ProviderDisplayName null instead
		// of failing.
		var provider = _providers.FirstOrDefault(x => x.Key == entity.ProviderKey);
		var ownerName = names.TryGetValue(entity.OwnerUserId, out var name) ? name : null;
		return new ReportSubscriptionDto
		{
			Id = entity.Id,
			Name = entity.Name,
			ProviderKey = entity.ProviderKey,
			ProviderDisplayName = provider?.Descriptor.DisplayName,
			CronExpression = entity.CronExpression,
			FilterText = entity.FilterText,
			Recipients = entity.Recipients,
			OwnerUserId = entity.OwnerUserId,
			OwnerUserName = ownerName,
			IsEnabled = entity.IsEnabled,
			LastRunTime = entity.LastRunTime,
			NextRunTime = entity.NextRunTime,
			RunCount = entity.RunCount,
			LastResult = entity.LastResult,
			CreationTime = entity.CreationTime
		};
	}
}
