/*
 * Terms, courses, classes with their lessons and teachers over HTTP: a term activated, two
 * courses, a class opened with a teacher and its lessons scheduled, closing a class, and the
 * rules and error paths they rest on.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Identity;
using static RenraTia.TestHttp;

namespace RenraTia.Education;

/// <summary>
/// Drives the education endpoints over HTTP with the admin client from the shared collection
/// fixture, covering terms, courses, classes with their lessons, and teacher files. Each test takes
/// a random six-character tag from a new Guid and appends it to names and filters, so tests that
/// share one database neither collide nor see each other's rows. Each test is a sequence of steps
/// that depend on the state built by earlier ones. Where no endpoint serves the purpose, a test
/// goes to the repositories through fixture.WithUnitOfWorkAsync, either to seed a row or to read
/// back state the API does not return. Error paths pass the expected status to the HTTP helpers and
/// compare the returned error code or message.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class TeachingTests(RenraTiaTestFixture fixture)
{

    /// <summary>
    /// Resolves a user's id inside a unit of work by the normalized user name, which is why the
    /// name is upper-cased with the invariant culture first; the null-forgiving operator means an
    /// unknown user fails with a NullReferenceException rather than yielding an empty Guid.
    /// </summary>
    private Task<Guid> UserIdAsync(string userName) => fixture.WithUnitOfWorkAsync(async sp =>
        (await sp.GetRequiredService<IIdentityUserRepository>().FindByNormalizedUserNameAsync(userName.ToUpperInvariant()))!.Id);

    [Fact]
    public async Task A_term_is_activated_once_its_period_is_free_and_archived_terms_are_read_only()
    {
        var admin = await fixture.LoginAsync();
        // The tag keeps names unique across tests and runs, and the filterText queries further
        // down match only this test's rows.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var spring = Id(await admin.PostJsonAsync("/api/app/term/create", new { name = "春季" + tag, startDate = "2031-03-01", endDate = "2031-06-30" }));
        // Summer's name is padded with spaces, and the overlap message at 35 quotes it without
        // them, so term names are trimmed when stored. Summer's first day is also spring's last
        // day.
        var summer = Id(await admin.PostJsonAsync("/api/app/term/create", new { name = " 夏季" + tag + " ", startDate = "2031-06-30", endDate = "2031-08-31" }));
        // Same name as spring but a different period, so name uniqueness is checked on its own,
        // regardless of dates.
        Assert.Equal("RenraTia:TermNameDuplicated", Code(await admin.PostJsonAsync("/api/app/term/create",
            new { name = "春季" + tag, startDate = "2031-01-01", endDate = "2031-02-01" }, HttpStatusCode.Forbidden)));

        Assert.Equal((int)TermStatus.Active, (await admin.PostJsonAsync($"/api/app/term/{spring}/activate")).GetProperty("status").GetInt32());
        // Summer starts on the day spring ends, so the one shared day already counts as overlap
        // with the now active spring term; the request has no body.
        var overlap = await admin.PostJsonAsync($"/api/app/term/{summer}/activate", null, HttpStatusCode.Forbidden);
        Assert.Equal(("RenraTia:TermActiveOverlap", $"学期「夏季{tag}」与其他进行中的学期时间重叠，不能启用"), (Code(overlap), Message(overlap)));
        // Moving summer's start one day later removes the shared day, so the activation on the
        // next line runs as the success path.
        await admin.PutJsonAsync($"/api/app/term/{summer}/update", new { name = "夏季" + tag, startDate = "2031-07-01", endDate = "2031-08-31" });
        await admin.PostJsonAsync($"/api/app/term/{summer}/activate");

        // Sorting by startDate ascending fixes the order spring then summer, and a totalCount of 2
        // shows the duplicate refused at 30 left no row behind.
        var list = await admin.GetJsonAsync($"/api/app/term/get-list?filterText={tag}&sorting=startDate asc");
        Assert.Equal(["春季" + tag, "夏季" + tag], list.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString()));
        Assert.Equal(2, list.GetProperty("totalCount").GetInt32());
        Assert.Contains((await admin.GetJsonAsync("/api/app/term/get-lookup")).EnumerateArray(), x => Id(x) == spring);

        // Once archived, the term refuses update and activation with the read-only code, and
        // delete with its own code; autumn, created and never activated, is deleted successfully
        // at 51.
        await admin.PostJsonAsync($"/api/app/term/{spring}/archive");
        Assert.Equal("RenraTia:TermArchivedReadOnly", Code(await admin.PutJsonAsync($"/api/app/term/{spring}/update",
            new { name = "春季" + tag, startDate = "2031-03-01", endDate = "2031-06-30" }, HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:TermArchivedReadOnly", Code(await admin.PostJsonAsync($"/api/app/term/{spring}/activate", null, HttpStatusCode.Forbidden)));
        Assert.Equal("RenraTia:TermDeleteOnlyUpcoming", Code(await admin.DeleteJsonAsync($"/api/app/term/{spring}/delete", HttpStatusCode.Forbidden)));

        var autumn = Id(await admin.PostJsonAsync("/api/app/term/create", new { name = "秋季" + tag, startDate = "2031-09-01", endDate = "2032-01-15" }));
        await admin.DeleteJsonAsync($"/api/app/term/{autumn}/delete");
        // After deletion the term can no longer be fetched and the request answers NotFound.
        await admin.GetJsonAsync($"/api/app/term/{autumn}/get", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Courses_are_numbered_count_their_classes_and_cannot_be_deleted_while_used()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Math bills per session with a total of 20 sessions; art bills by recharge with a zero
        // unit price and no session total, and both are accepted.
        var math = await admin.PostJsonAsync("/api/app/course/create", new { name = "数学" + tag, billingType = CourseBillingType.Session, unitPrice = 150, totalSessions = 20 });
        var art = await admin.PostJsonAsync("/api/app/course/create", new { name = "美术" + tag, billingType = CourseBillingType.Recharge, unitPrice = 0 });
        // The course number is generated by the server as CRS plus four digits, and each new
        // course gets a different one.
        Assert.Matches("^CRS\\d{4}$", math.GetProperty("courseNo").GetString());
        Assert.NotEqual(math.GetProperty("courseNo").GetString(), art.GetProperty("courseNo").GetString());
        // A Package course without totalSessions is refused, while a Recharge course needs none.
        Assert.Equal("按课次或课时包计费的课程须填写总课次（至少 1 次）", Message(await admin.PostJsonAsync("/api/app/course/create",
            new { name = "包" + tag, billingType = CourseBillingType.Package, unitPrice = 1 }, HttpStatusCode.Forbidden)));
        // A negative unit price is refused; zero is accepted, as art at 61 shows.
        Assert.Equal("单价不能为负数", Message(await admin.PostJsonAsync("/api/app/course/create",
            new { name = "负" + tag, billingType = CourseBillingType.Recharge, unitPrice = -1 }, HttpStatusCode.Forbidden)));

        // Creating one class under math is what makes math's classCount 1 in the list below; art
        // is disabled by the update on the next line.
        await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = Id(math), name = "数学A班", capacity = 10 });
        await admin.PutJsonAsync($"/api/app/course/{Id(art)}/update", new { name = "美术" + tag, billingType = CourseBillingType.Recharge, unitPrice = 80, isEnabled = false });
        // Rows are keyed by course name into (classCount, isEnabled) pairs; the tag filter limits
        // the list to this test's two stored courses.
        var list = (await admin.GetJsonAsync($"/api/app/course/get-list?filterText={tag}")).GetProperty("items").EnumerateArray()
            .ToDictionary(x => x.GetProperty("name").GetString()!, x => (x.GetProperty("classCount").GetInt32(), x.GetProperty("isEnabled").GetBoolean()));
        Assert.Equal((1, true), list["数学" + tag]);
        Assert.Equal((0, false), list["美术" + tag]);

        // Math has a class, so its delete is refused; art has none and is deleted even though it
        // is disabled.
        Assert.Equal("该课程已有开课班级，不能删除", Message(await admin.DeleteJsonAsync($"/api/app/course/{Id(math)}/delete", HttpStatusCode.Forbidden)));
        await admin.DeleteJsonAsync($"/api/app/course/{Id(art)}/delete");
        await admin.GetJsonAsync($"/api/app/course/{Id(art)}/get", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task A_class_opened_with_a_teacher_gets_its_lessons_scheduled_and_closing_it_completes_its_enrollments()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Creating the user through the fixture's login helper gives an identity user whose id is
        // then read from the repository, because the class and the instructor file both take that
        // id.
        await fixture.CreateUserAndLoginAsync("teacher" + tag);
        var teacherId = await UserIdAsync("teacher" + tag);
        var term = Id(await admin.PostJsonAsync("/api/app/term/create", new { name = "学期" + tag, startDate = "2040-01-01", endDate = "2040-06-30" }));
        var course = Id(await admin.PostJsonAsync("/api/app/course/create", new { name = "钢琴" + tag, billingType = CourseBillingType.Package, unitPrice = 200, totalSessions = 10 }));
        // The class name is padded and comes back trimmed, and the response carries the joined
        // names of term, teacher user and course, with status Preparing.
        var created = await admin.PostJsonAsync("/api/app/course-class/create",
            new { courseId = course, name = " 钢琴一班 ", termId = term, capacity = 8, classroomName = "201", teacherId });
        var classId = Id(created);
        Assert.Equal(("钢琴一班", "学期" + tag, "teacher" + tag, "钢琴" + tag, (int)ClassStatus.Preparing),
            (created.GetProperty("name").GetString(), created.GetProperty("termName").GetString(), created.GetProperty("teacherName").GetString(),
             created.GetProperty("courseName").GetString(), created.GetProperty("status").GetInt32()));
        // The instructor file is bound to the same user as the class's teacherId, which is how its
        // currentClassCount follows this class later.
        var instructor = Id(await admin.PostJsonAsync("/api/app/instructor/create", new { name = "王老师" + tag, userId = teacherId, title = InstructorTitle.Senior }));

        // Seeds an enrollment directly in the repository, tied to this class by its id and name;
        // its existence blocks deleting the class at 100 even while it is still Preparing.
        await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<ClassEnrollment, Guid>>().InsertAsync(new ClassEnrollment(
            Guid.NewGuid(), null, Guid.NewGuid(), "学员" + tag, classId, "钢琴一班", null, null, CourseBillingType.Package, 10, 2000, DateTime.Today, null, null)));
        Assert.Equal("班级已有报读记录，不能删除", Message(await admin.DeleteJsonAsync($"/api/app/course-class/{classId}/delete", HttpStatusCode.Forbidden)));

        // Opening the class counts the seeded enrollment as active, and the instructor file then
        // reports one current class and the display text for the Senior title.
        var opened = await admin.PostJsonAsync($"/api/app/course-class/{classId}/open");
        Assert.Equal(((int)ClassStatus.Open, 1), (opened.GetProperty("status").GetInt32(), opened.GetProperty("activeEnrollmentCount").GetInt32()));
        var teacherFile = await admin.GetJsonAsync($"/api/app/instructor/{instructor}/get");
        Assert.Equal((1, "高级教师"), (teacherFile.GetProperty("currentClassCount").GetInt32(), teacherFile.GetProperty("titleName").GetString()));

        // Two dates are sent in reverse order; the returned lessons are numbered as the class
        // number plus a two-digit sequence, -01 then -02.
        var lessons = await admin.PostJsonAsync($"/api/app/course-class/{classId}/add-lessons",
            new { lessonDates = new[] { "2040-03-09", "2040-03-02" }, startTime = "09:00:00", endTime = "10:30:00" });
        var classNo = created.GetProperty("classNo").GetString();
        Assert.Equal([$"{classNo}-01", $"{classNo}-02"], lessons.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("lessonNo").GetString()));
        // This lesson names the admin as teacher explicitly; the earlier ones, sent without
        // teacherId, take the class's teacher, and all take its classroom.
        await admin.PostJsonAsync($"/api/app/course-class/{classId}/add-lessons",
            new { lessonDates = new[] { "2040-03-16" }, startTime = "09:00:00", endTime = "10:30:00", teacherId = fixture.AdminUserId });
        // The schedule comes back ordered by date, with times rendered as HH:mm text; all three
        // lessons start out Scheduled.
        var schedule = (await admin.GetJsonAsync($"/api/app/course-class/{classId}/get-lessons")).GetProperty("items").EnumerateArray().ToList();
        Assert.Equal(["2040-03-02 09:00-10:30 teacher" + tag + " 201", "2040-03-09 09:00-10:30 teacher" + tag + " 201", "2040-03-16 09:00-10:30 admin 201"],
            schedule.Select(x => $"{x.GetProperty("lessonDate").GetDateTime():yyyy-MM-dd} {x.GetProperty("startTimeText")}-{x.GetProperty("endTimeText")} " +
                                 $"{x.GetProperty("teacherName")} {x.GetProperty("classroomName")}"));
        Assert.All(schedule, x => Assert.Equal((int)LessonStatus.Scheduled, x.GetProperty("status").GetInt32()));
        // A lesson whose end time equals its start time is refused with the time code.
        Assert.Equal("RenraTia:Education:LessonTimeInvalid", Code(await admin.PostJsonAsync($"/api/app/course-class/{classId}/add-lessons",
            new { lessonDates = new[] { "2040-03-23" }, startTime = "10:00:00", endTime = "10:00:00" }, HttpStatusCode.Forbidden)));

        // Closing the class drops its active enrollments to 0; the seeded enrollment is read back
        // from the repository to see that it is now Completed, and the instructor's current class
        // count returns to 0.
        Assert.Equal(0, (await admin.PostJsonAsync($"/api/app/course-class/{classId}/close")).GetProperty("activeEnrollmentCount").GetInt32());
        var enrollment = await fixture.WithUnitOfWorkAsync(sp => sp.GetRequiredService<IRepository<ClassEnrollment, Guid>>().FirstAsync(x => x.ClassId == classId));
        Assert.Equal(EnrollmentStatus.Completed, enrollment.Status);
        Assert.Equal(0, (await admin.GetJsonAsync($"/api/app/instructor/{instructor}/get")).GetProperty("currentClassCount").GetInt32());
        // A closed class refuses update and also adding lessons, even with valid times, with the
        // same closed-class message.
        Assert.Equal("班级已结班，不能修改", Message(await admin.PutJsonAsync($"/api/app/course-class/{classId}/update",
            new { courseId = course, name = "改名", capacity = 8 }, HttpStatusCode.Forbidden)));
        Assert.Equal("班级已结班，不能修改", Message(await admin.PostJsonAsync($"/api/app/course-class/{classId}/add-lessons",
            new { lessonDates = new[] { "2040-03-23" }, startTime = "09:00:00", endTime = "10:00:00" }, HttpStatusCode.Forbidden)));
        // Opening a closed class is refused with the status code, and delete is refused because
        // the class has left Preparing.
        Assert.Equal("RenraTia:Education:ClassStatusInvalid", Code(await admin.PostJsonAsync($"/api/app/course-class/{classId}/open", null, HttpStatusCode.Forbidden)));
        Assert.Equal("只有筹备中的班级可以删除", Message(await admin.DeleteJsonAsync($"/api/app/course-class/{classId}/delete", HttpStatusCode.Forbidden)));
    }

    [Fact]
    public async Task A_class_keeps_a_typed_term_name_refuses_archived_terms_and_is_deleted_while_preparing()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var course = Id(await admin.PostJsonAsync("/api/app/course/create", new { name = "书法" + tag, billingType = CourseBillingType.Recharge, unitPrice = 50 }));
        // The term lies in the past, yet a class can still be created under it.
        var term = Id(await admin.PostJsonAsync("/api/app/term/create", new { name = "旧学期" + tag, startDate = "2020-01-01", endDate = "2020-06-30" }));
        var classId = Id(await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = course, name = "书法班", termId = term, capacity = 5 }));
        // A term referenced by a class cannot be deleted, and its classCount reports that one
        // class.
        Assert.Equal("RenraTia:TermReferencedByClass", Code(await admin.DeleteJsonAsync($"/api/app/term/{term}/delete", HttpStatusCode.Forbidden)));
        Assert.Equal(1, (await admin.GetJsonAsync($"/api/app/term/{term}/get")).GetProperty("classCount").GetInt32());

        // The update sends a typed termName without a termId and a random teacherId that matches
        // no user; the class keeps the typed name while both ids come back null rather than the
        // request failing.
        var updated = await admin.PutJsonAsync($"/api/app/course-class/{classId}/update",
            new { courseId = course, name = "书法班", termName = "2020 寒假", capacity = 6, teacherId = Guid.NewGuid() });
        Assert.Equal(("2020 寒假", JsonValueKind.Null, JsonValueKind.Null), (updated.GetProperty("termName").GetString(),
            updated.GetProperty("termId").ValueKind, updated.GetProperty("teacherId").ValueKind));
        await admin.PostJsonAsync($"/api/app/term/{term}/archive");
        // An archived term refuses new classes that point at it, with the same read-only code used
        // for term edits.
        Assert.Equal("RenraTia:TermArchivedReadOnly", Code(await admin.PostJsonAsync("/api/app/course-class/create",
            new { courseId = course, name = "书法二班", termId = term, capacity = 5 }, HttpStatusCode.Forbidden)));
        // A course id that does not exist makes class creation answer NotFound.
        await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = Guid.NewGuid(), name = "无课程", capacity = 5 }, HttpStatusCode.NotFound);

        // The class is still Preparing and has no enrollments, so this delete succeeds.
        await admin.DeleteJsonAsync($"/api/app/course-class/{classId}/delete");
        await admin.GetJsonAsync($"/api/app/course-class/{classId}/get", HttpStatusCode.NotFound);
    }

    [Fact]
    public async Task Teacher_files_keep_names_users_and_subjects_unique_and_move_through_their_states()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        // Subjects use integer ids, unlike the Guid ids of the education entities.
        var subject = (await admin.PostJsonAsync("/api/app/subjects/create", new { title = "物理" + tag })).GetProperty("id").GetInt32();
        // Binds the file to the admin user with one subject; the response resolves the user name,
        // the joined subject names and the title's display text.
        var created = await admin.PostJsonAsync("/api/app/instructor/create",
            new { name = "李老师" + tag, userId = fixture.AdminUserId, title = InstructorTitle.Junior, phone = "13900001111", subjectIds = new[] { subject } });
        var id = Id(created);
        Assert.Equal(("admin", "物理" + tag, "初级教师"), (created.GetProperty("userName").GetString(), created.GetProperty("subjectNames").GetString(),
            created.GetProperty("titleName").GetString()));
        // A second file with the same name is refused, as is binding the same user to a second
        // file at 170.
        Assert.Equal($"教师「李老师{tag}」已存在", Message(await admin.PostJsonAsync("/api/app/instructor/create",
            new { name = "李老师" + tag, title = InstructorTitle.Junior }, HttpStatusCode.Forbidden)));
        Assert.Equal("该用户已绑定其他教师档案", Message(await admin.PostJsonAsync("/api/app/instructor/create",
            new { name = "赵老师" + tag, userId = fixture.AdminUserId, title = InstructorTitle.Junior }, HttpStatusCode.Forbidden)));
        // An unknown subject id is refused on update, with the id quoted in the message.
        Assert.Equal("学科不存在：987654", Message(await admin.PutJsonAsync($"/api/app/instructor/{id}/update",
            new { name = "李老师" + tag, title = InstructorTitle.Junior, subjectIds = new[] { 987654 } }, HttpStatusCode.Forbidden)));

        // Suspend moves Active to Suspended; suspending again is refused with the status code, so
        // each transition checks the current state.
        Assert.Equal((int)InstructorStatus.Suspended, (await admin.PostJsonAsync($"/api/app/instructor/{id}/suspend")).GetProperty("status").GetInt32());
        Assert.Equal("RenraTia:Education:InstructorStatusInvalid", Code(await admin.PostJsonAsync($"/api/app/instructor/{id}/suspend", null, HttpStatusCode.Forbidden)));
        await admin.PostJsonAsync($"/api/app/instructor/{id}/resume");
        // Resigning records the leave date given in the body; reinstating takes the hire date from
        // the query string, clears the leave date and sets status back to Active.
        var resigned = await admin.PostJsonAsync($"/api/app/instructor/{id}/resign", new { leaveDate = "2030-01-31" });
        Assert.Equal(((int)InstructorStatus.Resigned, new DateTime(2030, 1, 31)), (resigned.GetProperty("status").GetInt32(), resigned.GetProperty("leaveDate").GetDateTime()));
        var back = await admin.PostJsonAsync($"/api/app/instructor/{id}/reinstate?hireDate=2030-03-01");
        Assert.Equal(((int)InstructorStatus.Active, JsonValueKind.Null, new DateTime(2030, 3, 1)),
            (back.GetProperty("status").GetInt32(), back.GetProperty("leaveDate").ValueKind, back.GetProperty("hireDate").GetDateTime()));

        // The filter text is the subject name, not the teacher's name, so the single match shows
        // filterText also searches subject names; the status filter keeps only Active files.
        var list = await admin.GetJsonAsync($"/api/app/instructor/get-list?filterText=物理{tag}&status={(int)InstructorStatus.Active}");
        Assert.Equal(id, Id(list.GetProperty("items").EnumerateArray().Single()));
        await admin.DeleteJsonAsync($"/api/app/instructor/{id}/delete");
        // After deletion the same subject filter finds no file.
        Assert.Equal(0, (await admin.GetJsonAsync($"/api/app/instructor/get-list?filterText=物理{tag}")).GetProperty("totalCount").GetInt32());
    }
}
