/*
 * The approval workflow over HTTP with a test business type (TestReviewHandler, registered by the
 * fixture; the real handlers come with the SaaS and education areas): submit, pending for the
 * approver, approve / reject / withdraw with the handler's side effects and the notices, the step
 * and permission rules, and the host's view across tenants.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;

namespace RenraTia.Reviews;

/// <summary>Test double of a business type: it records each outcome, so a test sees the side effect.</summary>
public class TestReviewHandler : IReviewHandler
{
    public const string Type = "TestBiz";
    /// <summary>
    /// The fixture registers the handler as transient, so outcomes are kept in a static map keyed
    /// by business key. Each test uses fresh keys from NewKey, so tests do not overwrite each
    /// other's entries.
    /// </summary>
    public static readonly ConcurrentDictionary<string, string> Outcomes = new();

    public string BizType => Type;
    public string DisplayName => "测试业务";
    /// <summary>
    /// Holders of this permission are the ones who can act on an open step of this type, as the
    /// open-step test shows with bizUser.
    /// </summary>
    public string? ActPermission => "RenraTia.Notices";
    /// <summary>
    /// The "~/Tests/" prefix comes back as the ticket's detailUrl in the cross-tenant test.
    /// </summary>
    public string? BuildDetailUrl(string bizKey) => "~/Tests/" + bizKey;

    /// <summary>
    /// The summary title becomes the ticket title and part of each notice title, for example "测试单
    /// K1a2b3c4d5e".
    /// </summary>
    public Task<ReviewBizSummary> BuildSummaryAsync(string bizKey, CancellationToken cancellationToken = default)
        => Task.FromResult(new ReviewBizSummary("测试单 " + bizKey, "摘要 " + bizKey));

    public Task OnApprovedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
        => Record(ticket, "Approved:" + remark);

    public Task OnRejectedAsync(ReviewTicket ticket, string? remark, CancellationToken cancellationToken = default)
        => Record(ticket, "Rejected:" + remark);

    public Task OnWithdrawnAsync(ReviewTicket ticket, CancellationToken cancellationToken = default)
        => Record(ticket, "Withdrawn");

    /// <summary>
    /// Each outcome replaces the previous one for the key, so a test reads only the latest side
    /// effect.
    /// </summary>
    private static Task Record(ReviewTicket ticket, string outcome)
    {
        Outcomes[ticket.BizKey] = outcome;
        return Task.CompletedTask;
    }
}

[Collection(RenraTiaCollection.Name)]
public class ReviewTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// The key is "K" plus the first 10 hex digits of a new GUID, 11 characters in all.
    /// </summary>
    private static string NewKey() => "K" + Guid.NewGuid().ToString("N")[..10];

    /// <summary>A signed-in user holding the given permissions through a role of their own.</summary>
    private async Task<(HttpClient Client, Guid Id)> UserAsync(HttpClient admin, params string[] permissions)
    {
        var name = "rv" + Guid.NewGuid().ToString("N")[..8];
        await admin.PostJsonAsync("/api/identity/roles", new { name });
        await admin.PutJsonAsync($"/api/permission-management/roles/{name}/permissions", permissions);
        var created = await admin.PostJsonAsync("/api/identity/users",
            new { userName = name, email = name + "@test.local", password = RenraTiaTestFixture.AdminPassword, roleNames = new[] { name } });
        return (await fixture.LoginAsync(name), created.GetProperty("id").GetGuid());
    }

    /// <summary>
    /// With no steps this sends an empty array, which the submit-rule test expects to be refused.
    /// </summary>
    private static object Submit(string key, params object[] steps) => new { bizType = TestReviewHandler.Type, bizKey = key, steps };

    private static IEnumerable<Guid> Ids(JsonElement page) => page.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("id").GetGuid());

    private static int Status(JsonElement ticket) => ticket.GetProperty("status").GetInt32();

    [Fact]
    public async Task A_ticket_is_seen_by_its_approver_and_approved_rejected_or_withdrawn()
    {
        var admin = await fixture.LoginAsync();
        // Only the submitter holds MyReviews. The approver holds just Reviews, and the manager
        // adds Manage and the handler's Notices permission.
        var (submitter, _) = await UserAsync(admin, "RenraTia.Reviews", "RenraTia.MyReviews");
        var (approver, approverId) = await UserAsync(admin, "RenraTia.Reviews");
        var (manager, _) = await UserAsync(admin, "RenraTia.Reviews", "RenraTia.Reviews.Manage", "RenraTia.Notices");
        var step = new { approverUserId = approverId, approverName = "王审批" };
        string k1 = NewKey(), k2 = NewKey(), k3 = NewKey();
        var a = await submitter.PostJsonAsync("/api/app/review/submit", Submit(k1, step));
        var b = await submitter.PostJsonAsync("/api/app/review/submit", Submit(k2, step));
        var c = await submitter.PostJsonAsync("/api/app/review/submit", Submit(k3, step));
        Assert.Equal((int)ReviewTicketStatus.Pending, Status(a));
        Assert.StartsWith("RT", a.GetProperty("ticketNo").GetString());
        Assert.Equal("测试单 " + k1, a.GetProperty("title").GetString());
        Assert.Equal("王审批", a.GetProperty("currentApprover").GetString());
        Guid idA = a.GetProperty("id").GetGuid(), idB = b.GetProperty("id").GetGuid(), idC = c.GetProperty("id").GetGuid();

        // Ticket B is pending for the approver too, but it is rejected later, so only A and C are
        // checked here.
        var pending = Ids(await approver.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=100")).ToList();
        Assert.Contains(idA, pending);
        Assert.Contains(idC, pending);
        var inbox = await approver.GetJsonAsync("/api/app/notices/get-my?maxResultCount=50");
        Assert.Contains(inbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "待审批：测试单 " + k1);
        // A step that names its approver is nobody else's, not even a manager's.
        Assert.DoesNotContain(idA, Ids(await manager.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=100")));
        // Manage does not override a named approver, so the manager's approve is refused.
        await manager.PostJsonAsync($"/api/app/review/{idA}/approve", new { remark = "越权" }, HttpStatusCode.Forbidden);

        var approved = await approver.PostJsonAsync($"/api/app/review/{idA}/approve", new { remark = "同意" });
        Assert.Equal((int)ReviewTicketStatus.Approved, Status(approved));
        Assert.Equal("Approved:同意", TestReviewHandler.Outcomes[k1]);
        Assert.Equal(["Submit", "Approve"], approved.GetProperty("actions").EnumerateArray()
            .Select(x => ((ReviewActionType)x.GetProperty("actionType").GetInt32()).ToString()));
        // Once a ticket is closed, any further action is refused with this message.
        var again = await approver.PostJsonAsync($"/api/app/review/{idA}/approve", new { }, HttpStatusCode.Forbidden);
        Assert.Equal("审批单已办结，不能再操作", again.GetProperty("error").GetProperty("message").GetString());

        // The reject reason reaches the handler the same way the approve remark does.
        Assert.Equal((int)ReviewTicketStatus.Rejected, Status(await approver.PostJsonAsync($"/api/app/review/{idB}/reject", new { reason = "材料不全" })));
        Assert.Equal("Rejected:材料不全", TestReviewHandler.Outcomes[k2]);
        var submitterInbox = await submitter.GetJsonAsync("/api/app/notices/get-my?maxResultCount=50");
        Assert.Contains(submitterInbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "审批已通过：测试单 " + k1);
        Assert.Contains(submitterInbox.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "审批被驳回：测试单 " + k2);

        // Only the submitter withdraws.
        await approver.PostJsonAsync($"/api/app/review/{idC}/withdraw", null, HttpStatusCode.Forbidden);
        Assert.Equal((int)ReviewTicketStatus.Withdrawn, Status(await submitter.PostJsonAsync($"/api/app/review/{idC}/withdraw")));
        Assert.Equal("Withdrawn", TestReviewHandler.Outcomes[k3]);

        // My tickets are the ones I submitted; the list needs its own permission.
        var mine = Ids(await submitter.GetJsonAsync("/api/app/review/get-my-list?maxResultCount=100")).ToList();
        // The list runs newest first, so the three submissions come back in reverse order.
        Assert.Equal([idC, idB, idA], mine);
        // The admin submitted none of these tickets, so A is missing from the admin's own list
        // even though the admin holds every permission.
        Assert.DoesNotContain(idA, Ids(await admin.GetJsonAsync("/api/app/review/get-my-list?maxResultCount=100")));
        // The approver lacks MyReviews, so the whole list is refused, not just returned empty.
        await approver.GetJsonAsync("/api/app/review/get-my-list", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task An_open_step_goes_to_holders_of_the_business_or_manage_permission_then_to_the_named_approver()
    {
        var admin = await fixture.LoginAsync();
        var (plain, _) = await UserAsync(admin, "RenraTia.Reviews");
        var (bizUser, _) = await UserAsync(admin, "RenraTia.Reviews", "RenraTia.Notices");
        var (second, secondId) = await UserAsync(admin, "RenraTia.Reviews");
        var key = NewKey();
        var ticket = await plain.PostJsonAsync("/api/app/review/submit",
            Submit(key, new { approverUserId = (Guid?)null }, new { approverUserId = secondId, approverName = "二审" }));
        var id = ticket.GetProperty("id").GetGuid();
        // An open step shows this fixed label in place of an approver name.
        Assert.Equal("按权限审批", ticket.GetProperty("currentApprover").GetString());

        // plain holds neither the handler's Notices permission nor Manage, so the open step
        // neither shows up for them nor accepts their approval.
        Assert.DoesNotContain(id, Ids(await plain.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=100")));
        await plain.PostJsonAsync($"/api/app/review/{id}/approve", new { }, HttpStatusCode.Forbidden);
        Assert.Contains(id, Ids(await bizUser.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=100")));
        var moved = await bizUser.PostJsonAsync($"/api/app/review/{id}/approve", new { remark = "一审过" });
        // Approving the first of two steps moves the ticket to step 2 and leaves it pending. The
        // handler records nothing until the last step is approved.
        Assert.Equal(2, moved.GetProperty("currentStep").GetInt32());
        Assert.Equal((int)ReviewTicketStatus.Pending, Status(moved));
        Assert.False(TestReviewHandler.Outcomes.ContainsKey(key));

        // The second step names its approver: the host admin (who holds Manage) is refused.
        await admin.PostJsonAsync($"/api/app/review/{id}/approve", new { }, HttpStatusCode.Forbidden);
        Assert.Contains(id, Ids(await second.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=100")));
        Assert.Equal((int)ReviewTicketStatus.Approved, Status(await second.PostJsonAsync($"/api/app/review/{id}/approve", new { remark = "终审" })));
        Assert.Equal("Approved:终审", TestReviewHandler.Outcomes[key]);

        // A user with no permissions can neither list tickets nor submit them.
        var (nobody, _) = await UserAsync(admin);
        await nobody.GetJsonAsync("/api/app/review/get-list", HttpStatusCode.Forbidden);
        await nobody.PostJsonAsync("/api/app/review/submit", Submit(NewKey(), new { }), HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Submit_refuses_an_unknown_type_no_steps_and_a_second_open_ticket_for_the_same_record()
    {
        var admin = await fixture.LoginAsync();
        string Error(JsonElement e) => e.GetProperty("error").GetProperty("message").GetString()!;
        var key = NewKey();
        Assert.Equal("未注册的审批业务类型：Nope", Error(await admin.PostJsonAsync("/api/app/review/submit",
            new { bizType = "Nope", bizKey = key, steps = new[] { new { } } }, HttpStatusCode.Forbidden)));
        Assert.Equal("审批单至少需要一级审批", Error(await admin.PostJsonAsync("/api/app/review/submit", Submit(key), HttpStatusCode.Forbidden)));
        // The first submit succeeds with one open step. The same key is then refused while that
        // ticket is still pending.
        await admin.PostJsonAsync("/api/app/review/submit", Submit(key, new { }));
        Assert.Equal("该业务单据已有待审批的审批单", Error(await admin.PostJsonAsync("/api/app/review/submit", Submit(key, new { }), HttpStatusCode.Forbidden)));
    }

    [Fact]
    public async Task The_host_sees_and_acts_on_every_tenants_tickets_while_a_tenant_sees_its_own()
    {
        var admin = await fixture.LoginAsync();
        // Only the tenant's id and name are used from the provisioned tuple.
        var (tenantId, name, _, _) = await MultiTenancy.TenantDatabases.ProvisionAsync(admin);
        var key = NewKey();
        // The ticket is created directly inside the tenant with a random submitter and one open
        // step (null approver, null name), so nobody in the tenant has to log in.
        var ticketId = await fixture.WithUnitOfWorkAsync(async sp => (await sp.GetRequiredService<ReviewManager>()
            .CreateAsync(tenantId, TestReviewHandler.Type, key, Guid.NewGuid(), "租户用户", [(null, null)])).Id, tenantId: tenantId);
        var hostTicket = (await admin.PostJsonAsync("/api/app/review/submit", Submit(NewKey(), new { }))).GetProperty("id").GetGuid();

        var all = await admin.GetJsonAsync("/api/app/review/get-list?maxResultCount=1000");
        var row = all.GetProperty("items").EnumerateArray().Single(x => x.GetProperty("id").GetGuid() == ticketId);
        // The host's list marks the tenant's ticket with the tenant's name and also holds the
        // host's own ticket.
        Assert.Equal(name, row.GetProperty("tenantName").GetString());
        Assert.Contains(hostTicket, Ids(all));
        Assert.Equal("~/Tests/" + key, (await admin.GetJsonAsync($"/api/app/review/{ticketId}/get")).GetProperty("detailUrl").GetString());
        // The host admin's role holds Manage, so it can approve the tenant ticket's open step, and
        // the handler still records the outcome.
        Assert.Equal((int)ReviewTicketStatus.Approved, Status(await admin.PostJsonAsync($"/api/app/review/{ticketId}/approve", new { remark = "平台审" })));
        Assert.Equal("Approved:平台审", TestReviewHandler.Outcomes[key]);

        // The same service, called inside the tenant, returns only that tenant's ticket, not the
        // host ticket submitted above.
        var tenantView = await fixture.CallAsync<IReviewAppService, Volo.Abp.Application.Dtos.PagedResultDto<ReviewTicketDto>>(
            s => s.GetListAsync(new GetReviewTicketsInput { MaxResultCount = 1000 }), tenantId: tenantId);
        Assert.Equal([ticketId], tenantView.Items.Select(x => x.Id));
    }
}
