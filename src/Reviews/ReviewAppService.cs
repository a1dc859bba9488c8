/*
 * Lists approval tickets and moves them through their steps. Reads build a query over tickets with
 * their steps and actions, lift the tenant filter for host callers through HostSeesAll, map rows
 * with ToDto, and add tenant names for hosts in FillExtrasAsync. Writes load the ticket across
 * tenants with GetForActAsync and check the caller, either through EnsureCanActAsync or the
 * submitter rule. The ticket then applies the transition and is saved, and only then are the
 * matching handler and the notifier called. Handlers are matched by BizType everywhere, so
 * display, permissions and side effects all follow one lookup rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Authorization;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Data;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Users;

namespace RenraTia.Reviews;

/// <summary>
/// 审批单应用服务。<b>流程引擎与业务无关</b>——业务模块通过 <see cref="IReviewHandler"/>
/// 参与（定义类型、执行副作用），读模型里的「业务编码」也由 handler 提供，这里从不引用任何
/// 业务实体，也没有按业务类型写死的分支。
/// </summary>
public class ReviewAppService : RenraTiaAppService, IReviewAppService
{
    private readonly IRepository<ReviewTicket, Guid> _ticketRepository;
    private readonly ReviewManager _reviewManager;
    /// <summary>
    /// Holds every registered handler. Each lookup takes the first handler whose BizType matches,
    /// so if two handlers share a BizType, the first one in the sequence wins everywhere.
    /// </summary>
    private readonly IEnumerable<IReviewHandler> _handlers;
    private readonly ReviewNotifier _notifier;
    /// <summary>
    /// Used only to disable the IMultiTenant filter for host callers.
    /// </summary>
    private readonly IDataFilter _dataFilter;
    private readonly ICurrentTenant _currentTenant;
    private readonly ITenantStore _tenantStore;

    public ReviewAppService(
        IRepository<ReviewTicket, Guid> ticketRepository,
        ReviewManager reviewManager,
        IEnumerable<IReviewHandler> handlers,
        ReviewNotifier notifier,
        IDataFilter dataFilter,
        ICurrentTenant currentTenant,
        ITenantStore tenantStore)
    {
        _ticketRepository = ticketRepository;
        _reviewManager = reviewManager;
        _handlers = handlers;
        _notifier = notifier;
        _dataFilter = dataFilter;
        _currentTenant = currentTenant;
        _tenantStore = tenantStore;
    }

    /// <summary>
    /// 全部审批单。Host 身份下关闭租户过滤，看到所有租户的申请；租户身份下只看本租户。
    /// </summary>
    [Authorize("RenraTia.Reviews")]
    public virtual async Task<PagedResultDto<ReviewTicketDto>> GetListAsync(GetReviewTicketsInput input)
    {
        // For a tenant caller HostSeesAll returns null, and a using on null does nothing, so the
        // tenant filter stays on. For a host, the returned scope turns the filter back on when the
        // block ends.
        using (HostSeesAll())
        {
            IQueryable<ReviewTicket> query = await BuildFilteredQueryAsync(input);
            // The count runs on the filtered query before ordering and paging, so totalCount is
            // the full number of matches while the page holds at most MaxResultCount rows.
            var totalCount = await AsyncExecuter.CountAsync(query);
            List<ReviewTicket> tickets = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.CreationTime)
                    .Skip(input.SkipCount)
                    .Take(input.MaxResultCount));

            List<ReviewTicketDto> dtos = tickets.Select(ToDto).ToList();
            await FillExtrasAsync(dtos);
            return new PagedResultDto<ReviewTicketDto>(totalCount, dtos);
        }
    }

    /// <summary>
    /// 「待我审批」——<b>谁能审，就列谁的待办</b>：
    /// ① 当前级审批人是我（步骤里指定的人）；
    /// ② 当前级审批人没指定（仅按权限），且我有审批权限：平台项（<c>RenraTia.Reviews.Manage</c>）
    ///    → 任意这类单据；业务项 → 该业务的 <see cref="IReviewHandler.ActPermission"/>。
    /// 写操作的判定在 <see cref="EnsureCanActAsync"/>。
    ///
    /// 当前人可审的单据量有限（待审×步数），统一取候选集内存过滤。
    /// </summary>
    [Authorize("RenraTia.Reviews")]
    public virtual async Task<PagedResultDto<ReviewTicketDto>> GetPendingForMeAsync(GetReviewTicketsInput input)
    {
        Guid userId = CurrentUser.GetId();
        // HostSeesAll：候选集不能被租户过滤挡在 Host 身份上
        using (HostSeesAll())
        {
            IQueryable<ReviewTicket> query = await BuildFilteredQueryAsync(input);
            query = query.Where(x => x.Status == ReviewTicketStatus.Pending);
            // 不走 SQL 里的 OR：当前人可审的单据量有限（待审×步数），统一取候选集内存过滤
            List<ReviewTicket> candidates = await AsyncExecuter.ToListAsync(
                query.OrderByDescending(x => x.CreationTime).Take(500));

            // Permissions are evaluated once per request, not once per ticket: the global manage
            // grant, plus the list of BizTypes whose handler declares an ActPermission the caller
            // holds.
            bool canManage = await AuthorizationService.IsGrantedAsync("RenraTia.Reviews.Manage");
            var actableBizTypes = new List<string>();
            foreach (IReviewHandler handler in _handlers)
            {
                if (handler.ActPermission != null &&
                    await AuthorizationService.IsGrantedAsync(handler.ActPermission))
                {
                    actableBizTypes.Add(handler.BizType);
                }
            }

            // Applies the same rule as EnsureCanActAsync, but in memory. A ticket is kept if the
            // caller is the named approver of the current step, or if the step is unassigned and
            // the caller has the manage grant or the matching business permission. A ticket whose
            // current step names someone else never appears, even for a manager.
            List<ReviewTicket> pending = candidates.Where(x =>
                    x.IsStepApprover(userId) ||
                    (CurrentStepHasNoAssignee(x) && (canManage || actableBizTypes.Contains(x.BizType))))
                .ToList();
            // Only the newest 500 pending candidates are examined, so totalCount and paging cover
            // matches among those 500. Paging is applied after the in-memory filter.
            var totalCount = pending.Count;
            List<ReviewTicket> page = pending
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount)
                .ToList();

            List<ReviewTicketDto> dtos = page.Select(ToDto).ToList();
            await FillExtrasAsync(dtos);
            return new PagedResultDto<ReviewTicketDto>(totalCount, dtos);
        }
    }

    /// <summary>
    /// 我的审批单。面向当前租户，所以不进 HostSeesAll。
    /// </summary>
    [Authorize("RenraTia.MyReviews")]
    public virtual async Task<PagedResultDto<ReviewTicketDto>> GetMyListAsync(GetReviewTicketsInput input)
    {
        // Runs under the caller's normal tenant filter and lists the caller's own submissions.
        Guid userId = CurrentUser.GetId();
        IQueryable<ReviewTicket> query = (await _ticketRepository.WithDetailsAsync(
            x => x.Steps, x => x.Actions)).Where(x => x.SubmitterId == userId);

        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }

        if (!string.IsNullOrWhiteSpace(input.BizType))
        {
            query = query.Where(x => x.BizType == input.BizType);
        }

        if (!string.IsNullOrWhiteSpace(input.FilterText))
        {
            // 审批单号、标题、业务键
            var filter = input.FilterText;
            query = query.Where(x => x.TicketNo.Contains(filter) || x.Title.Contains(filter) ||
                                     x.BizKey.Contains(filter));
        }

        var totalCount = await AsyncExecuter.CountAsync(query);
        List<ReviewTicket> tickets = await AsyncExecuter.ToListAsync(
            query.OrderByDescending(x => x.CreationTime)
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        List<ReviewTicketDto> dtos = tickets.Select(ToDto).ToList();
        await FillExtrasAsync(dtos);
        return new PagedResultDto<ReviewTicketDto>(totalCount, dtos);
    }

    // 详情是跨租户读取，∴ Host 身份下读取收在租户过滤关闭的域里、由权限把守
    [Authorize("RenraTia.Reviews")]
    public virtual async Task<ReviewTicketDto> GetAsync(Guid id)
    {
        // A tenant caller keeps the filter on, so an id belonging to another tenant yields
        // EntityNotFoundException, just like a missing id.
        using (HostSeesAll())
        {
            IQueryable<ReviewTicket> query = await _ticketRepository.WithDetailsAsync(x => x.Steps, x => x.Actions);
            ReviewTicket ticket = await AsyncExecuter.FirstOrDefaultAsync(query.Where(x => x.Id == id))
                ?? throw new EntityNotFoundException(typeof(ReviewTicket), id);

            ReviewTicketDto dto = ToDto(ticket);
            await FillExtrasAsync(new() { dto });
            return dto;
        }
    }

    /// <summary>提交（发起人在自己租户里）。bizType 未注册在这里校验，其余参数校验在 ReviewManager 里做。</summary>
    [Authorize("RenraTia.Reviews")]
    public virtual async Task<ReviewTicketDto> SubmitAsync(SubmitReviewTicketInput input)
    {
        // Rejects an unregistered BizType before anything is created, so every stored ticket had a
        // handler when it was submitted.
        if (_handlers.FirstOrDefault(x => x.BizType == input.BizType) == null)
        {
            throw new BusinessException("RenraTia:Review:UnknownBizType")
                .WithData("bizType", input.BizType);
        }

        ReviewTicket ticket;
        try
        {
            // The ticket is created under the caller's own tenant id and returned by the manager.
            // The fallback name formats the user id with "N", giving 32 hex digits without
            // hyphens.
            ticket = await _reviewManager.CreateAsync(
                _currentTenant.Id,
                input.BizType,
                input.BizKey.Trim(),
                CurrentUser.GetId(),
                // 提交时合成显示名快照（没有用户名时的防御兜底）
                CurrentUser.UserName ?? CurrentUser.GetId().ToString("N"),
                input.Steps.Select(x => (x.ApproverUserId, x.ApproverName)).ToList());
        }
        catch (BusinessException exception)
        {
            // 按业务错误码查本地化资源转成可读提示
            throw ToFriendly(exception);
        }

        // Runs only after creation succeeded; a converted exception leaves the method before this
        // point.
        await _notifier.NotifySubmittedAsync(ticket);
        return ToDto(ticket);
    }

    [Authorize("RenraTia.Reviews")]
    public virtual async Task<ReviewTicketDto> ApproveAsync(Guid id, ApproveReviewTicketInput input)
    {
        // Loads the ticket across tenants for host callers, then checks the caller's right to act
        // on the current step before any state changes.
        ReviewTicket ticket = await GetForActAsync(id);
        await EnsureCanActAsync(ticket);
        try
        {
            // The ticket validates the transition and records an action under a fresh id. It
            // either moves on to the next step or finishes as Approved.
            ticket.Approve(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, input.Remark, Clock.Now);
        }
        catch (BusinessException exception)
        {
            // 按业务错误码查本地化资源转成可读提示
            throw ToFriendly(exception);
        }

        // Saved with autoSave before any handler or notifier call, so side effects only run once
        // the new state has been written.
        await _ticketRepository.UpdateAsync(ticket, autoSave: true);

        if (ticket.Status == ReviewTicketStatus.Approved)
        {
            // The handler's business side effect fires only on final approval. RequireHandler
            // throws if the BizType is no longer registered.
            await RequireHandler(ticket.BizType).OnApprovedAsync(ticket, input.Remark);
            await _notifier.NotifyCompletedAsync(ticket, ReviewActionType.Approve);
        }
        else
        {
            // 流转到了下一级 → 给下一级审批人发一条待办
            await _notifier.NotifySubmittedAsync(ticket);
        }

        return ToDto(ticket);
    }

    [Authorize("RenraTia.Reviews")]
    public virtual async Task<ReviewTicketDto> RejectAsync(Guid id, RejectReviewTicketInput input)
    {
        // Follows the same load-then-check order as approval. Here the handler and the completion
        // notice run on every successful rejection.
        ReviewTicket ticket = await GetForActAsync(id);
        await EnsureCanActAsync(ticket);
        try
        {
            ticket.Reject(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, input.Reason, Clock.Now);
        }
        catch (BusinessException exception)
        {
            // 按业务错误码查本地化资源转成可读提示
            throw ToFriendly(exception);
        }

        await _ticketRepository.UpdateAsync(ticket, autoSave: true);
        await RequireHandler(ticket.BizType).OnRejectedAsync(ticket, input.Reason);
        await _notifier.NotifyCompletedAsync(ticket, ReviewActionType.Reject);
        return ToDto(ticket);
    }

    [Authorize]
    public virtual async Task<ReviewTicketDto> WithdrawAsync(Guid id)
    {
        ReviewTicket ticket = await GetForActAsync(id);
        // Withdrawal bypasses EnsureCanActAsync: only the original submitter may withdraw,
        // whatever their permissions, and the endpoint requires only an authenticated user.
        if (ticket.SubmitterId != CurrentUser.GetId())
        {
            throw new AbpAuthorizationException("只有提交人可以撤回审批单");
        }

        try
        {
            ticket.Withdraw(GuidGenerator.Create(), CurrentUser.GetId(), CurrentUser.UserName, Clock.Now);
        }
        catch (BusinessException exception)
        {
            // 按业务错误码查本地化资源转成可读提示
            throw ToFriendly(exception);
        }
        await _ticketRepository.UpdateAsync(ticket, autoSave: true);
        // The handler is told of the withdrawal after saving. Unlike approval and rejection, no
        // notification is sent.
        await RequireHandler(ticket.BizType).OnWithdrawnAsync(ticket);
        return ToDto(ticket);
    }

    /// <summary>
    /// 把带业务错误码的业务异常转成可读提示：错误码去掉命名空间前缀后查本地化资源，
    /// 查不到则原样返回。
    /// </summary>
    private Exception ToFriendly(BusinessException exception)
    {
        // Exceptions that are already user-friendly, or that carry no code, pass through
        // unchanged.
        if (exception is IUserFriendlyException || string.IsNullOrWhiteSpace(exception.Code))
        {
            return exception;
        }

        // 错误码的 <Ns>: 前缀剥掉后再查资源；找不到不阻断
        var localizedKey = exception.Code;
        const string prefix = "RenraTia:";
        if (localizedKey.StartsWith(prefix, StringComparison.Ordinal))
        {
            // For example, the code RenraTia:Review:UnknownBizType is looked up as
            // Review:UnknownBizType. Codes with any other prefix are looked up as they are.
            localizedKey = localizedKey[prefix.Length..];
        }

        var localized = L[localizedKey];
        // When the resource has no entry, the original exception is returned with its code and
        // data intact.
        return localized.ResourceNotFound
            ? exception
            : new UserFriendlyException(localized.Value);
    }

    private async Task<ReviewTicket> GetForActAsync(Guid id)
    {
        using (HostSeesAll())
        {
            // Steps and Actions are loaded eagerly because IsStepApprover, the current-step lookup
            // and ToDto all read them.
            IQueryable<ReviewTicket> query = await _ticketRepository.WithDetailsAsync(x => x.Steps, x => x.Actions);
            return await AsyncExecuter.FirstOrDefaultAsync(query.Where(x => x.Id == id))
                ?? throw new EntityNotFoundException(typeof(ReviewTicket), id);
        }
    }

    /// <summary>
    /// 当前级审批权的判定。当前级审批人是我 → 允许操作；
    /// 当前级没指定审批人（仅按权限）→ 放行合条件的人：<c>Reviews.Manage</c>、或该业务的<b>实施权限</b>；
    /// 其余 → 抛「无权」。
    /// </summary>
    private async Task EnsureCanActAsync(ReviewTicket ticket)
    {
        // 「是不是你的活」先看数据（当前级审批人是不是你）——比验权限便宜
        var userId = CurrentUser.GetId();
        // A named approver of the current step may act without any permission call.
        if (ticket.IsStepApprover(userId))
        {
            return;
        }

        // Permission-based approval applies only when the current step has no assignee. When a
        // step names someone else, neither the manage grant nor a business permission lets another
        // user act.
        if (CurrentStepHasNoAssignee(ticket))
        {
            // 平台项保留「总管」直审；业务项只放行该业务的实施权限持有者
            if (await AuthorizationService.IsGrantedAsync("RenraTia.Reviews.Manage"))
            {
                return;
            }

            if (await HasBizActPermissionAsync(ticket.BizType))
            {
                return;
            }
        }

        throw new AbpAuthorizationException($"无权审批单据 {ticket.TicketNo}（当前级审批人不是你）");
    }

    private static bool CurrentStepHasNoAssignee(ReviewTicket ticket)
    {
        // Finds the step whose number equals CurrentStep. If none matches, current is null and the
        // ticket counts as unassigned, so permission holders may act on it.
        ReviewStep? current = ticket.Steps.Find(x => x.Step == ticket.CurrentStep);
        return current?.ApproverUserId == null;
    }

    /// <summary>该业务类型注册了实施权限，且当前用户持有它。</summary>
    private async Task<bool> HasBizActPermissionAsync(string bizType)
    {
        // Returns false rather than throwing when the handler has no ActPermission or the BizType
        // is unregistered.
        var actPermission = _handlers.FirstOrDefault(x => x.BizType == bizType)?.ActPermission;
        return actPermission != null && await AuthorizationService.IsGrantedAsync(actPermission);
    }

    /// <summary>拿 handler：未注册 → 抛业务异常。</summary>
    private IReviewHandler RequireHandler(string bizType)
    {
        // Used for side effects after a transition, where a missing handler must fail rather than
        // be skipped. ToDto, by contrast, falls back to the code.
        return _handlers.FirstOrDefault(x => x.BizType == bizType)
            ?? throw new BusinessException("RenraTia:Review:UnknownBizType")
                .WithData("bizType", bizType);
    }

    /// <summary>「全部审批单」与「待我审批」共用的过滤条件（状态/类型/关键字）。</summary>
    private async Task<IQueryable<ReviewTicket>> BuildFilteredQueryAsync(GetReviewTicketsInput input)
    {
        IQueryable<ReviewTicket> query = await _ticketRepository.WithDetailsAsync(
            x => x.Steps, x => x.Actions);

        // Each filter applies only when supplied; a null status or a blank type means no
        // restriction on that field.
        if (input.Status.HasValue)
        {
            query = query.Where(x => x.Status == input.Status.Value);
        }

        if (!string.IsNullOrWhiteSpace(input.BizType))
        {
            query = query.Where(x => x.BizType == input.BizType);
        }

        if (!string.IsNullOrWhiteSpace(input.FilterText))
        {
            // 审批单号、标题、业务键、提交人
            var filter = input.FilterText;
            // Matches FilterText as a substring of ticket number, title, business key or submitter
            // name. The my-list query checks only the first three.
            query = query.Where(x => x.TicketNo.Contains(filter) || x.Title.Contains(filter) ||
                                     x.BizKey.Contains(filter) || x.SubmitterName.Contains(filter));
        }

        return query;
    }

    /// <summary>Host 身份下临时关闭租户过滤；租户身份下不做任何事。</summary>
    private IDisposable? HostSeesAll()
    {
        // Returns null for a tenant caller. Otherwise it returns a scope that disables the
        // IMultiTenant filter until disposed, so callers must wrap it in a using.
        return _currentTenant.Id.HasValue ? null : _dataFilter.Disable<IMultiTenant>();
    }

    private ReviewTicketDto ToDto(ReviewTicket x)
    {
        // The handler may be missing if a BizType is no longer registered. The DTO then shows the
        // code as its display name and carries no detail link.
        IReviewHandler? handler = _handlers.FirstOrDefault(h => h.BizType == x.BizType);
        // CurrentApprover is null when no step matches, the step's ApproverName when one is set,
        // and otherwise the localized by-permission label. Actions are ordered by creation time
        // and steps by step number, whatever order they were loaded in.
        ReviewStep? current = x.Steps.Find(s => s.Step == x.CurrentStep);

        return new ReviewTicketDto
        {
            Id = x.Id,
            TenantId = x.TenantId,
            TicketNo = x.TicketNo,
            BizType = x.BizType,
            // 「业务类型」显示名：handler 注册的名字；找不到（handler 不复存在）回落成编码
            BizTypeDisplayName = handler?.DisplayName ?? x.BizType,
            BizKey = x.BizKey,
            // handler 没了时不给跳转链接
            DetailUrl = handler?.BuildDetailUrl(x.BizKey),
            Title = x.Title,
            Summary = x.Summary,
            SubmitterId = x.SubmitterId,
            SubmitterName = x.SubmitterName,
            StepCount = x.StepCount,
            CurrentStep = x.CurrentStep,
            Status = x.Status,
            CompletedTime = x.CompletedTime,
            CreationTime = x.CreationTime,
            CurrentApprover = current == null ? null : current.ApproverName ?? L["Review:ByPermission"].Value,
            Actions = x.Actions.OrderBy(a => a.CreationTime).Select(a => new ReviewActionDto
            {
                ActionType = a.ActionType,
                Step = a.Step,
                OperatorId = a.OperatorId,
                OperatorName = a.OperatorName,
                Remark = a.Remark,
                CreationTime = a.CreationTime
            }).ToList(),
            Steps = x.Steps.OrderBy(s => s.Step).Select(s => new ReviewStepDto
            {
                Step = s.Step,
                ApproverUserId = s.ApproverUserId,
                ApproverName = s.ApproverName
            }).ToList()
        };
    }

    /// <summary>
    /// 补充「租户」名：只在 Host 身份下填，Host 列表需要看到单据属于哪个租户；
    /// 租户身份下不填。
    /// </summary>
    private async Task FillExtrasAsync(List<ReviewTicketDto> dtos)
    {
        // Tenant callers and empty pages skip the lookup entirely. Host-level tickets without a
        // TenantId never get a tenant name.
        if (dtos.Count == 0 || _currentTenant.Id.HasValue)
        {
            return;
        }

        // Each distinct tenant is looked up once; for example, five tickets from two tenants cost
        // two FindAsync calls.
        var tenantIds = dtos.Where(x => x.TenantId.HasValue).Select(x => x.TenantId!.Value).Distinct().ToList();
        foreach (Guid tenantId in tenantIds)
        {
            var tenant = await _tenantStore.FindAsync(tenantId);
            // If the store cannot resolve an id, TenantName stays unset on those rows instead of
            // failing the list.
            if (tenant != null)
            {
                foreach (ReviewTicketDto dto in dtos.Where(x => x.TenantId == tenantId))
                {
                    dto.TenantName = tenant.Name;
                }
            }
        }
    }
}
