/*
 * A tenant's grant to use one catalogue textbook; rows belong to the tenant (IMultiTenant).
 */
using Volo.Abp.Domain.Entities;
using Volo.Abp.MultiTenancy;

namespace RenraTia.TextbookInfo;

public class TenantTextbookGrant : Entity<Guid>, IMultiTenant
{
    public virtual Guid? TenantId { get; protected set; }
    public virtual int TextbookId { get; protected set; }

    protected TenantTextbookGrant()
    {
    }

    public TenantTextbookGrant(Guid id, int textbookId) : base(id)
    {
        TextbookId = textbookId;
    }
}
