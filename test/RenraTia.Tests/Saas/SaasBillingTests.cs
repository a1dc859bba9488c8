/*
 * SaaS billing over HTTP: editions, a tenant subscribed and ordering on its own page, the order
 * paid by the gateway's signed callback (a wrong sign refused, a repeat idempotent), reconciled,
 * exported and billed in a monthly statement; the orders exported by a tenant (its own) and by the
 * host (every tenant's); the order rules; the expiry scan and both jobs from run-now and the
 * worker; the user quota of an edition.
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using MiniExcelLibs;
using RenraTia.Platform;
using RenraTia.Platform.Saas;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Saas;

/// <summary>
/// Shares the test server through the collection fixture. Each test makes its own editions and
/// tenants with unique tags.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class SaasBillingTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// The callback checks signs against this value. With a different value, every sign computed
    /// below would be refused like a forged one.
    /// </summary>
    private const string Secret = "renratia-payment-dev-secret";

    /// <summary>
    /// The sign defaults to the server's own ComputeSign over orderNo, amount and timestamp. Tests
    /// override it to forge a sign, or override the timestamp to age the request; it defaults to
    /// the current Unix seconds.
    /// </summary>
    private static object Callback(string orderNo, decimal amount, string? sign = null, long? timestamp = null)
    {
        var ts = timestamp ?? DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new { orderNo, paidAmount = amount, timestamp = ts, sign = sign ?? PaymentCallbackAppService.ComputeSign(Secret, orderNo, amount, ts), paymentMethod = "WeChat", externalOrderNo = "wx-" + orderNo };
    }

    [Fact]
    public async Task A_tenant_order_is_paid_by_signed_callback_reconciled_and_billed_monthly()
    {
        var admin = await fixture.LoginAsync();
        var tag = SaasTestKit.Tag();
        var basic = await SaasTestKit.CreateEditionAsync(admin, "basic" + tag, 100);
        var pro = await SaasTestKit.CreateEditionAsync(admin, "pro" + tag, 300);
        var tenant = await fixture.CreateTenantAsync("RenraTia.MySubscription");
        // The subscription ends at midnight ten days from today, local time.
        var end = DateTime.Now.Date.AddDays(10);
        await SaasTestKit.SubscribeAsync(admin, tenant.Id, basic, end);

        var overview = await tenant.Owner.GetJsonAsync("/api/app/tenant-billing/get-overview");
        Assert.Equal("basic" + tag, overview.GetProperty("quota").GetProperty("editionCode").GetString());
        // 10 because the end date is exactly ten days after today's date.
        Assert.Equal(10, overview.GetProperty("quota").GetProperty("remainingDays").GetInt32());
        Assert.Contains(overview.GetProperty("editions").EnumerateArray(), e => e.GetProperty("id").GetGuid() == pro);

        // 300 a month × 2 months = 600. The period starts at the current end rather than now, so
        // renewal extends the subscription.
        var order = await tenant.Owner.PostJsonAsync("/api/app/tenant-billing/place-order", new { editionId = pro, months = 2 });
        var orderNo = order.GetProperty("orderNo").GetString()!;
        Assert.Equal(600m, order.GetProperty("amount").GetDecimal());
        Assert.Equal(end, order.GetProperty("periodStart").GetDateTime());

        var anonymous = fixture.CreateClient();
        // A made-up sign is refused, and the order stays Pending.
        var forged = await anonymous.PostJsonAsync("/api/saas/payment/callback", Callback(orderNo, 600m, sign: new string('0', 64)));
        Assert.False(forged.GetProperty("success").GetBoolean());
        // The tenant has only this order, so index 0 is it.
        Assert.Equal((int)SubscriptionOrderStatus.Pending, (await tenant.Owner.GetJsonAsync("/api/app/tenant-billing/get-my-orders"))[0].GetProperty("status").GetInt32());

        var paid = await anonymous.PostJsonAsync("/api/saas/payment/callback", Callback(orderNo, 600m));
        Assert.Equal("ok", paid.GetProperty("message").GetString());
        var again = await anonymous.PostJsonAsync("/api/saas/payment/callback", Callback(orderNo, 600m));
        Assert.Equal("order already paid", again.GetProperty("message").GetString());

        var subscription = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-by-tenant?tenantId={tenant.Id}");
        Assert.Equal(pro, subscription.GetProperty("editionId").GetGuid());
        // end + 2 months. A second extension would have given end + 4.
        Assert.Equal(end.AddMonths(2), subscription.GetProperty("endTime").GetDateTime());

        // Covers from the first of the current month for this tenant only.
        var period = $"tenantId={tenant.Id}&startDate={DateTime.Now:yyyy-MM-01}";
        var reconciliation = await admin.GetJsonAsync("/api/app/reconciliation/get-overview?" + period);
        Assert.Equal(600m, reconciliation.GetProperty("summary").GetProperty("paidAmount").GetDecimal());
        // The callback's payment method appears as the first group, with a localized label.
        Assert.Equal("微信支付", reconciliation.GetProperty("byPaymentMethod")[0].GetProperty("label").GetString());
        var ledger = await admin.GetJsonAsync("/api/app/reconciliation/get-list?" + period);
        Assert.Equal(tenant.Name, Assert.Single(ledger.GetProperty("items").EnumerateArray()).GetProperty("tenantName").GetString());
        var export = await admin.PostAsync("/api/app/reconciliation/export", System.Net.Http.Json.JsonContent.Create(new { tenantId = tenant.Id, startDate = DateTime.Now.ToString("yyyy-MM-01") }));
        // The export is an Excel workbook. MiniExcel reads the order sheet using its header row,
        // and a single row must hold this order's number.
        var rows = (await export.Content.ReadAsStreamAsync()).Query(useHeaderRow: true, sheetName: "订单明细").Cast<IDictionary<string, object>>().ToList();
        Assert.Equal(orderNo, Assert.Single(rows)["订单号"]);

        var month = DateTime.Now.ToString("yyyy-MM");
        // With send = true the statement is marked Sent and a notice is posted to the tenant.
        await admin.PostJsonAsync("/api/app/reconciliation/generate-statements", new { periodMonth = month, send = true });
        var statement = (await admin.GetJsonAsync($"/api/app/reconciliation/get-statements?periodMonth={month}")).EnumerateArray()
            .Single(s => s.GetProperty("tenantId").GetGuid() == tenant.Id);
        Assert.Equal((int)BillingStatementStatus.Sent, statement.GetProperty("status").GetInt32());
        // The tenant's only paid order this month, so orderNos is just its number.
        Assert.Equal(orderNo, statement.GetProperty("orderNos").GetString());
        Assert.Single((await tenant.Owner.GetJsonAsync("/api/app/tenant-billing/get-my-statements")).EnumerateArray());
        // Statements and reminders go to the school's first account, its admin.
        var inbox = await (await fixture.LoginAsync(tenant: tenant.Name)).GetJsonAsync("/api/app/notices/get-my");
        // The notice title is the month followed by a fixed suffix.
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == $"{month} 月度账单");
    }

    [Fact]
    public async Task Orders_follow_their_rules_and_bad_callbacks_change_nothing()
    {
        var admin = await fixture.LoginAsync();
        var edition = await SaasTestKit.CreateEditionAsync(admin, "rule" + SaasTestKit.Tag(), 50);
        var tenant = await fixture.CreateTenantAsync("RenraTia.MySubscription");

        // The host, which has no tenant, cannot order through the tenant page and gets a coded
        // error.
        var hostOrder = await admin.PostJsonAsync("/api/app/tenant-billing/place-order", new { editionId = edition, months = 1 }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:Saas:HostCannotOrder", hostOrder.GetProperty("error").GetProperty("code").GetString());
        // Zero months is refused.
        await admin.PostJsonAsync("/api/app/subscription-orders/create", new { tenantId = tenant.Id, editionId = edition, months = 0 }, HttpStatusCode.Forbidden);

        // 50 a month × 3 months = 150.
        var order = await admin.PostJsonAsync("/api/app/subscription-orders/create", new { tenantId = tenant.Id, editionId = edition, months = 3 });
        var id = order.GetProperty("id").GetGuid();
        var orderNo = order.GetProperty("orderNo").GetString()!;
        var anonymous = fixture.CreateClient();
        // A timestamp 301 seconds old is refused before any payment is recorded.
        var stale = await anonymous.PostJsonAsync("/api/saas/payment/callback", Callback(orderNo, 150m, timestamp: DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 301));
        Assert.Equal("timestamp expired", stale.GetProperty("message").GetString());

        // Manual confirmation without an amount records the order amount, 150.
        var confirmed = await admin.PostJsonAsync($"/api/app/subscription-orders/{id}/confirm-payment", new { paymentMethod = "BankTransfer" });
        Assert.Equal(150m, confirmed.GetProperty("paidAmount").GetDecimal());
        Assert.Equal(tenant.Name, confirmed.GetProperty("tenantName").GetString());
        // A paid order cannot be cancelled by the tenant.
        await tenant.Owner.PostJsonAsync($"/api/app/tenant-billing/{id}/cancel-my-order", expected: HttpStatusCode.Forbidden);

        var second = await tenant.Owner.PostJsonAsync("/api/app/tenant-billing/place-order", new { editionId = edition, months = 1 });
        // The next order starts where the paid period ends. A 1 ms tolerance absorbs date
        // precision lost in the round trip.
        Assert.Equal(confirmed.GetProperty("periodEnd").GetDateTime(), second.GetProperty("periodStart").GetDateTime(), TimeSpan.FromMilliseconds(1));
        var cancelled = await tenant.Owner.PostJsonAsync($"/api/app/tenant-billing/{second.GetProperty("id").GetGuid()}/cancel-my-order");
        Assert.Equal("租户主动取消", cancelled.GetProperty("cancelReason").GetString());
        // A callback for a cancelled order fails.
        var late = await anonymous.PostJsonAsync("/api/saas/payment/callback", Callback(second.GetProperty("orderNo").GetString()!, 50m));
        Assert.False(late.GetProperty("success").GetBoolean());

        var list = await admin.GetJsonAsync($"/api/app/subscription-orders/get-list?tenantId={tenant.Id}&status={(int)SubscriptionOrderStatus.Cancelled}");
        // Only the second order is cancelled.
        Assert.Equal(1, list.GetProperty("totalCount").GetInt32());
        await admin.DeleteJsonAsync($"/api/app/subscription-orders/{second.GetProperty("id").GetGuid()}/delete");
        // After the cancelled order is deleted, the tenant sees only the paid one.
        Assert.Single((await tenant.Owner.GetJsonAsync("/api/app/tenant-billing/get-my-orders")).EnumerateArray());
    }

    [Fact]
    public async Task A_tenant_exports_its_subscription_orders_in_the_export_center()
    {
        var admin = await fixture.LoginAsync();
        var edition = await SaasTestKit.CreateEditionAsync(admin, "csv" + SaasTestKit.Tag(), 20);
        // The owner gets both the subscription and the export-center permissions.
        var tenant = await fixture.CreateTenantAsync("RenraTia.MySubscription", "RenraTia.ExportCenter");
        var order = await tenant.Owner.PostJsonAsync("/api/app/tenant-billing/place-order", new { editionId = edition, months = 1 });
        var other = await fixture.CreateTenantAsync();
        // Another tenant's order, made by the host, which the tenant's export must leave out.
        var otherOrder = await admin.PostJsonAsync("/api/app/subscription-orders/create", new { tenantId = other.Id, editionId = edition, months = 1 });

        // Queues a CSV export for today, runs the export worker directly instead of waiting for
        // it, then downloads the result as text.
        async Task<string> ExportAsync(HttpClient client)
        {
            var job = await client.PostJsonAsync("/api/app/export/create", new
            {
                providerKey = "subscription-orders", format = (int)Platform.Exporting.ExportFileFormat.Csv, startTime = DateTime.Now.Date, endTime = DateTime.Now.Date
            });
            await fixture.Services.GetRequiredService<Platform.Exporting.ExportJobWorker>().DoWorkInScopeAsync();
            return await client.GetStringAsync($"/api/app/export/{job.GetProperty("id")}/get-download");
        }
        var csv = await ExportAsync(tenant.Owner);
        // Columns are order number, tenant name and edition name. CreateEditionAsync names
        // editions "套餐" + code, and the code starts with "csv".
        Assert.Contains($"{order.GetProperty("orderNo").GetString()},{tenant.Name},套餐csv", csv);
        // The tenant's order was never paid, so it shows as pending.
        Assert.Contains("待支付", csv);
        Assert.DoesNotContain(otherOrder.GetProperty("orderNo").GetString()!, csv);

        // The host's export, for reconciliation, lists every tenant's orders with the tenant's name.
        var hostCsv = await ExportAsync(admin);
        // The host's export lists both tenants, each with its name.
        Assert.Contains($"{order.GetProperty("orderNo").GetString()},{tenant.Name},", hostCsv);
        Assert.Contains($"{otherOrder.GetProperty("orderNo").GetString()},{other.Name},", hostCsv);
    }

    [Fact]
    public async Task Editions_keep_codes_unique_and_are_not_deleted_while_subscribed()
    {
        var admin = await fixture.LoginAsync();
        var code = "uniq" + SaasTestKit.Tag();
        var id = await SaasTestKit.CreateEditionAsync(admin, code, 10);
        // The same code, uppercased and padded with spaces, still clashes. Codes are compared
        // ignoring case and surrounding spaces.
        var clash = await admin.PostJsonAsync("/api/app/editions/create", new { code = " " + code.ToUpperInvariant() + " ", name = "x" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:Saas:EditionCodeExists", clash.GetProperty("error").GetProperty("code").GetString());
        // Updating with the edition's own code does not clash with itself.
        var updated = await admin.PutJsonAsync($"/api/app/editions/{id}/update", new { code, name = "改名", maxUsers = 3, isActive = true });
        Assert.Equal("改名", updated.GetProperty("name").GetString());

        var tenant = await fixture.CreateTenantAsync();
        // A subscription with no end time.
        var subscription = await SaasTestKit.SubscribeAsync(admin, tenant.Id, id, null);
        // Deletion is refused while a tenant is subscribed.
        var inUse = await admin.DeleteJsonAsync($"/api/app/editions/{id}/delete", HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:Saas:EditionInUse", inUse.GetProperty("error").GetProperty("code").GetString());

        var listed = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-list?filterText={tenant.Name}&isExpired=false");
        Assert.Equal("改名", Assert.Single(listed.GetProperty("items").EnumerateArray()).GetProperty("editionName").GetString());
        var cancelled = await admin.PostJsonAsync($"/api/app/tenant-subscriptions/{subscription.GetProperty("id").GetGuid()}/cancel");
        Assert.True(cancelled.GetProperty("isExpired").GetBoolean());
        Assert.Contains((await admin.GetJsonAsync("/api/app/tenant-subscriptions/get-tenants")).EnumerateArray(),
            t => t.GetProperty("id").GetGuid() == tenant.Id && t.GetProperty("hasSubscription").GetBoolean());
        await admin.DeleteJsonAsync($"/api/app/tenant-subscriptions/{subscription.GetProperty("id").GetGuid()}/delete");
        // With the subscription gone, the edition can be deleted.
        await admin.DeleteJsonAsync($"/api/app/editions/{id}/delete");
        Assert.DoesNotContain((await admin.GetJsonAsync("/api/app/editions/get-list")).EnumerateArray(), e => e.GetProperty("id").GetGuid() == id);
    }

    [Fact]
    public async Task Expiry_scan_reminds_and_downgrades_from_the_page_run_now_and_the_worker()
    {
        var admin = await fixture.LoginAsync();
        var editions = await admin.GetJsonAsync("/api/app/editions/get-list");
        // Reuses an existing "free" edition. Creating a second one would clash, since codes are
        // unique.
        var free = editions.EnumerateArray().Where(e => e.GetProperty("code").GetString() == "free").Select(e => e.GetProperty("id").GetGuid()).FirstOrDefault();
        if (free == Guid.Empty)
        {
            free = await SaasTestKit.CreateEditionAsync(admin, "free", 0);
        }
        var paid = await SaasTestKit.CreateEditionAsync(admin, "exp" + SaasTestKit.Tag(), 80);
        var expiring = await fixture.CreateTenantAsync();
        var lapsed = await fixture.CreateTenantAsync();
        // One subscription ends at noon three days ahead and another ended yesterday, so a single
        // scan meets both cases.
        await SaasTestKit.SubscribeAsync(admin, expiring.Id, paid, DateTime.Now.Date.AddDays(3).AddHours(12));
        await SaasTestKit.SubscribeAsync(admin, lapsed.Id, paid, DateTime.Now.AddDays(-1));

        // The scan's result message reports the downgrade.
        Assert.Contains("降级", (await admin.PostJsonAsync("/api/app/subscription-orders/run-expiry-scan")).GetString());
        var downgraded = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-by-tenant?tenantId={lapsed.Id}");
        Assert.Equal(free, downgraded.GetProperty("editionId").GetGuid());
        // The lapsed tenant moves to the free edition with no end time.
        Assert.Equal(System.Text.Json.JsonValueKind.Null, downgraded.GetProperty("endTime").ValueKind);
        var reminders = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-list?filterText={expiring.Name}");
        // Ends three days from today, so 3 days remain.
        Assert.Equal(3, reminders.GetProperty("items")[0].GetProperty("remainingDays").GetInt32());
        var expiringAdmin = await fixture.LoginAsync(tenant: expiring.Name);
        // The scan sent exactly one reminder to the expiring tenant's admin.
        Assert.Single((await expiringAdmin.GetJsonAsync("/api/app/notices/get-my")).GetProperty("items").EnumerateArray());

        foreach (var key in new[] { "subscription-expiry-scan", "subscription-monthly-bill" })
        {
            // The cron expression means 03:00 on the first day of each month, so the job is not
            // due on its own during the test.
            var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create", new { name = key, jobKey = key, cronExpression = "0 3 1 * *", isEnabled = true });
            var jobId = job.GetProperty("id").GetGuid();
            var result = (await admin.PostJsonAsync($"/api/app/scheduled-jobs/{jobId}/run-now")).GetString();
            // The expiry scan reports a scan. The monthly bill covers the previous month, named
            // "yyyy-MM".
            Assert.Contains(key == "subscription-expiry-scan" ? "扫描" : DateTime.Now.AddMonths(-1).ToString("yyyy-MM"), result);
            // Setting NextRunTime a minute in the past inside a unit of work makes the job due for
            // the worker.
            await fixture.WithUnitOfWorkAsync(async sp =>
                (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(jobId)).NextRunTime = DateTime.Now.AddMinutes(-1));
            await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
            // One run from run-now plus one from the worker gives 2.
            Assert.Equal(2, (await admin.GetJsonAsync($"/api/app/scheduled-jobs/{jobId}/get")).GetProperty("runCount").GetInt32());
        }
        // Reminded once a day only.
        Assert.Single((await expiringAdmin.GetJsonAsync("/api/app/notices/get-my")).GetProperty("items").EnumerateArray());
    }

    [Fact]
    public async Task Users_beyond_the_edition_limit_are_refused_and_the_quota_report_counts_them()
    {
        var admin = await fixture.LoginAsync();
        // An edition limited to three users.
        var edition = await SaasTestKit.CreateEditionAsync(admin, "three" + SaasTestKit.Tag(), 10, maxUsers: 3);
        var tenant = await fixture.CreateTenantAsync(); // its admin and owner
        await SaasTestKit.SubscribeAsync(admin, tenant.Id, edition, null);
        await SaasTestKit.CreateUserAsync(tenant.Owner, "third");
        // Two users already exist and "third" makes three, so a fourth is refused with a message
        // naming the limit.
        var refused = await SaasTestKit.CreateUserAsync(tenant.Owner, "fourth", HttpStatusCode.Forbidden);
        Assert.Contains("最多 3 个", refused.GetProperty("error").GetProperty("message").GetString());

        var quota = await admin.GetJsonAsync($"/api/app/tenant-subscriptions/get-quota?tenantId={tenant.Id}");
        Assert.Equal(3, quota.GetProperty("currentUsers").GetInt32());
        // 3 users out of a limit of 3 = 100 percent.
        Assert.Equal(100, quota.GetProperty("userUsagePercent").GetInt32());
    }
}
