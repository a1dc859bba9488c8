/*
 * Enrollment in a school (a tenant with a database of its own) over HTTP: a student enrolled at
 * the counter and moved between states, a client order paid once by a signed gateway notice (in a
 * school and in the host) or by hand, expired orders closed and pending ones reconciled by their
 * jobs (in a school and in the host), a refund approved through review and seen in the finance
 * reports, the day's closing and the four enrollment exports.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using RenraTia.MultiTenancy;
using RenraTia.Platform;
using RenraTia.Platform.Exporting;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using static RenraTia.TestHttp;

namespace RenraTia.Education;

/// <summary>
/// Drives enrollment end to end through the HTTP API. SchoolAsync sets up a school, either a
/// provisioned tenant or the host, with its admin signed in and an open per-session class.
/// StudentAsync, EnrollAsync and OrderAsync build students, counter enrollments and client orders
/// on that school. AgeOrderAsync rewrites an order's times straight in the school's PostgreSQL
/// database so the timeout jobs treat it as overdue. RunJobNowAsync and RunJobByWorkerAsync run a
/// scheduled job either through the host's run-now endpoint or by one due worker pass. Exact counts
/// are asserted inside one school, while job results are matched by pattern or relative to an
/// earlier run.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class EnrollmentTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// Enrollments, orders, refunds and closings all return a numeric status field, so assertions
    /// compare it with an enum value cast to int.
    /// </summary>
    private static int Status(JsonElement e) => e.GetProperty("status").GetInt32();

    /// <summary>
    /// Holds what a test needs about one school: the admin's client, the tenant id (null for the
    /// host), the admin user's id for naming approvers, the open class, and the database name that
    /// AgeOrderAsync connects to.
    /// </summary>
    private record School(HttpClient Admin, Guid? TenantId, Guid AdminId, Guid ClassId, string Database);

    /// <summary>
    /// A school with a database of its own (made by create-tenant-with-databases) or the host itself, with its admin
    /// signed in and an open class of a per-session course.
    /// </summary>
    private async Task<School> SchoolAsync(int capacity = 5, bool host = false)
    {
        // For the host no tenant is provisioned and own stays null. Every later own?. access then
        // falls back to host values: a null tenant id, the fixture's own database, and a sign-in
        // without a tenant name.
        var own = host ? null : await TenantDatabases.ProvisionAsync(await fixture.LoginAsync());
        // The admin's id is looked up in a unit of work switched to the new tenant, because each
        // tenant has its own admin user; the refund test passes this id as approver.
        var adminId = await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IIdentityUserRepository>().FindByNormalizedUserNameAsync("ADMIN"))!.Id, tenantId: own?.Id);
        var admin = await fixture.LoginAsync("admin", RenraTiaTestFixture.AdminPassword, own?.Name);
        // The course is billed per session at 100 a session over 10 sessions, which matches the 10
        // sessions for 1000 that EnrollAsync buys.
        var course = Id(await admin.PostJsonAsync("/api/app/course/create", new { name = "数学", billingType = CourseBillingType.Session, unitPrice = 100, totalSessions = 10 }));
        var classId = Id(await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = course, name = "数学一班", capacity }));
        // The capacity given above is the limit the counter test fills.
        await admin.PostJsonAsync($"/api/app/course-class/{classId}/open");
        return new School(admin, own?.Id, adminId, classId, own?.Database ?? fixture.DatabaseName);
    }

    /// <summary>
    /// Every student is created female with only a name.
    /// </summary>
    private static async Task<Guid> StudentAsync(School school, string name)
        => Id(await school.Admin.PostJsonAsync("/api/app/student/create", new { name, gender = Gender.Female }));

    /// <summary>
    /// Enrolls at the counter for 10 sessions and 1000 under receipt number R-01, which the counter
    /// test later finds in the paid order's remark. The expected argument lets a call assert a
    /// refusal instead, such as Forbidden for a duplicate or a full class.
    /// </summary>
    private static Task<JsonElement> EnrollAsync(School school, Guid studentId, HttpStatusCode expected = HttpStatusCode.OK)
        => school.Admin.PostJsonAsync($"/api/app/enrollment/enroll?classId={school.ClassId}&studentId={studentId}",
            new { purchasedSessions = 10, purchasedAmount = 1000, orderNo = "R-01" }, expected);

    /// <summary>
    /// Creates a client order with one item of 5 sessions in the school's class. The default amount
    /// of 500 is the outstanding figure the snapshot test and the host notice expect.
    /// </summary>
    private static Task<JsonElement> OrderAsync(School school, Guid studentId, decimal amount = 500, HttpStatusCode expected = HttpStatusCode.OK)
        => school.Admin.PostJsonAsync("/api/app/enrollment-order/create",
            new { studentId, items = new[] { new { classId = school.ClassId, sessions = 5, amount } } }, expected);

    /// <summary>
    /// Makes an order overdue without waiting: ExpireTime is set one minute ago and CreationTime 31
    /// minutes ago, written by raw SQL outside the application.
    /// </summary>
    private async Task AgeOrderAsync(School school, Guid orderId)
    {
        // The connection keeps the fixture's connection string but swaps in the school's database
        // name, because a provisioned tenant keeps its orders in a database of its own.
        await using var connection = new NpgsqlConnection(new NpgsqlConnectionStringBuilder(fixture.ConnectionString) { Database = school.Database }.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(
            "UPDATE \"AppEnrollmentOrders\" SET \"ExpireTime\" = @expired, \"CreationTime\" = @created WHERE \"Id\" = @id", connection);
        command.Parameters.AddWithValue("expired", DateTime.Now.AddMinutes(-1));
        command.Parameters.AddWithValue("created", DateTime.Now.AddMinutes(-31));
        command.Parameters.AddWithValue("id", orderId);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Creates an enabled job for the key as host and triggers it through run-now, returning the
    /// job's result text, such as checked=3 confirmed=0. The cron schedule is never waited on.
    /// </summary>
    private async Task<string> RunJobNowAsync(string jobKey)
    {
        var host = await fixture.LoginAsync();
        var job = await host.PostJsonAsync("/api/app/scheduled-jobs/create", new { name = jobKey, jobKey, cronExpression = "0 3 * * *", isEnabled = true });
        return (await host.PostJsonAsync($"/api/app/scheduled-jobs/{Id(job)}/run-now")).GetString()!;
    }

    private async Task RunJobByWorkerAsync(string jobKey)
    {
        var host = await fixture.LoginAsync();
        var job = Id(await host.PostJsonAsync("/api/app/scheduled-jobs/create", new { name = jobKey, jobKey, cronExpression = "0 3 * * *", isEnabled = true }));
        // Makes the job due by moving its NextRunTime a minute back inside a unit of work, so the
        // worker pass that follows treats it as due.
        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(job)).NextRunTime = DateTime.Now.AddMinutes(-1));
        // Runs one pass of the worker in its own scope. Nothing is returned, so callers check the
        // job's effect instead.
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
    }

    [Fact]
    public async Task The_host_inspects_a_schools_operations_snapshot()
    {
        var school = await SchoolAsync();
        // The counter enrollment gives a paid order of 1000, and the second student gets an open
        // order of 500. The snapshot should therefore show 2 students, 1 class, 2 orders this
        // month, 1000 paid and 500 outstanding.
        await EnrollAsync(school, await StudentAsync(school, "甲"));
        await OrderAsync(school, await StudentAsync(school, "乙"));

        var host = await fixture.LoginAsync();
        // Queried as host by tenant id, which is non-null here because SchoolAsync was called
        // without host.
        var snapshot = await host.GetJsonAsync($"/api/app/tenant-inspection/get-snapshot?tenantId={school.TenantId}");
        Assert.Equal(2, snapshot.GetProperty("studentCount").GetInt32());
        Assert.Equal(1, snapshot.GetProperty("classCount").GetInt32());
        Assert.Equal(2, snapshot.GetProperty("orderCountThisMonth").GetInt32());
        Assert.Equal(1000m, snapshot.GetProperty("paidAmountThisMonth").GetDecimal());
        Assert.Equal(500m, snapshot.GetProperty("outstandingAmount").GetDecimal());
        // Inspection acts across tenants: a school's own admin does not hold it.
        await school.Admin.GetJsonAsync($"/api/app/tenant-inspection/get-snapshot?tenantId={school.TenantId}", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task A_student_enrolled_at_the_counter_pays_in_cash_and_the_enrollment_changes_state_by_the_rules()
    {
        // A capacity of 2 lets two students in and turns the third away.
        var school = await SchoolAsync(capacity: 2);
        var first = await StudentAsync(school, "张三");
        var enrollment = await EnrollAsync(school, first);
        // A fresh counter enrollment is active with all 10 sessions and the full 1000 left.
        Assert.Equal(((int)EnrollmentStatus.Active, 10, 1000m), (Status(enrollment), enrollment.GetProperty("remainingSessions").GetInt32(),
            enrollment.GetProperty("remainingAmount").GetDecimal()));
        // Counter enrollment also creates a paid cash order for the student. Its remark carries
        // the receipt number R-01 and its item points back at the enrollment.
        var order = (await school.Admin.GetJsonAsync($"/api/app/enrollment-order/get-list?studentId={first}")).GetProperty("items")[0];
        Assert.Equal(((int)EnrollmentOrderStatus.Paid, 1000m, "收据号 R-01", enrollment.GetProperty("orderNo").GetString()),
            (Status(order), order.GetProperty("paidAmount").GetDecimal(), order.GetProperty("remark").GetString(), order.GetProperty("orderNo").GetString()));
        Assert.Equal((int)EnrollmentPayMethod.Cash, order.GetProperty("payments")[0].GetProperty("method").GetInt32());
        Assert.Equal(Id(enrollment), order.GetProperty("items")[0].GetProperty("enrollmentId").GetGuid());

        // Enrolling the same student in the same class again is refused with Forbidden.
        Assert.Equal("该学员已在此班级就读或有待支付的报读订单", Message(await EnrollAsync(school, first, HttpStatusCode.Forbidden)));
        await EnrollAsync(school, await StudentAsync(school, "李四"));
        var third = await StudentAsync(school, "周九");
        // With two students enrolled the class of capacity 2 is full, so the third student is
        // refused with the capacity in the message.
        Assert.Equal("班级已满（容量 2 人）", Message(await EnrollAsync(school, third, HttpStatusCode.Forbidden)));

        var url = $"/api/app/enrollment/{Id(enrollment)}";
        Assert.Equal((int)EnrollmentStatus.Suspended, Status(await school.Admin.PostJsonAsync(url + "/suspend")));
        // A second suspend on an enrollment that is already suspended is refused with the
        // status-invalid error code.
        Assert.Equal("RenraTia:Education:EnrollmentStatusInvalid", Code(await school.Admin.PostJsonAsync(url + "/suspend", null, HttpStatusCode.Forbidden)));
        Assert.Equal((int)EnrollmentStatus.Active, Status(await school.Admin.PostJsonAsync(url + "/resume")));
        var withdrawn = await school.Admin.PostJsonAsync(url + "/withdraw");
        Assert.Equal((int)EnrollmentStatus.Withdrawn, Status(withdrawn));
        // Withdrawal stamps an exit time; only its presence is checked.
        Assert.NotEqual(JsonValueKind.Null, withdrawn.GetProperty("exitTime").ValueKind);

        // The withdrawn student's seat is free again.
        await EnrollAsync(school, third);
        // The active list of the class holds the second and the third student, but not the
        // withdrawn first one, so totalCount is 2.
        var list = await school.Admin.GetJsonAsync($"/api/app/enrollment/get-list?classId={school.ClassId}&status={(int)EnrollmentStatus.Active}");
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
        Assert.DoesNotContain(first, list.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("studentId").GetGuid()));
    }

    [Fact]
    public async Task A_client_order_is_paid_once_by_a_signed_notice_in_its_schools_own_database_or_the_host_or_by_hand_and_only_open_orders_are_cancelled()
    {
        var school = await SchoolAsync();
        var student = await StudentAsync(school, "王五");
        var order = await OrderAsync(school, student, 1000);
        // A client order of 1000 starts pending payment with the whole amount due.
        Assert.Equal(((int)EnrollmentOrderStatus.PendingPayment, (int)EnrollmentOrderSource.Client, 1000m),
            (Status(order), order.GetProperty("source").GetInt32(), order.GetProperty("dueAmount").GetDecimal()));
        Assert.Equal("请至少选择一个报读班级", Message(await school.Admin.PostJsonAsync("/api/app/enrollment-order/create", new { studentId = student, items = Array.Empty<object>() }, HttpStatusCode.Forbidden)));
        // A second order for the same student and class is refused while the first one is still
        // pending.
        await OrderAsync(school, student, 1000, HttpStatusCode.Forbidden);
        var session = await school.Admin.PostJsonAsync($"/api/app/enrollment-order/{Id(order)}/create-payment?scene=0");
        var orderNo = order.GetProperty("orderNo").GetString()!;
        // The payment session names the provider and builds the code URL from the order number and
        // the amount with two decimals.
        Assert.Equal(("MockWeChat", $"mockpay://wechat/{orderNo}?amount=1000.00"), (session.GetProperty("provider").GetString(), session.GetProperty("codeUrl").GetString()));

        // The gateway posts without sign-in or tenant; the sign is the proof.
        var gateway = fixture.CreateClient();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The sign is lowercase hex HMAC-SHA256 over orderNo|amount|timestamp, with the amount in
        // two decimals and the timestamp in Unix seconds, for example orderNo|1000.00|now.
        string Sign(decimal amount, long timestamp) => Convert.ToHexString(new HMACSHA256(Encoding.UTF8.GetBytes("renratia-pay-mock-dev-secret"))
            .ComputeHash(Encoding.UTF8.GetBytes($"{orderNo}|{amount:0.00}|{timestamp}"))).ToLowerInvariant();
        // The notice carries the signed fields plus an external transaction id. It is sent with
        // the default expected status, so its outcome is read from success and message in the
        // body.
        Task<JsonElement> NotifyAsync(decimal amount, long timestamp, string sign) => gateway.PostJsonAsync("/api/enrollment/payment/callback",
            new { orderNo, paidAmount = amount, timestamp, sign, externalTransactionId = "wx-" + orderNo });
        // Answer formats a reply as the success flag and the message, for example True paid.
        string Answer(JsonElement result) => $"{result.GetProperty("success").GetBoolean()} {result.GetProperty("message").GetString()}";
        // Dropping the first hex digit and appending 0 keeps the length of the sign but changes
        // it, so the notice is rejected.
        Assert.Equal("False invalid signature", Answer(await NotifyAsync(1000, now, Sign(1000, now)[1..] + "0")));
        // A notice 600 seconds old is refused as expired even though its sign is correct.
        Assert.Equal("False timestamp expired", Answer(await NotifyAsync(1000, now - 600, Sign(1000, now - 600))));
        // A correct sign over 999 still fails because the amount must equal the 1000.00 due.
        Assert.Equal("False amount mismatch: due 1000.00", Answer(await NotifyAsync(999, now, Sign(999, now))));
        Assert.Equal("True paid", Answer(await NotifyAsync(1000, now, Sign(1000, now))));
        // A repeated valid notice answers success without paying again: the order below shows
        // exactly one payment.
        Assert.Equal("True order already paid", Answer(await NotifyAsync(1000, now, Sign(1000, now))));

        var paid = await school.Admin.GetJsonAsync($"/api/app/enrollment-order/{Id(order)}/get");
        Assert.Equal(((int)EnrollmentOrderStatus.Paid, 1, (int)EnrollmentPayMethod.WeChat, "wx-" + orderNo),
            (Status(paid), paid.GetProperty("payments").GetArrayLength(), paid.GetProperty("payments")[0].GetProperty("method").GetInt32(),
             paid.GetProperty("payments")[0].GetProperty("externalTransactionId").GetString()));
        var enrollmentId = paid.GetProperty("items")[0].GetProperty("enrollmentId").GetGuid();
        // Payment turned the order item into an enrollment holding the item's 5 sessions.
        Assert.Equal(5, (await school.Admin.GetJsonAsync($"/api/app/enrollment/{enrollmentId}/get")).GetProperty("purchasedSessions").GetInt32());
        Assert.Equal("RenraTia:Education:OrderNotCancellable", Code(await school.Admin.PostJsonAsync(
            $"/api/app/enrollment-order/{Id(order)}/cancel", new { reason = "不想上了" }, HttpStatusCode.Forbidden)));

        var other = Id(await OrderAsync(school, await StudentAsync(school, "赵六")));
        var pay = $"/api/app/enrollment-order/{other}/confirm-payment";
        // Paying 200 by hand on the 500 order leaves it partially paid with 300 due. A partially
        // paid order can still be cancelled, and once closed it refuses further payment.
        var part = await school.Admin.PostJsonAsync(pay, new { amount = 200, method = EnrollmentPayMethod.BankTransfer });
        Assert.Equal(((int)EnrollmentOrderStatus.PartiallyPaid, 300m), (Status(part), part.GetProperty("dueAmount").GetDecimal()));
        var cancelled = await school.Admin.PostJsonAsync($"/api/app/enrollment-order/{other}/cancel", new { reason = "家长放弃" });
        Assert.Equal(((int)EnrollmentOrderStatus.Closed, "家长放弃"), (Status(cancelled), cancelled.GetProperty("cancelReason").GetString()));
        Assert.Equal("RenraTia:Education:OrderNotPayable", Code(await school.Admin.PostJsonAsync(pay,
            new { amount = 300, method = EnrollmentPayMethod.Cash }, HttpStatusCode.Forbidden)));

        // A host order is found by the same notice.
        var hostSchool = await SchoolAsync(host: true);
        // orderNo is reassigned here, and the local Sign and NotifyAsync capture it. The same
        // notice helper therefore now targets the host's order of 500.
        orderNo = (await OrderAsync(hostSchool, await StudentAsync(hostSchool, "钱七"))).GetProperty("orderNo").GetString()!;
        Assert.Equal("True paid", Answer(await NotifyAsync(500, now, Sign(500, now))));
    }

    [Fact]
    public async Task Expired_orders_of_a_school_with_its_own_database_and_of_the_host_are_closed_and_pending_ones_reconciled_by_their_jobs_from_run_now_and_the_worker()
    {
        var school = await SchoolAsync();
        var hostSchool = await SchoolAsync(host: true);
        var first = Id(await OrderAsync(school, await StudentAsync(school, "甲")));
        var second = Id(await OrderAsync(hostSchool, await StudentAsync(hostSchool, "乙")));
        // fresh stays unaged until after the first close run, so the worker-driven run is what
        // closes it.
        var fresh = Id(await OrderAsync(school, await StudentAsync(school, "丙")));

        // The mock gateway never reports a trade paid by itself; the two aged orders are checked besides what was pending.
        var pending = int.Parse((await RunJobNowAsync("enrollment-order-reconcile")).Split(' ', '=')[1]);
        await AgeOrderAsync(school, first);
        await AgeOrderAsync(hostSchool, second);
        // The two aged orders, one in the school's own database and one in the host's, are added
        // to the baseline, and none of them is confirmed.
        Assert.Equal($"checked={pending + 2} confirmed=0", await RunJobNowAsync("enrollment-order-reconcile"));
        // The pattern accepts 2 to 9, or any number with two or more digits, so at least both aged
        // orders must have been closed.
        Assert.Matches("^closed=([2-9]|\\d\\d+)$", await RunJobNowAsync("enrollment-order-close"));
        // fresh is aged only now, so it can only be closed by the worker-driven run that follows.
        await AgeOrderAsync(school, fresh);
        await RunJobByWorkerAsync("enrollment-order-close");
        foreach (var (admin, id) in new[] { (school.Admin, first), (hostSchool.Admin, second), (school.Admin, fresh) })
        {
            var order = await admin.GetJsonAsync($"/api/app/enrollment-order/{id}/get");
            // All three orders end closed with the same automatic closing reason.
            Assert.Equal(((int)EnrollmentOrderStatus.Closed, "超时未支付自动关单"), (Status(order), order.GetProperty("cancelReason").GetString()));
        }
    }

    [Fact]
    public async Task A_refund_approved_through_review_is_paid_out_and_seen_in_finance_the_closing_and_the_exports()
    {
        var school = await SchoolAsync();
        var admin = school.Admin;
        var enrollment = await EnrollAsync(school, await StudentAsync(school, "钱七"));
        // At this point the school has only the counter order of 1000, so items[0] is that order;
        // the 600 order created next stays unpaid.
        var orderId = (await admin.GetJsonAsync("/api/app/enrollment-order/get-list")).GetProperty("items")[0].GetProperty("id").GetGuid();
        var owing = await OrderAsync(school, await StudentAsync(school, "孙八"), 600);
        var refundUrl = $"/api/app/enrollment-refund/create?orderId={orderId}";
        // 1200 is above the 1000 that can be refunded, and the refusal message states that limit.
        Assert.Equal("退费金额须大于 0 且不超过可退金额 1000.00 元", Message(await admin.PostJsonAsync(refundUrl,
            new { mode = EnrollmentRefundMode.Partial, amount = 1200, sessions = 1, reason = "搬家" }, HttpStatusCode.Forbidden)));
        // Revoking 11 sessions from an enrollment of 10 is refused.
        Assert.Equal("RenraTia:Education:RefundSessionsInvalid", Code(await admin.PostJsonAsync(refundUrl,
            new { mode = EnrollmentRefundMode.Partial, amount = 100, sessions = 11, reason = "搬家" }, HttpStatusCode.Forbidden)));
        // The unpaid 600 order cannot be refunded.
        Assert.Equal("RenraTia:Education:OrderNotRefundable", Code(await admin.PostJsonAsync($"/api/app/enrollment-refund/create?orderId={Id(owing)}",
            new { mode = EnrollmentRefundMode.Full, reason = "未付" }, HttpStatusCode.Forbidden)));

        // A partial refund of 300 and 3 sessions names the school's admin as approver, so its
        // review ticket appears in that admin's pending list. While it is pending, 800 exceeds the
        // 700 left.
        var refund = await admin.PostJsonAsync(refundUrl, new { mode = EnrollmentRefundMode.Partial, amount = 300, sessions = 3, reason = "搬家",
            approverUserId = school.AdminId, approverName = "校长" });
        Assert.Equal((int)EnrollmentRefundStatus.PendingReview, Status(refund));
        // What waits for review is no longer refundable.
        Assert.Equal("RenraTia:Education:RefundAmountInvalid", Code(await admin.PostJsonAsync(refundUrl,
            new { mode = EnrollmentRefundMode.Partial, amount = 800, sessions = 0, reason = "再退" }, HttpStatusCode.Forbidden)));
        // The ticket is matched by the ticket number the refund returned, because other pending
        // tickets may be listed.
        var ticket = (await admin.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=10")).GetProperty("items").EnumerateArray()
            .Single(t => t.GetProperty("ticketNo").GetString() == refund.GetProperty("reviewTicketNo").GetString());
        Assert.Equal("报读退费 " + refund.GetProperty("refundNo").GetString(), ticket.GetProperty("title").GetString());
        // Approval pays the refund out. The refund becomes Refunded, the order is Refunded with
        // 300, and the enrollment drops from 10 sessions and 1000 to 7 and 700.
        await admin.PostJsonAsync($"/api/app/review/{Id(ticket)}/approve", new { remark = "同意" });

        Assert.Equal((int)EnrollmentRefundStatus.Refunded, Status(await admin.GetJsonAsync($"/api/app/enrollment-refund/{Id(refund)}/get")));
        var order = await admin.GetJsonAsync($"/api/app/enrollment-order/{orderId}/get");
        Assert.Equal(((int)EnrollmentOrderStatus.Refunded, 300m), (Status(order), order.GetProperty("refundedAmount").GetDecimal()));
        var balance = await admin.GetJsonAsync($"/api/app/enrollment/{Id(enrollment)}/get");
        Assert.Equal((7, 700m), (balance.GetProperty("remainingSessions").GetInt32(), balance.GetProperty("remainingAmount").GetDecimal()));

        // A full refund asks for all that is left; rejected, it is closed and the order stays as it was.
        var full = await admin.PostJsonAsync(refundUrl, new { mode = EnrollmentRefundMode.Full, reason = "全退", approverUserId = school.AdminId });
        // Full mode computes what is left after the first refund: 700 and 7 sessions.
        Assert.Equal((700m, 7), (full.GetProperty("amount").GetDecimal(), full.GetProperty("sessionsToRevoke").GetInt32()));
        // Only the full refund's ticket is pending now, so items[0] is that ticket.
        var fullTicket = (await admin.GetJsonAsync("/api/app/review/get-pending-for-me?maxResultCount=10")).GetProperty("items")[0];
        await admin.PostJsonAsync($"/api/app/review/{Id(fullTicket)}/reject", new { reason = "不符合退费条件" });
        Assert.Equal((int)EnrollmentRefundStatus.Rejected, Status(await admin.GetJsonAsync($"/api/app/enrollment-refund/{Id(full)}/get")));

        var refunds = await admin.GetJsonAsync("/api/app/enrollment-finance/get-refunds");
        // Two refunds request 300 + 700 = 1000 in total. Only 300 was paid out, and none is
        // pending after the rejection.
        Assert.Equal((2, 1000m, 300m, 0), (refunds.GetProperty("totalCount").GetInt32(), refunds.GetProperty("totalAmount").GetDecimal(),
            refunds.GetProperty("refundedAmount").GetDecimal(), refunds.GetProperty("pendingCount").GetInt32()));
        var overview = await admin.GetJsonAsync("/api/app/enrollment-finance/get-overview");
        // Receivable is two orders totalling 1000 + 600 = 1600, and received is 1000. One order is
        // in arrears for 600. Refunded is 300, so net is 1000 - 300 = 700.
        Assert.Equal((2, 1600m, 1000m, 1, 600m, 300m, 700m), (overview.GetProperty("receivableOrderCount").GetInt32(),
            overview.GetProperty("receivableAmount").GetDecimal(), overview.GetProperty("receivedAmount").GetDecimal(),
            overview.GetProperty("arrearsOrderCount").GetInt32(), overview.GetProperty("arrearsAmount").GetDecimal(),
            overview.GetProperty("refundedAmount").GetDecimal(), overview.GetProperty("netAmount").GetDecimal()));
        var received = await admin.GetJsonAsync($"/api/app/enrollment-finance/get-received?method={(int)EnrollmentPayMethod.Cash}");
        // Filtered by cash, the received report holds the single counter payment of 1000.
        Assert.Equal(((int)EnrollmentPayMethod.Cash, 1, 1000m), (received.GetProperty("byMethod")[0].GetProperty("method").GetInt32(),
            received.GetProperty("byMethod")[0].GetProperty("count").GetInt32(), received.GetProperty("totalAmount").GetDecimal()));
        var receivable = await admin.GetJsonAsync("/api/app/enrollment-finance/get-receivable");
        Assert.Equal((1600m, 1000m, 600m), (receivable.GetProperty("totalPayable").GetDecimal(), receivable.GetProperty("totalPaid").GetDecimal(),
            receivable.GetProperty("totalDue").GetDecimal()));
        // Only the unpaid order is in arrears. It was created today, so it falls in the 0-7
        // bucket.
        var arrears = (await admin.GetJsonAsync("/api/app/enrollment-finance/get-arrears")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal((owing.GetProperty("orderNo").GetString(), "0-7"), (arrears.GetProperty("orderNo").GetString(), arrears.GetProperty("agingBucket").GetString()));

        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var preview = await admin.PostJsonAsync($"/api/app/enrollment-finance/preview-closing?date={today}");
        // A preview computes the closing without storing it.
        Assert.False(preview.GetProperty("persisted").GetBoolean());
        var closing = await admin.PostJsonAsync($"/api/app/enrollment-finance/run-closing?date={today}");
        // The manual closing for today counts 2 orders, 1000 received and one refund of 300,
        // giving net 700. It is balanced and carries the signed-in admin's user name.
        Assert.Equal((2, 1000m, 1, 300m, 700m, (int)EnrollmentClosingStatus.Balanced, "admin"), (closing.GetProperty("orderCount").GetInt32(),
            closing.GetProperty("receivedAmount").GetDecimal(), closing.GetProperty("refundCount").GetInt32(), closing.GetProperty("refundedAmount").GetDecimal(),
            closing.GetProperty("netAmount").GetDecimal(), Status(closing), closing.GetProperty("closedByName").GetString()));
        await RunJobByWorkerAsync("enrollment-daily-closing");
        // After the worker run, run-now reports the date, how many tenants it closed (at least
        // one) and an issue count.
        Assert.Matches("^date=.+; tenants=[1-9]\\d*; issues=\\d+$", await RunJobNowAsync("enrollment-daily-closing"));
        var closings = (await admin.GetJsonAsync("/api/app/enrollment-finance/get-closings")).EnumerateArray().ToList();
        // Closings come back newest first: today's manual one, then the previous day's, written by
        // the job under its system name.
        Assert.Equal([(DateTime.Today, "admin"), (DateTime.Today.AddDays(-1), "系统日结")],
            closings.Select(c => (c.GetProperty("closingDate").GetDateTime(), c.GetProperty("closedByName").GetString())));

        // Each export provider is paired with text its CSV must contain: the counter order's
        // number, a payment method label, the unpaid order's number and the refund's number.
        var exports = new Dictionary<string, string>
        {
            ["enrollment-receivables"] = order.GetProperty("orderNo").GetString()!,
            ["enrollment-received"] = "现金",
            ["enrollment-arrears"] = owing.GetProperty("orderNo").GetString()!,
            ["enrollment-refunds"] = refund.GetProperty("refundNo").GetString()!
        };
        foreach (var (key, expected) in exports)
        {
            // Queues a CSV export, runs one ExportJobWorker pass to produce the file, then
            // downloads it as text.
            var job = Id(await admin.PostJsonAsync("/api/app/export/create", new { providerKey = key, format = ExportFileFormat.Csv }));
            await fixture.Services.GetRequiredService<ExportJobWorker>().DoWorkInScopeAsync();
            Assert.Contains(expected, await admin.GetStringAsync($"/api/app/export/{job}/get-download"));
        }
    }
}
