/*
 * One call to the AI chat API (provider, model, purpose, tokens, latency, outcome), for usage
 * statistics; rows older than 90 days are removed by the scheduler.
 */
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace RenraTia.Platform.Ai;

public class AiInvocation : CreationAuditedAggregateRoot<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; set; }
    public virtual string? Provider { get; set; }
    public virtual string? Model { get; set; }
    public virtual string? Purpose { get; set; }
    public virtual Guid? UserId { get; set; }
    public virtual string? UserName { get; set; }
    public virtual string? Prompt { get; set; }
    public virtual string? Completion { get; set; }
    public virtual int PromptTokens { get; set; }
    public virtual int CompletionTokens { get; set; }
    public virtual int TotalTokens { get; set; }
    public virtual long DurationMs { get; set; }
    public virtual bool Success { get; set; }
    public virtual string? Error { get; set; }

    protected AiInvocation()
    {
    }

    public AiInvocation(Guid id) : base(id)
    {
    }
}
