/*
 * Notices (publish to a user, the user's inbox and unread count, targeting, stats, draft cleanup)
 * and numbering rules (preview before and after saving a rule, numbers issued by the service).
 */
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Platform.Numbering;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.Platform;

[Collection(RenraTiaCollection.Name)]
public class NoticesAndNumberingTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task A_published_notice_reaches_its_user_and_reading_it_lowers_the_unread_count()
    {
        var admin = await fixture.LoginAsync();
        // The new user gets the fixture's admin password; the login below passes only the user
        // name.
        var created = await admin.PostJsonAsync("/api/identity/users", new { userName = "reader", email = "reader@test.local", password = RenraTiaTestFixture.AdminPassword });
        var userId = created.GetProperty("id").GetGuid();
        var reader = await fixture.LoginAsync("reader");
        // The unread count is taken as a baseline because notices published by other tests in the
        // shared collection may also reach this user.
        var before = (await reader.GetJsonAsync("/api/app/notices/get-unread-count")).GetInt32();

        // Target type 1 with a target user id addresses this single user; the notice stays a draft
        // until published.
        var notice = await admin.PostJsonAsync("/api/app/notices/create", new { title = "停电通知", content = "周六停电", type = 0, targetType = 1, targetUserId = userId });
        var id = notice.GetProperty("id").GetGuid();
        // Targeted by the key "finance", which the reader does not match, so publishing it leaves
        // the reader's unread count unchanged.
        var forRole = await admin.PostJsonAsync("/api/app/notices/create", new { title = "仅财务", content = "x", type = 0, targetType = 2, targetKey = "finance" });
        await admin.PostJsonAsync($"/api/app/notices/{forRole.GetProperty("id").GetGuid()}/publish");
        Assert.Equal(before, (await reader.GetJsonAsync("/api/app/notices/get-unread-count")).GetInt32());

        await admin.PostJsonAsync($"/api/app/notices/{id}/publish");
        Assert.Equal(before + 1, (await reader.GetJsonAsync("/api/app/notices/get-unread-count")).GetInt32());
        var mine = await reader.GetJsonAsync("/api/app/notices/get-my?onlyUnread=true");
        Assert.Contains(mine.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "停电通知");
        Assert.DoesNotContain(mine.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "仅财务");

        // Marked read twice: the count drops by one, not two, so a repeated mark-read changes
        // nothing.
        await reader.PostJsonAsync($"/api/app/notices/{id}/mark-read");
        await reader.PostJsonAsync($"/api/app/notices/{id}/mark-read");
        Assert.Equal(before, (await reader.GetJsonAsync("/api/app/notices/get-unread-count")).GetInt32());

        var stats = await admin.GetJsonAsync($"/api/app/notices/{id}/get-stats");
        // One target user who has read it gives a read count of 1 and a read rate of 1 / 1 = 1.0.
        Assert.Equal(1, stats.GetProperty("readCount").GetInt32());
        Assert.Equal(1.0, stats.GetProperty("readRate").GetDouble());
        var readers = await admin.GetJsonAsync($"/api/app/notices/{id}/get-readers");
        Assert.Equal("reader", readers.GetProperty("items")[0].GetProperty("userName").GetString());

        // Once revoked, the notice leaves the reader's inbox; the admin-only list is refused to
        // the reader with 403.
        await admin.PostJsonAsync($"/api/app/notices/{id}/revoke");
        var afterRevoke = await reader.GetJsonAsync("/api/app/notices/get-my");
        Assert.DoesNotContain(afterRevoke.GetProperty("items").EnumerateArray(), n => n.GetProperty("title").GetString() == "停电通知");
        await reader.GetJsonAsync("/api/app/notices/get-list", HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task Notice_cleanup_removes_only_old_drafts()
    {
        var admin = await fixture.LoginAsync();
        var oldDraft = (await admin.PostJsonAsync("/api/app/notices/create", new { title = "旧草稿", content = "x" })).GetProperty("id").GetGuid();
        // Type 1 and then published, so this one is old but not a draft.
        var oldPublished = (await admin.PostJsonAsync("/api/app/notices/create", new { title = "旧公告", content = "x", type = 1 })).GetProperty("id").GetGuid();
        var newDraft = (await admin.PostJsonAsync("/api/app/notices/create", new { title = "新草稿", content = "x" })).GetProperty("id").GetGuid();
        await admin.PostJsonAsync($"/api/app/notices/{oldPublished}/publish");
        // CreationTime is backdated 91 days inside a unit of work so the change is saved. The new
        // draft keeps its current time.
        await fixture.WithUnitOfWorkAsync(async sp =>
        {
            var repository = sp.GetRequiredService<IRepository<SysNotice, Guid>>();
            foreach (var id in new[] { oldDraft, oldPublished })
            {
                (await repository.GetAsync(id)).CreationTime = DateTime.Now.AddDays(-91);
            }
        });

        var job = await admin.PostJsonAsync("/api/app/scheduled-jobs/create",
            new { name = "清理草稿", jobKey = "notice-cleanup", cronExpression = "0 3 * * *", isEnabled = true });
        var result = await admin.PostJsonAsync($"/api/app/scheduled-jobs/{job.GetProperty("id").GetGuid()}/run-now");
        // Only the old draft is both old and unpublished, so the job reports one removal and the
        // other two notices remain.
        Assert.Equal("已清理 1 条草稿通知", result.GetString());
        await admin.GetJsonAsync($"/api/app/notices/{oldDraft}/get", HttpStatusCode.NotFound);
        await admin.GetJsonAsync($"/api/app/notices/{oldPublished}/get");
        await admin.GetJsonAsync($"/api/app/notices/{newDraft}/get");
    }

    [Fact]
    public async Task Preview_shows_the_next_numbers_before_and_after_a_rule_is_saved()
    {
        var admin = await fixture.LoginAsync();
        var today = DateTime.Now;
        // No rule is saved yet, so the preview uses the default: "CLS", the date as yyyyMMdd and a
        // 4-digit sequence.
        var before = await admin.PostJsonAsync("/api/app/numbering-rule/preview?bizCode=CourseClass");
        // The sequence is read by cutting off the prefix and date; other tests may already have
        // drawn numbers, so it need not be 1.
        var first = long.Parse(before.GetProperty("samples")[0].GetString()![$"CLS{today:yyyyMMdd}".Length..]);
        // Samples are consecutive: if the first sequence is 7, the third renders as 0009.
        Assert.Equal($"CLS{today:yyyyMMdd}{first + 2:0000}", before.GetProperty("samples")[2].GetString());

        // The saved rule uses prefix "BJ", a 3-digit sequence and a monthly period, so the
        // sequence starts at 001 under a yyyyMM period key.
        await admin.PostJsonAsync("/api/app/numbering-rule/save",
            new { rules = new[] { new { bizCode = "CourseClass", prefix = "BJ", sequenceLength = 3, period = (int)NumberingPeriod.Month, isEnabled = true } } });
        var after = await admin.PostJsonAsync("/api/app/numbering-rule/preview?bizCode=CourseClass");
        Assert.Equal($"BJ{today:yyyyMM}001", after.GetProperty("samples")[0].GetString());
        Assert.Equal(today.ToString("yyyyMM"), after.GetProperty("periodKey").GetString());

        // Issuing a number follows the rule over the caller's defaults, and the preview moves on.
        var issued = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<INumberingService>().NextAsync("CourseClass", "CLS"));
        // The caller passes "CLS" as its default prefix, yet the saved rule's "BJ" format and its
        // first sequence 001 are issued.
        Assert.Equal($"BJ{today:yyyyMM}001", issued);
        var next = await admin.PostJsonAsync("/api/app/numbering-rule/preview?bizCode=CourseClass");
        // The preview now starts at 002, so previewing does not consume numbers but issuing does.
        Assert.Equal($"BJ{today:yyyyMM}002", next.GetProperty("samples")[0].GetString());

        var list = await admin.GetJsonAsync("/api/app/numbering-rule/get-list");
        var rule = list.EnumerateArray().Single(r => r.GetProperty("bizCode").GetString() == "CourseClass");
        // The saved rule marks the business code as overridden, and its sample shows the next
        // number.
        Assert.True(rule.GetProperty("hasOverride").GetBoolean());
        Assert.Equal($"BJ{today:yyyyMM}002", rule.GetProperty("sample").GetString());

        var course = await admin.PostJsonAsync("/api/app/numbering-rule/preview?bizCode=Course");
        // Course numbers have an empty period key, so the sequence is not split by date; samples
        // are "CRS" plus four digits.
        Assert.Equal("", course.GetProperty("periodKey").GetString());
        Assert.Matches("^CRS\\d{4}$", course.GetProperty("samples")[0].GetString()); // courses made by other tests draw from it too
        // An unknown business code is refused with 403 and a message naming the code.
        var unknown = await admin.PostJsonAsync("/api/app/numbering-rule/preview?bizCode=Nope", expected: HttpStatusCode.Forbidden);
        Assert.Equal("未知的编号业务：Nope", unknown.GetProperty("error").GetProperty("message").GetString());
    }
}
