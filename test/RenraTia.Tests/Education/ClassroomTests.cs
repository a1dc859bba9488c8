/*
 * Teaching in a school (a tenant with a database of its own) over HTTP: attendance taking sessions
 * off two balances, manual adjustments direct and through the host's review, a leave through a
 * two-step chain, an AI-drafted review (the host's AI settings) sent to a guardian by SMS, the
 * parent portal after binding, teacher pay, class fill and renewal reports with the teacher's
 * portal and the exports, and the balance alert job; the consumption rules and the renewal
 * matching on their own.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Platform;
using RenraTia.Platform.Ai;
using RenraTia.Platform.Exporting;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using Volo.Abp.SettingManagement;
using static RenraTia.TestHttp;

namespace RenraTia.Education;

/// <summary>
/// The class joins the RenraTiaCollection collection, so its tests share that fixture's host and
/// services and, under xUnit's rules, do not run in parallel with other tests in that collection.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class ClassroomTests(RenraTiaTestFixture fixture)
{
    /// <summary>
    /// A client for a local HTTP service on a fixed port. SmsToAsync and the balance alert test
    /// read the texts it has received from its /received/sms endpoint, and the AI settings saved in
    /// the review test point at the same host and port.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri("http://localhost:5199") };
    /// <summary>
    /// Captured once, when the class is first used, so every date the tests build (lessons,
    /// validity ends, report ranges) derives from the same day.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Reads a named int32 property. A missing property throws from GetProperty, so a changed
    /// response shape fails the assertion that uses it.
    /// </summary>
    private static int Int(JsonElement e, string name) => e.GetProperty(name).GetInt32();
    /// <summary>
    /// "137" plus a random number from 10000000 to 99999998, which makes 11 digits. Each test that
    /// texts a guardian uses a fresh number, so the filter by phone in SmsToAsync finds only that
    /// test's messages.
    /// </summary>
    private static string NewPhone() => "137" + Random.Shared.Next(10000000, 99999999);

    /// <summary>
    /// Carries a school for the helpers: the admin's client, the tenant name needed for further
    /// logins, the admin's user id (who also teaches the classes), and the course and first class.
    /// </summary>
    private record School(HttpClient Admin, string Name, Guid AdminId, Guid CourseId, Guid ClassId);

    /// <summary>A new school with a database of its own and its admin signed in, teaching an open class of a per-session course (100 a session).</summary>
    private async Task<School> SchoolAsync()
    {
        // Provisions a tenant with its own database using a host login. Only the tenant id and
        // name are kept.
        var (tenantId, name, _, _) = await MultiTenancy.TenantDatabases.ProvisionAsync(await fixture.LoginAsync());
        // Looks up the tenant's built-in admin by the normalized name "ADMIN" inside a unit of
        // work scoped to that tenant. The id is needed as the class teacher and as the teacher of
        // the pay reports.
        var adminId = await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IIdentityUserRepository>().FindByNormalizedUserNameAsync("ADMIN"))!.Id, tenantId: tenantId);
        // Signing in with the tenant name puts every later call from this client in the school's
        // database.
        var admin = await fixture.LoginAsync("admin", RenraTiaTestFixture.AdminPassword, name);
        // Per-session billing at 100 a session. StudentAsync pays sessions × 100, so enrollments
        // are priced at this rate.
        var course = Id(await admin.PostJsonAsync("/api/app/course/create", new { name = "数学", billingType = CourseBillingType.Session, unitPrice = 100, totalSessions = 10 }));
        // The admin is the teacher of the class, so the teacher-pay reports and the teacher portal
        // later see this admin's lessons.
        var classId = await ClassAsync(admin, course, adminId, "数学一班");
        return new School(admin, name, adminId, course, classId);
    }

    /// <summary>
    /// Creates a class with capacity 5 and then opens it as a second call. The class fill report
    /// relies on the capacity of 5 (three classes give 15), and the dashboard's openClassCount
    /// counts opened classes.
    /// </summary>
    private static async Task<Guid> ClassAsync(HttpClient admin, Guid courseId, Guid teacherId, string name)
    {
        var classId = Id(await admin.PostJsonAsync("/api/app/course-class/create", new { courseId, name, capacity = 5, teacherId }));
        await admin.PostJsonAsync($"/api/app/course-class/{classId}/open");
        return classId;
    }

    /// <summary>A student enrolled at the counter (paid in cash) with the given sessions.</summary>
    private static async Task<(Guid Student, Guid Enrollment)> StudentAsync(School school, string name, int sessions = 10,
        DateTime? validTo = null, Guid? classId = null)
    {
        // The student is created first; its id is then put into the enrollment query string.
        var student = Id(await school.Admin.PostJsonAsync("/api/app/student/create", new { name, gender = Gender.Male }));
        // Without a classId the student joins the school's first class. The amount paid is
        // sessions × 100, so the default 10 sessions gives the order of 1000 that the portal test
        // reads back. A null validTo is sent as is.
        var enrollment = await school.Admin.PostJsonAsync($"/api/app/enrollment/enroll?classId={classId ?? school.ClassId}&studentId={student}",
            new { purchasedSessions = sessions, purchasedAmount = sessions * 100, validTo });
        // Returns both ids. Balances and consumption logs are read by enrollment, while
        // attendance, leaves and reviews take the student.
        return (student, Id(enrollment));
    }

    /// <summary>
    /// Adds a primary guardian with the given phone. The response carries the bindCode that the
    /// parent later uses to bind the child in the portal.
    /// </summary>
    private static async Task<JsonElement> GuardianAsync(School school, Guid student, string phone)
        => await school.Admin.PostJsonAsync($"/api/app/student/add-guardian?studentId={student}",
            new { name = "家长", phone, relation = "父亲", isPrimary = true });

    /// <summary>Lessons of the class on the given days, 09:00-10:30, taught by the class's teacher.</summary>
    private static async Task<List<Guid>> LessonsAsync(School school, params DateTime[] days)
        => (await school.Admin.PostJsonAsync($"/api/app/course-class/{school.ClassId}/add-lessons",
                new { lessonDates = days, startTime = "09:00", endTime = "10:30" }))
            .GetProperty("items").EnumerateArray().Select(Id).ToList();

    /// <summary>
    /// Submits one attendance sheet for a lesson, one status per student. A second submission for
    /// the same lesson is refused once the first is recorded.
    /// </summary>
    private static Task<JsonElement> AttendAsync(School school, Guid lesson, params (Guid Student, AttendanceStatus Status)[] items)
        => school.Admin.PostJsonAsync("/api/app/attendance/submit",
            new { lessonId = lesson, items = items.Select(x => new { studentId = x.Student, status = x.Status }) });

    /// <summary>
    /// Reads the enrollment's current session balance after attendance, adjustments or expiry
    /// clearing.
    /// </summary>
    private static async Task<int> RemainingAsync(School school, Guid enrollment)
        => Int(await school.Admin.GetJsonAsync($"/api/app/enrollment/{enrollment}/get"), "remainingSessions");

    /// <summary>
    /// Returns the most recent text received for the phone, or null when none has arrived. Each
    /// received entry wraps the message under "item".
    /// </summary>
    private static async Task<JsonElement?> SmsToAsync(string phone)
    {
        // Fetches every text the local service has received so far, across all tests, so it must
        // be filtered by phone.
        var items = await StandIn.GetFromJsonAsync<JsonElement>("/received/sms");
        return items.EnumerateArray().Select(x => x.GetProperty("item")).Where(x => x.GetProperty("phone").GetString() == phone)
            .Select(x => (JsonElement?)x).LastOrDefault();
    }

    /// <summary>
    /// Covers one lesson's attendance taken from two enrollments, both adjustment paths, the
    /// settings they depend on, and the weekly dashboard figures that add them up.
    /// </summary>
    [Fact]
    public async Task Attendance_takes_sessions_off_both_balances_and_adjustments_go_direct_or_through_review()
    {
        var school = await SchoolAsync();
        var (first, firstEnrollment) = await StudentAsync(school, "甲");
        var (second, secondEnrollment) = await StudentAsync(school, "乙");
        var lesson = (await LessonsAsync(school, Today))[0];

        var roster = await school.Admin.GetJsonAsync($"/api/app/attendance/get-lesson-attendance?lessonId={lesson}");
        // Before attendance both students start from the 10 sessions bought at enrollment.
        Assert.Equal([10, 10], roster.GetProperty("roster").EnumerateArray().Select(x => Int(x, "remainingSessions")));
        // Attended and Late each consume one session under the default rules: 2 records and 2
        // sessions in total.
        var result = await AttendAsync(school, lesson, (first, AttendanceStatus.Attended), (second, AttendanceStatus.Late));
        Assert.Equal((2, 2), (Int(result, "totalCount"), Int(result, "totalConsumedSessions")));
        // Each balance drops from 10 to 9.
        Assert.Equal((9, 9), (await RemainingAsync(school, firstEnrollment), await RemainingAsync(school, secondEnrollment)));
        // Submitting again for the same lesson is refused, because the first submission moved the
        // lesson out of the pending state.
        Assert.Equal("RenraTia:Education:LessonNotPending", Code(await school.Admin.PostJsonAsync("/api/app/attendance/submit",
            new { lessonId = lesson, items = new[] { new { studentId = first, status = AttendanceStatus.Attended } } }, HttpStatusCode.Forbidden)));
        // The record list shows the two saved records, one for each student.
        var records = await school.Admin.GetJsonAsync($"/api/app/attendance/get-record-list?lessonId={lesson}");
        Assert.Equal(2, Int(records, "totalCount"));
        var logs = await school.Admin.GetJsonAsync($"/api/app/consumption/get-log-list?enrollmentId={firstEnrollment}");
        // The first student's only log is the attendance charge of −1, leaving 9.
        Assert.Equal((ConsumptionLogType.AttendanceConsume, -1, 9), ((ConsumptionLogType)Int(logs.GetProperty("items")[0], "type"),
            Int(logs.GetProperty("items")[0], "sessionsDelta"), Int(logs.GetProperty("items")[0], "balanceAfterSessions")));

        // Approval is on by default: a direct change is refused, a request waits for its ticket.
        Assert.Equal("RenraTia:Education:ManualAdjustApprovalRequired", Code(await school.Admin.PostJsonAsync("/api/app/consumption/adjust",
            new { enrollmentId = firstEnrollment, sessionsDelta = 2 }, HttpStatusCode.Forbidden)));
        // With approval on, the change goes in as a request instead of being applied directly.
        var request = await school.Admin.PostJsonAsync("/api/app/consumption/submit-adjust-request",
            new { enrollmentId = firstEnrollment, sessionsDelta = 2, remark = "补赠" });
        // The request number begins with "JTA". The response also carries a host review ticket
        // number used below.
        Assert.StartsWith("JTA", request.GetProperty("requestNo").GetString());
        // The host approves the school's ticket; the change is applied in the school's database.
        var host = await fixture.LoginAsync();
        // The host finds the school's ticket by filtering the review list with the ticket number
        // and takes the first hit.
        var ticket = (await host.GetJsonAsync($"/api/app/review/get-list?filterText={request.GetProperty("reviewTicketNo").GetString()}")).GetProperty("items")[0];
        await host.PostJsonAsync($"/api/app/review/{Id(ticket)}/approve", new { remark = "同意" });
        // Approval applies the +2 in the school's database: 9 + 2 = 11.
        Assert.Equal(11, await RemainingAsync(school, firstEnrollment));
        var requests = await school.Admin.GetJsonAsync($"/api/app/consumption/get-adjust-request-list?enrollmentId={firstEnrollment}");
        Assert.Equal(ConsumptionAdjustStatus.Approved, (ConsumptionAdjustStatus)Int(requests.GetProperty("items")[0], "status"));
        // Another admin, whose data scope (their own rows) holds none of these students, is not shown their requests.
        await school.Admin.PostJsonAsync("/api/identity/users",
            new { userName = "clerk", email = "clerk@test.local", password = RenraTiaTestFixture.AdminPassword, roleNames = new[] { "admin" } });
        // A second admin account in the same school; only the data scope differs from the first
        // admin.
        var clerk = await fixture.LoginAsync("clerk", RenraTiaTestFixture.AdminPassword, school.Name);
        // The clerk's data scope covers only its own rows, so the first admin's request is hidden
        // and the count is 0.
        Assert.Equal(0, Int(await clerk.GetJsonAsync($"/api/app/consumption/get-adjust-request-list?enrollmentId={firstEnrollment}"), "totalCount"));

        // The settings are read back and sent again as a dictionary, so every other field keeps
        // its stored value and only the changed keys differ.
        var settings = await school.Admin.GetJsonAsync("/api/app/consumption/get-settings");
        var form = JsonSerializer.Deserialize<Dictionary<string, object?>>(settings.GetRawText())!;
        // Turning approval off enables direct adjustment and disables the request path, as the
        // next steps check.
        form["manualAdjustRequiresApproval"] = false;
        await school.Admin.PostJsonAsync("/api/app/consumption/save-settings", form);
        Assert.False((await school.Admin.GetJsonAsync("/api/app/consumption/get-settings")).GetProperty("manualAdjustRequiresApproval").GetBoolean());
        // A direct −1 on the second enrollment: 9 − 1 = 8.
        var adjusted = await school.Admin.PostJsonAsync("/api/app/consumption/adjust", new { enrollmentId = secondEnrollment, sessionsDelta = -1 });
        Assert.Equal(8, Int(adjusted, "balanceAfterSessions"));
        // An adjustment may change sessions or amount, not both at once.
        Assert.Equal("RenraTia:Education:AdjustOneDimensionOnly", Code(await school.Admin.PostJsonAsync("/api/app/consumption/adjust",
            new { enrollmentId = secondEnrollment, sessionsDelta = 1, amountDelta = 10 }, HttpStatusCode.Forbidden)));
        // With approval off, asking for a request is refused.
        Assert.Equal("RenraTia:Education:AdjustApprovalDisabled", Code(await school.Admin.PostJsonAsync("/api/app/consumption/submit-adjust-request",
            new { enrollmentId = secondEnrollment, sessionsDelta = 1 }, HttpStatusCode.Forbidden)));
        // A unit of 1 minute is rejected on save. The refused save leaves the stored settings as
        // they were after the previous save.
        form["unitMinutes"] = 1;
        Assert.Equal("RenraTia:Education:InvalidConsumptionUnitMinutes", Code(await school.Admin.PostJsonAsync("/api/app/consumption/save-settings", form, HttpStatusCode.Forbidden)));

        // The week's summary counts the attendance and both adjustments (sessions taken: 1 + 1 - 2 + 1).
        var summary = await school.Admin.GetJsonAsync("/api/app/education-dashboard/get-summary");
        // Four logs this week (two attendance charges, the approved +2 and the direct −1),
        // sessions taken 1 + 1 − 2 + 1 = 1, one lesson this week and it is completed, two active
        // students, one open class.
        Assert.Equal((4, 1, 1, 1, 2, 1), (Int(summary, "weekConsumptionCount"), Int(summary, "weekConsumedSessions"), Int(summary, "weekLessonTotal"),
            Int(summary, "weekLessonCompleted"), Int(summary, "activeStudentCount"), Int(summary, "openClassCount")));
        // The daily trend holds 7 points, one per day of the week.
        Assert.Equal(7, summary.GetProperty("dailyTrend").GetArrayLength());
    }

    /// <summary>
    /// Exercises the rules object directly, with no HTTP or database. Each Evaluate call takes the
    /// status, the lesson minutes, the billing type and the unit price.
    /// </summary>
    [Fact]
    public void Consumption_rules_charge_by_status_unit_and_billing()
    {
        // Under the defaults set here, absence is charged and the deduction unit is whole
        // sessions.
        var rules = new ConsumptionRules { UnitMinutes = 45 };
        // Default absence still consumes 1 session. A Package course records no amount.
        Assert.Equal(new ConsumptionDecision(1, 0m, true), rules.Evaluate(AttendanceStatus.Absent, 90, CourseBillingType.Package, 100));
        // A makeup lesson consumes nothing, even on a per-session course.
        Assert.Equal(new ConsumptionDecision(0, 0m, false), rules.Evaluate(AttendanceStatus.Makeup, 90, CourseBillingType.Session, 100));
        rules.DeductUnit = ConsumptionDeductUnitKind.Minutes;
        rules.Absence = AbsencePolicyKind.NoConsume;
        // With NoConsume, an absence costs nothing.
        Assert.Equal(new ConsumptionDecision(0, 0m, false), rules.Evaluate(AttendanceStatus.Absent, 90, CourseBillingType.Session, 100));
        // With minute units, 100 minutes over 45-minute units counts as 3 units. A Recharge course
        // is charged only in money: 3 × 100 = 300 and 0 sessions.
        Assert.Equal(new ConsumptionDecision(0, 300m, true), rules.Evaluate(AttendanceStatus.Late, 100, CourseBillingType.Recharge, 100));
        // With minute units, 90 minutes over 45 gives 2 units. A Mixed course is charged on both
        // balances: 2 sessions and 2 × 100 = 200.
        Assert.Equal(new ConsumptionDecision(2, 200m, true), rules.Evaluate(AttendanceStatus.Attended, 90, CourseBillingType.Mixed, 100));
    }

    /// <summary>
    /// Sets up a two-step leave chain, takes a leave through both steps, then checks rejection,
    /// update, cancellation and the range limit.
    /// </summary>
    [Fact]
    public async Task A_leave_passes_a_two_step_chain_each_step_signed_by_its_role()
    {
        var school = await SchoolAsync();
        var (student, _) = await StudentAsync(school, "丙");
        // A "teacher" role holding the leave permissions is created so the first step can be
        // signed by a non-admin user.
        await school.Admin.PostJsonAsync("/api/identity/roles", new { name = "teacher" });
        await school.Admin.PutJsonAsync("/api/permission-management/roles/teacher/permissions", new[] { "RenraTia.StudentLeaves", "RenraTia.StudentLeaves.Manage" });
        await school.Admin.PostJsonAsync("/api/identity/users", new { userName = "t1", email = "t1@test.local", password = RenraTiaTestFixture.AdminPassword, roleNames = new[] { "teacher" } });
        var teacher = await fixture.LoginAsync("t1", RenraTiaTestFixture.AdminPassword, school.Name);
        // The chain needs the teacher role first and the principal role second. Saving it returns
        // the steps that take effect and the roles that can be chosen.
        var chain = await school.Admin.PostJsonAsync("/api/app/leave-approval-chain/save", new
        {
            isEnabled = true,
            steps = new[] { new { name = "班主任", roleName = "teacher", isEnabled = true }, new { name = "校长", roleName = "principal", isEnabled = true } }
        });
        Assert.Equal(["班主任", "校长"], chain.GetProperty("effectiveStepNames").EnumerateArray().Select(x => x.GetString()));
        Assert.Contains("teacher", chain.GetProperty("availableRoles").EnumerateArray().Select(x => x.GetString()));

        // From 18:00 tomorrow to 09:00 the day after touches two calendar days, so the leave
        // counts 2 days and 2 steps.
        var leave = await teacher.PostJsonAsync("/api/app/student-leave/create",
            new { studentId = student, classId = school.ClassId, fromDate = Today.AddDays(1).AddHours(18), toDate = Today.AddDays(2).AddHours(9), reason = "发烧" });
        Assert.Equal((2, 2), (Int(leave, "totalSteps"), Int(leave, "days")));
        var url = $"/api/app/student-leave/{Id(leave)}";
        // The teacher signs step one. The leave stays Pending and moves to step index 1, the
        // principal.
        var advanced = await teacher.PostJsonAsync(url + "/approve?remark=同意");
        Assert.Equal((1, "校长", (int)StudentLeaveStatus.Pending), (Int(advanced, "currentStepIndex"), advanced.GetProperty("currentStepName").GetString(), Int(advanced, "status")));
        // The teacher is refused at step two, which needs the principal role.
        Assert.Equal("RenraTia:Education:LeaveApprovalRoleRequired", Code(await teacher.PostJsonAsync(url + "/approve", null, HttpStatusCode.Forbidden)));
        // The first step still records its step name after it has been signed.
        Assert.Equal("班主任", (await school.Admin.GetJsonAsync(url + "/get")).GetProperty("steps")[0].GetProperty("stepName").GetString());
        // The school admin signs the second step, which completes the chain.
        var approved = await school.Admin.PostJsonAsync(url + "/approve");
        Assert.Equal((int)StudentLeaveStatus.Approved, Int(approved, "status"));
        Assert.Equal([LeaveApprovalStepStatus.Approved, LeaveApprovalStepStatus.Approved],
            approved.GetProperty("steps").EnumerateArray().Select(s => (LeaveApprovalStepStatus)Int(s, "status")));
        // An approved leave can no longer be cancelled.
        Assert.Equal("RenraTia:Education:LeaveNotPending", Code(await teacher.PostJsonAsync(url + "/cancel", null, HttpStatusCode.Forbidden)));

        // A rejection needs a reason; a cancelled leave skips the steps left.
        var second = Id(await teacher.PostJsonAsync("/api/app/student-leave/create",
            new { studentId = student, classId = school.ClassId, fromDate = Today, toDate = Today, reason = "事假" }));
        // Rejecting without a reason is refused.
        Assert.Equal("RenraTia:Education:LeaveRejectReasonRequired", Code(await teacher.PostJsonAsync($"/api/app/student-leave/{second}/reject", null, HttpStatusCode.Forbidden)));
        // Widening the range to two days after today counts 3 days, both ends included.
        var updated = await teacher.PutJsonAsync($"/api/app/student-leave/{second}/update",
            new { studentId = student, classId = school.ClassId, fromDate = Today, toDate = Today.AddDays(2), reason = "事假" });
        Assert.Equal(3, Int(updated, "days"));
        // Cancelling marks every step Skipped, since none of this leave's steps had been signed.
        var cancelled = await teacher.PostJsonAsync($"/api/app/student-leave/{second}/cancel");
        Assert.All(cancelled.GetProperty("steps").EnumerateArray(), s => Assert.Equal((int)LeaveApprovalStepStatus.Skipped, Int(s, "status")));
        // A 90-day range is refused as too long.
        Assert.Equal("RenraTia:Education:LeaveRangeTooLong", Code(await teacher.PostJsonAsync("/api/app/student-leave/create",
            new { studentId = student, classId = school.ClassId, fromDate = Today, toDate = Today.AddDays(90), reason = "长假" }, HttpStatusCode.Forbidden)));
        // Only the first leave is Approved. The second was cancelled and the long one was never
        // created.
        var approvedLeaves = await school.Admin.GetJsonAsync($"/api/app/student-leave/get-list?studentId={student}&status={(int)StudentLeaveStatus.Approved}");
        Assert.Equal(1, Int(approvedLeaves, "totalCount"));
    }

    /// <summary>
    /// Covers an AI-drafted review, a review texted to the guardian, a parent binding the child,
    /// and what the parent portal then shows and allows.
    /// </summary>
    [Fact]
    public async Task A_review_drafted_by_ai_reaches_the_guardian_who_binds_the_child_and_sees_it_in_the_portal()
    {
        var host = await fixture.LoginAsync();
        // The host's AI provider points at the same local service as StandIn. The model name sent
        // here comes back in the draft.
        await host.PostJsonAsync("/api/app/ai-settings/save", new
        {
            provider = "custom", isEnabled = true, baseUrl = "http://localhost:5199/v1", apiKey = "sk-renratia-stand-in", model = "stand-in-chat", temperature = 1, timeoutSeconds = 30
        });
        var school = await SchoolAsync();
        var (student, enrollment) = await StudentAsync(school, "小丁");
        var phone = NewPhone();
        var guardian = await GuardianAsync(school, student, phone);
        // Two lessons: today's, which gets attendance, and one a week later, which stays pending.
        var lessons = await LessonsAsync(school, Today, Today.AddDays(7));
        await AttendAsync(school, lessons[0], (student, AttendanceStatus.Attended));

        // The draft is built from the student, the rating and the notes. The assertions below find
        // the student's name and the notes in the drafted text.
        var draft = await school.Admin.PostJsonAsync("/api/app/lesson-review/generate-draft",
            new { lessonId = lessons[0], studentId = student, rating = 5, notes = "计算题全对" });
        Assert.Contains("小丁", draft.GetProperty("content").GetString());
        Assert.Contains("计算题全对", draft.GetProperty("content").GetString());
        Assert.Equal("stand-in-chat", draft.GetProperty("model").GetString());
        // The host's global AI setting is set back to null once the draft has been checked.
        // Nothing later in this test calls the AI.
        await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<ISettingManager>().SetGlobalAsync(AiSettingsStore.SettingName, null));
        // A review is refused for next week's lesson, which has no attendance and is not
        // completed.
        Assert.Equal("RenraTia:Education:ReviewLessonNotCompleted", Code(await school.Admin.PostJsonAsync("/api/app/lesson-review/create",
            new { lessonId = lessons[1], studentId = student, rating = 5, content = "好" }, HttpStatusCode.Forbidden)));
        // The content has spaces around it. The text the guardian receives below shows it trimmed.
        var review = await school.Admin.PostJsonAsync("/api/app/lesson-review/create",
            new { lessonId = lessons[0], studentId = student, rating = 5, content = "  计算又快又准，继续保持。 ", notifyGuardian = true });
        Assert.True(review.GetProperty("guardianNotified").GetBoolean());
        // The guardian's text names the student, the class, the lesson number from the response
        // and the rating, followed by the trimmed content.
        Assert.Equal($"小丁 在「数学一班」第 {review.GetProperty("lessonNo").GetString()} 次课获得 5 星点评：计算又快又准，继续保持。",
            (await SmsToAsync(phone))!.Value.GetProperty("content").GetString());
        // The lesson's review workspace lists the student with the review just saved.
        var workspace = await school.Admin.GetJsonAsync($"/api/app/lesson-review/get-workspace?lessonId={lessons[0]}");
        Assert.Equal(Id(review), Id(workspace.GetProperty("roster")[0].GetProperty("review")));
        // After the rating is changed to 4, the guardian can be notified again and the review
        // stays marked as notified.
        await school.Admin.PutJsonAsync($"/api/app/lesson-review/{Id(review)}/update", new { rating = 4, content = "计算又快又准，继续保持。" });
        Assert.True((await school.Admin.PostJsonAsync($"/api/app/lesson-review/{Id(review)}/notify-guardian")).GetProperty("guardianNotified").GetBoolean());
        var listed = (await school.Admin.GetJsonAsync($"/api/app/lesson-review/get-list?studentId={student}")).GetProperty("items")[0];
        Assert.Equal((4, true), (Int(listed, "rating"), listed.GetProperty("guardianNotified").GetBoolean()));

        // The guardian signs up, binds the child by the code, and sees lessons, reviews and orders.
        await school.Admin.PostJsonAsync("/api/identity/users", new { userName = "parent", email = "parent@test.local", password = RenraTiaTestFixture.AdminPassword });
        var parent = await fixture.LoginAsync("parent", RenraTiaTestFixture.AdminPassword, school.Name);
        // Before binding, the parent sees no students.
        Assert.Empty((await parent.GetJsonAsync("/api/app/my-portal/get-my-students")).EnumerateArray());
        // An unknown bind code is refused.
        Assert.Equal("RenraTia:Portal:BindCodeInvalid", Code(await parent.PostJsonAsync("/api/app/my-portal/bind", new { bindCode = "WRONG123" }, HttpStatusCode.Forbidden)));
        // Binding with the guardian's bindCode links the child and returns the parent's students.
        var children = await parent.PostJsonAsync("/api/app/my-portal/bind", new { bindCode = guardian.GetProperty("bindCode").GetString() });
        Assert.Equal("小丁", children[0].GetProperty("studentName").GetString());
        // Both of the class's lessons show in the parent's lessons.
        Assert.Equal(2, (await parent.GetJsonAsync("/api/app/my-portal/get-my-lessons")).GetArrayLength());
        var myReview = (await parent.GetJsonAsync($"/api/app/my-portal/get-my-reviews?studentId={student}"))[0];
        Assert.Equal("计算又快又准，继续保持。", myReview.GetProperty("content").GetString());
        var orders = await parent.GetJsonAsync("/api/app/my-portal/get-my-orders");
        // The enrollment's counter order shows as the class name times 10 sessions, already Paid.
        Assert.Equal(("数学一班 × 10 课次", (int)EnrollmentOrderStatus.Paid), (orders[0].GetProperty("summary").GetString(), Int(orders[0], "status")));
        var detail = await parent.GetJsonAsync($"/api/app/my-portal/get-my-order-detail?orderId={Id(orders[0])}");
        // 10 sessions × 100 = 1000 paid.
        Assert.Equal(1000m, detail.GetProperty("paidAmount").GetDecimal());
        // A student id the parent is not bound to is refused.
        Assert.Equal("RenraTia:Portal:NotMyStudent", Code(await parent.GetJsonAsync($"/api/app/my-portal/get-my-reviews?studentId={Guid.NewGuid()}", HttpStatusCode.Forbidden)));

        // A leave asked and withdrawn, an unpaid order paid online, a refund asked for review.
        var leave = await parent.PostJsonAsync("/api/app/my-portal/submit-leave", new { studentId = student, classId = school.ClassId, fromDate = Today, toDate = Today, reason = "看病" });
        Assert.True((await parent.GetJsonAsync("/api/app/my-portal/get-my-leaves"))[0].GetProperty("submittedByMe").GetBoolean());
        Assert.Equal((int)StudentLeaveStatus.Cancelled, Int(await parent.PostJsonAsync($"/api/app/my-portal/cancel-leave?leaveId={leave.GetProperty("leaveId").GetGuid()}"), "status"));
        // A second class and an unpaid order of 5 sessions for 500 give the parent something to
        // pay online.
        var otherClass = await ClassAsync(school.Admin, school.CourseId, school.AdminId, "数学二班");
        var unpaid = await school.Admin.PostJsonAsync("/api/app/enrollment-order/create",
            new { studentId = student, items = new[] { new { classId = otherClass, sessions = 5, amount = 500 } } });
        // Scene 0 payment: the amount due is the order's 500, and a code URL is returned for
        // paying.
        var payment = await parent.PostJsonAsync($"/api/app/my-portal/create-my-order-payment?orderId={Id(unpaid)}&scene=0");
        Assert.Equal(500m, payment.GetProperty("dueAmount").GetDecimal());
        Assert.NotNull(payment.GetProperty("codeUrl").GetString());
        // The paid order quotes its full 1000 as refundable.
        var quote = await parent.GetJsonAsync($"/api/app/my-portal/get-my-refundable-order?orderId={Id(orders[0])}");
        Assert.Equal(1000m, quote.GetProperty("refundableAmount").GetDecimal());
        // A partial refund of 100 and 1 session goes into review instead of being paid out
        // straight away.
        var refund = await parent.PostJsonAsync($"/api/app/my-portal/create-my-refund?orderId={Id(orders[0])}",
            new { mode = EnrollmentRefundMode.Partial, amount = 100, sessions = 1, reason = "搬家" });
        Assert.Equal(EnrollmentRefundStatus.PendingReview, (EnrollmentRefundStatus)Int(refund, "status"));
        Assert.NotNull(refund.GetProperty("reviewTicketNo").GetString());
    }

    /// <summary>
    /// Builds one attended lesson, one pending lesson and a renewal, then checks the teacher pay,
    /// class fill, renewal reports, the teacher portal and the three exports against them.
    /// </summary>
    [Fact]
    public async Task Teacher_pay_class_fill_and_renewal_add_up_to_the_lessons_and_enrollments()
    {
        var school = await SchoolAsync();
        // 戊's enrollment ended yesterday. It is the one the renewal report counts as expired.
        var (first, _) = await StudentAsync(school, "戊", validTo: Today.AddDays(-1));
        var (second, _) = await StudentAsync(school, "己");
        // Lessons today and yesterday. lessons[0] is today's and is the only one that gets
        // attendance.
        var lessons = await LessonsAsync(school, Today, Today.AddDays(-1));
        // One attendee and one absence. Pay counts only the attendee.
        await AttendAsync(school, lessons[0], (first, AttendanceStatus.Attended), (second, AttendanceStatus.Absent));
        // The student whose enrollment ended yesterday renews in another class.
        await StudentAsync(school, "庚", classId: await ClassAsync(school.Admin, school.CourseId, school.AdminId, "数学二班"));
        // 戊 enrolls again in class three, for 5 sessions at 500. This is the renewal and its
        // amount.
        await school.Admin.PostJsonAsync($"/api/app/enrollment/enroll?classId={await ClassAsync(school.Admin, school.CourseId, school.AdminId, "数学三班")}&studentId={first}",
            new { purchasedSessions = 5, purchasedAmount = 500 });

        // A general per-person rate of 50 and a course-specific hourly rate of 200, both effective
        // from 30 days ago.
        await school.Admin.PostJsonAsync("/api/app/teacher-pay-rate/create", new { teacherId = school.AdminId, rateType = TeacherPayRateType.PerPerson, amount = 50, effectiveFrom = Today.AddDays(-30) });
        var courseRate = await school.Admin.PostJsonAsync("/api/app/teacher-pay-rate/create",
            new { teacherId = school.AdminId, courseId = school.CourseId, rateType = TeacherPayRateType.PerHour, amount = 200, effectiveFrom = Today.AddDays(-30) });
        Assert.Equal("数学", courseRate.GetProperty("courseName").GetString());
        // The effective rate asked for by teacher and date alone is the general per-person one.
        var effective = await school.Admin.GetJsonAsync($"/api/app/teacher-pay-rate/get-effective?teacherId={school.AdminId}&onDate={Today:yyyy-MM-dd}");
        Assert.Equal(TeacherPayRateType.PerPerson, (TeacherPayRateType)Int(effective, "rateType"));
        // The general rate is updated to 60 and then deleted, so only the course rate of 200 is
        // left for the reports.
        await school.Admin.PutJsonAsync($"/api/app/teacher-pay-rate/{Id(effective)}/update",
            new { teacherId = school.AdminId, rateType = TeacherPayRateType.PerPerson, amount = 60, effectiveFrom = Today.AddDays(-30) });
        Assert.Equal(60m, (await school.Admin.GetJsonAsync($"/api/app/teacher-pay-rate/{Id(effective)}/get")).GetProperty("amount").GetDecimal());
        await school.Admin.DeleteJsonAsync($"/api/app/teacher-pay-rate/{Id(effective)}/delete");
        // One rate remains, the course-specific one.
        Assert.Equal(1, Int(await school.Admin.GetJsonAsync($"/api/app/teacher-pay-rate/get-list?teacherId={school.AdminId}&maxResultCount=10"), "totalCount"));

        // Only the lesson whose attendance was taken is paid (1.5 hours at 200), not yesterday's pending one.
        var range = $"startDate={Today.AddDays(-7):yyyy-MM-dd}&endDate={Today:yyyy-MM-dd}";
        // One lesson of 09:00–10:30 is 1.5 hours, at 200 an hour gives 300, with one attendee and
        // no lesson lacking a rate.
        var pay = await school.Admin.GetJsonAsync($"/api/app/education-report/get-teacher-pay?{range}");
        Assert.Equal((1, 1.5m, 1, 300m, 0), (Int(pay, "lessonCount"), pay.GetProperty("totalHours").GetDecimal(), Int(pay, "attendeeCount"),
            pay.GetProperty("totalAmount").GetDecimal(), Int(pay, "unpricedLessonCount")));
        var detail = await school.Admin.GetJsonAsync($"/api/app/education-report/get-teacher-pay-detail?teacherId={school.AdminId}&{range}");
        // The detail holds a single row: today's lesson with 1 attendee and 300.
        Assert.Equal([(lessons[0], 1, 300m)], detail.EnumerateArray().Select(x => (x.GetProperty("lessonId").GetGuid(), Int(x, "attendeeCount"), x.GetProperty("amount").GetDecimal())));

        // Capacity 5 in each of three classes; enrolled at the end of today: 己 in class one, one each in two and three.
        var fill = await school.Admin.GetJsonAsync($"/api/app/education-report/get-class-fill?{range}");
        // 3 classes × 5 = 15 capacity and 3 enrolled, so 3 / 15 gives 20.
        Assert.Equal((3, 15, 3, 20m), (Int(fill, "classCount"), Int(fill, "capacityTotal"), Int(fill, "enrolledTotal"), fill.GetProperty("fillRate").GetDecimal()));
        var renewal = await school.Admin.GetJsonAsync($"/api/app/education-report/get-renewal?{range}");
        // One expired enrollment (戊), renewed by one student, gives a rate of 100 and an amount of
        // 500.
        Assert.Equal((1, 1, 100m, 500m), (Int(renewal, "expiredEnrollmentCount"), Int(renewal, "renewedStudentCount"),
            renewal.GetProperty("renewalRate").GetDecimal(), renewal.GetProperty("renewalAmount").GetDecimal()));

        // The teacher's own portal over the same lessons, and the three exports.
        var overview = await school.Admin.GetJsonAsync("/api/app/teacher-portal/get-overview");
        // Three classes taught by the admin. The count of 4 matches the four enrollments, with 戊
        // counted in class one and in class three.
        Assert.Equal((3, 4), (overview.GetProperty("classes").GetArrayLength(), Int(overview, "studentCount")));
        var mine = await school.Admin.GetJsonAsync($"/api/app/teacher-portal/get-my-lessons?from={Today.AddDays(-1):yyyy-MM-dd}&to={Today:yyyy-MM-dd}");
        // Today's lesson is Completed with 1 attended. Yesterday's is still Scheduled with 0.
        Assert.Equal([(1, LessonStatus.Completed), (0, LessonStatus.Scheduled)], mine.EnumerateArray().Select(x => (Int(x, "attendedCount"), (LessonStatus)Int(x, "status"))));
        // The admin has no filed teacher profile.
        Assert.False((await school.Admin.GetJsonAsync("/api/app/teacher-portal/get-my-profile")).GetProperty("isFiled").GetBoolean());
        // Each export should contain a known fragment. The teacher-pay total row repeats the
        // report's 1 lesson, 1.5 hours, 1 attendee and 300.
        foreach (var (key, expected) in new Dictionary<string, string> { ["education-teacher-pay"] = "合计,1,1.5,1,300", ["education-class-fill"] = "数学二班", ["education-renewal"] = "数学一班" })
        {
            // The export job is created and then processed by running the worker once in this
            // process. The download is read only after that run.
            var job = Id(await school.Admin.PostJsonAsync("/api/app/export/create", new { providerKey = key, format = ExportFileFormat.Csv, startTime = Today.AddDays(-7) }));
            await fixture.Services.GetRequiredService<ExportJobWorker>().DoWorkInScopeAsync();
            Assert.Contains(expected, await school.Admin.GetStringAsync($"/api/app/export/{job}/get-download"));
        }
    }

    /// <summary>
    /// Exercises the matcher on plain inputs with a grace of 2 days after the expiry date.
    /// </summary>
    [Fact]
    public void Renewal_counts_new_paid_orders_within_the_grace_days_that_do_not_come_from_the_expired_enrollment()
    {
        // The expiry falls at 15:00, so the grace window is measured from the expiry date, not the
        // exact time.
        var (student, enrollment, expiry) = (Guid.NewGuid(), Guid.NewGuid(), new DateTime(2025, 3, 10, 15, 0, 0));
        var expired = new[] { new RenewalEnrollmentInput(enrollment, student, Guid.NewGuid(), "A", expiry) };
        // Each order is for the same student at 300. Its sources list the enrollments the order
        // came from.
        RenewalOrderInput Order(DateTime time, params Guid[] sources) => new(Guid.NewGuid(), student, time, 300, sources);

        // None of these counts: one order is an hour before expiry, one is at the start of the
        // third day after the expiry date, and one is sourced from the expired enrollment itself.
        Assert.Empty(RenewalMatcher.Match(expired, [Order(expiry.AddHours(-1)), Order(expiry.Date.AddDays(3)), Order(expiry.AddHours(1), enrollment)], 2).RenewedStudents);
        // 23:00 on the second day after the expiry date still falls inside the grace, as does an
        // order an hour after expiry.
        var matched = RenewalMatcher.Match(expired, [Order(expiry.Date.AddDays(2).AddHours(23)), Order(expiry.AddHours(1))], 2);
        Assert.Equal([student], matched.RenewedStudents);
        // Both matching orders are counted: 2 × 300 = 600.
        Assert.Equal(600m, matched.MatchedOrders.Values.Sum());
    }

    /// <summary>
    /// Runs the balance alert job once by hand and once through the worker, checking the guardian's
    /// text and the expiry clearing each time.
    /// </summary>
    [Fact]
    public async Task The_balance_alert_job_messages_guardians_of_low_balances_and_clears_expired_ones_by_policy()
    {
        var school = await SchoolAsync();
        // Two sessions sits below the reminder line of 3 that appears in the text.
        var (low, _) = await StudentAsync(school, "小红", sessions: 2);
        var phone = NewPhone();
        await GuardianAsync(school, low, phone);
        // 小蓝's enrollment ended yesterday and still holds its 10 sessions.
        var (_, expired) = await StudentAsync(school, "小蓝", validTo: Today.AddDays(-1));
        var settings = JsonSerializer.Deserialize<Dictionary<string, object?>>((await school.Admin.GetJsonAsync("/api/app/consumption/get-settings")).GetRawText())!;
        // ForceZero makes the job clear the balance of an expired enrollment.
        settings["expiryPolicy"] = ExpiryPolicyKind.ForceZero;
        await school.Admin.PostJsonAsync("/api/app/consumption/save-settings", settings);

        var host = await fixture.LoginAsync();
        // The job runs daily at 08:00 by its cron expression. run-now triggers it without waiting
        // for that time.
        var job = Id(await host.PostJsonAsync("/api/app/scheduled-jobs/create", new { name = "余额预警", jobKey = "education-balance-alert", cronExpression = "0 8 * * *", isEnabled = true }));
        // run-now returns a text that contains 催费.
        Assert.Contains("催费", (await host.PostJsonAsync($"/api/app/scheduled-jobs/{job}/run-now")).GetString());
        // The text names the student, the class, the balance of 2 and the line of 3.
        Assert.Equal("小红 在「数学一班」的剩余课时为 2 节，已低于提醒线 3 节，请及时续费。", (await SmsToAsync(phone))!.Value.GetProperty("content").GetString());
        // The expired balance is cleared to 0, logged as an ExpiryClear of −10.
        Assert.Equal(0, await RemainingAsync(school, expired));
        var log = (await school.Admin.GetJsonAsync($"/api/app/consumption/get-log-list?enrollmentId={expired}")).GetProperty("items")[0];
        Assert.Equal((ConsumptionLogType.ExpiryClear, -10), ((ConsumptionLogType)Int(log, "type"), Int(log, "sessionsDelta")));

        // From the worker: the alert goes out again, the cleared balance is left alone.
        var before = (await StandIn.GetFromJsonAsync<JsonElement>("/received/sms")).EnumerateArray().Count(x => x.GetProperty("item").GetProperty("phone").GetString() == phone);
        // Moving NextRunTime a minute into the past makes the job due when the worker runs.
        await fixture.WithUnitOfWorkAsync(async sp =>
            (await sp.GetRequiredService<IRepository<ScheduledJob, Guid>>().GetAsync(job)).NextRunTime = DateTime.Now.AddMinutes(-1));
        await fixture.Services.GetRequiredService<ScheduledJobWorker>().DoWorkInScopeAsync();
        // The low balance is alerted again, exactly one more text.
        Assert.Equal(before + 1, (await StandIn.GetFromJsonAsync<JsonElement>("/received/sms")).EnumerateArray().Count(x => x.GetProperty("item").GetProperty("phone").GetString() == phone));
        // The clear is not repeated: the expired enrollment still has a single log.
        Assert.Equal(1, Int(await school.Admin.GetJsonAsync($"/api/app/consumption/get-log-list?enrollmentId={expired}"), "totalCount"));
    }
}
