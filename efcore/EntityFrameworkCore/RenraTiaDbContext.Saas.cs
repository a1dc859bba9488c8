/*
 * SaaS billing tables: editions, subscriptions, subscription orders, monthly statements, invoice
 * requests and invoice recognition logs.
 */
using Microsoft.EntityFrameworkCore;
using RenraTia.Platform.Saas;

namespace RenraTia.EntityFrameworkCore;

public partial class RenraTiaDbContext
{
    public DbSet<TenantEdition> TenantEditions { get; set; } = null!;
    public DbSet<TenantSubscription> TenantSubscriptions { get; set; } = null!;
    public DbSet<TenantSubscriptionOrder> TenantSubscriptionOrders { get; set; } = null!;
    public DbSet<BillingStatement> BillingStatements { get; set; } = null!;
    public DbSet<InvoiceRequest> InvoiceRequests { get; set; } = null!;
    public DbSet<InvoiceOcrLog> InvoiceOcrLogs { get; set; } = null!;
}
