/*
 * The platform's records, which the code reads across schools (tenant filter off in the host's
 * context): they live in the host's database whatever the current tenant, as ABP keeps them in a
 * DbContext marked [IgnoreMultiTenancy]; the tenant filter still applies. Same model and schema as
 * RenraTiaDbContext; the repositories of EntityTypes use this context. A school's business data
 * (students, classes, enrollment, attendance, files, users) stays in the school's own database.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform.Exporting;
using RenraTia.Platform.Messaging;
using RenraTia.Platform.OpenApi;
using RenraTia.Platform.Saas;
using RenraTia.Reviews;
using RenraTia.Sessions;
using Volo.Abp.Identity;
using Volo.Abp.MultiTenancy;

namespace RenraTia.EntityFrameworkCore;

[IgnoreMultiTenancy]
public class RenraTiaPlatformDbContext : RenraTiaDbContext
{
    public static readonly Type[] EntityTypes =
    [
        typeof(TenantEdition), typeof(TenantSubscription), typeof(TenantSubscriptionOrder), typeof(BillingStatement), typeof(InvoiceRequest),
        typeof(ExportJob), typeof(ReviewTicket), typeof(MessageLog), typeof(ApiClient), typeof(ApiCallLog),
        typeof(PortalLoginSession), typeof(IdentitySession)
    ];

    public RenraTiaPlatformDbContext(DbContextOptions<RenraTiaPlatformDbContext> options)
        : base(options)
    {
    }
}
