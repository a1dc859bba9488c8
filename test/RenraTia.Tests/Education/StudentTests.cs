/*
 * Students and guardians over HTTP: two students with guardians, the guardian rules (one primary,
 * unique phones, bind codes), data scope by department with masked personal data, deletion, and
 * the student import with a good and a bad row.
 */
using System.Net;
using System.Text.Json;
using MiniExcelLibs;
using static RenraTia.TestHttp;

namespace RenraTia.Education;

/// <summary>
/// Exercises student and guardian endpoints over HTTP as the fixture's signed-in admin. Each test
/// tags its names with six hex characters from a new Guid, so list filters see only that test's
/// rows. One test covers student numbering, name trimming, the guardian primary and phone rules,
/// bind codes and deletion. Another limits a role to one department through an organization unit
/// and a data scope, then checks masking, the edit permission and a field security rule. The last
/// round-trips the import template through MiniExcel with one valid and one invalid row.
/// </summary>
[Collection(RenraTiaCollection.Name)]
public class StudentTests(RenraTiaTestFixture fixture)
{

    [Fact]
    public async Task Two_students_get_numbers_and_guardians_with_one_primary_and_unique_phones()
    {
        var admin = await fixture.LoginAsync();
        // The first six hex characters of a new Guid make the tag that keeps this test's rows
        // apart in filtered lists.
        var tag = Guid.NewGuid().ToString("N")[..6];
        var first = await admin.PostJsonAsync("/api/app/student/create",
            new { name = " 张小明" + tag, gender = Gender.Male, birthDate = "2015-08-01", phone = "13800001111", email = "ming@example.com" });
        var second = Id(await admin.PostJsonAsync("/api/app/student/create", new { name = "李小红" + tag, gender = Gender.Female }));
        var studentId = Id(first);
        // Student numbers are STU followed by twelve digits.
        Assert.Matches("^STU\\d{12}$", first.GetProperty("studentNo").GetString());
        Assert.Equal("张小明" + tag, first.GetProperty("name").GetString());

        var mother = Id(await admin.PostJsonAsync($"/api/app/student/add-guardian?studentId={studentId}",
            new { name = "张妈妈", phone = "13911112222", relation = "母亲", isPrimary = true }));
        // A second guardian marked primary takes primary over from the mother, and the padded
        // phone is stored trimmed.
        var father = await admin.PostJsonAsync($"/api/app/student/add-guardian?studentId={studentId}",
            new { name = "张爸爸", phone = " 13933334444 ", relation = "父亲", isPrimary = true });
        // The same phone is accepted for another student's guardian, so phone uniqueness holds per
        // student.
        await admin.PostJsonAsync($"/api/app/student/add-guardian?studentId={second}", new { name = "李妈妈", phone = "13911112222", isPrimary = true });
        // The duplicate is detected against the father's trimmed phone.
        Assert.Equal("该学员已有使用此手机号的监护人", Message(await admin.PostJsonAsync($"/api/app/student/add-guardian?studentId={studentId}",
            new { name = "另一人", phone = "13933334444" }, HttpStatusCode.Forbidden)));
        // Bind codes are eight characters drawn from uppercase letters and the digits 2 to 9.
        Assert.Matches("^[A-Z2-9]{8}$", father.GetProperty("bindCode").GetString());

        var student = await admin.GetJsonAsync($"/api/app/student/{studentId}/get");
        Assert.Equal(2, student.GetProperty("guardianCount").GetInt32());
        // Guardians are listed primary first.
        Assert.Equal(["张爸爸 13933334444 True", "张妈妈 13911112222 False"], student.GetProperty("guardians").EnumerateArray()
            .Select(g => $"{g.GetProperty("name")} {g.GetProperty("phone")} {g.GetProperty("isPrimary").GetBoolean()}"));

        var query = $"studentId={studentId}&guardianId={mother}";
        // Updating the mother as primary moves primary back to her. The bind code returned here
        // must differ from the one a regeneration returns.
        var updated = await admin.PutJsonAsync($"/api/app/student/update-guardian?{query}", new { name = "张妈妈", phone = "13955556666", isPrimary = true });
        var code = updated.GetProperty("bindCode").GetString();
        Assert.NotEqual(code, (await admin.PostJsonAsync($"/api/app/student/regenerate-bind-code?{query}")).GetProperty("bindCode").GetString());
        await admin.PostJsonAsync($"/api/app/student/unbind-guardian?{query}");
        var guardians = (await admin.GetJsonAsync($"/api/app/student/get-guardians?studentId={studentId}")).GetProperty("items").EnumerateArray().ToList();
        // After unbinding, neither guardian is bound, and the mother now comes first as primary.
        Assert.Equal(["张妈妈 True False", "张爸爸 False False"], guardians.Select(g =>
            $"{g.GetProperty("name")} {g.GetProperty("isPrimary").GetBoolean()} {g.GetProperty("bound").GetBoolean()}"));
        // The mother belongs to the first student, so she is not found under the second student's
        // id.
        await admin.PostJsonAsync($"/api/app/student/regenerate-bind-code?studentId={second}&guardianId={mother}", null, HttpStatusCode.NotFound);

        await admin.DeleteJsonAsync($"/api/app/student/delete-guardian?{query}");
        Assert.Equal(1, (await admin.GetJsonAsync($"/api/app/student/{studentId}/get")).GetProperty("guardianCount").GetInt32());
        await admin.DeleteJsonAsync($"/api/app/student/{studentId}/delete");
        await admin.GetJsonAsync($"/api/app/student/{studentId}/get", HttpStatusCode.NotFound);
        // With the first student deleted, only the second one matches the tag.
        var left = await admin.GetJsonAsync($"/api/app/student/get-list?filterText={tag}&sorting=studentNo desc");
        Assert.Equal(second, Id(left.GetProperty("items").EnumerateArray().Single()));
    }

    [Fact]
    public async Task A_user_limited_to_one_department_sees_only_its_students_and_classes_with_personal_data_masked()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var east = Id(await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "东校区" + tag }));
        var west = Id(await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "西校区" + tag }));
        var eastStudent = Id(await admin.PostJsonAsync("/api/app/student/create",
            new { name = "东" + tag, phone = "13812345678", email = "east@example.com", departmentId = east }));
        var westStudent = Id(await admin.PostJsonAsync("/api/app/student/create", new { name = "西" + tag, phone = "13887654321", departmentId = west }));
        // The course is billed by recharge at 10; it exists only to hold one class in each campus.
        var course = Id(await admin.PostJsonAsync("/api/app/course/create", new { name = "围棋" + tag, billingType = CourseBillingType.Recharge, unitPrice = 10 }));
        await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = course, name = "东班" + tag, capacity = 5, departmentId = east });
        await admin.PostJsonAsync("/api/app/course-class/create", new { courseId = course, name = "西班" + tag, capacity = 5, departmentId = west });

        var role = "clerk" + tag;
        await admin.PostJsonAsync("/api/identity/roles", new { name = role });
        // The role can view and create students and view classes, but has no edit permission yet.
        await admin.PutJsonAsync($"/api/permission-management/roles/{role}/permissions",
            new[] { "RenraTia.Students", "RenraTia.Students.Create", "RenraTia.CourseClasses" });
        var clerk = await fixture.CreateUserAndLoginAsync(role, role);
        // The clerk's user id is found by searching organization members for the role-based name.
        var clerkId = (await admin.GetJsonAsync($"/api/app/organization-units/get-members?filterText={role}")).GetProperty("items")[0].GetProperty("userId").GetGuid();
        await admin.PostJsonAsync($"/api/app/organization-units/{east}/add-member", new { userId = clerkId });
        // Membership in east alone shows the clerk no students; that changes once the data scope
        // below is set.
        Assert.Equal(0, (await clerk.GetJsonAsync($"/api/app/student/get-list?filterText={tag}")).GetProperty("totalCount").GetInt32());
        await admin.PostJsonAsync($"/api/app/data-scope/{clerkId}/set", new { scope = Platform.DataScopeType.Department, departmentId = east });

        // A student the clerk creates without a department is placed in the clerk's department.
        // The create response returns the phone the clerk just typed unmasked.
        var own = await clerk.PostJsonAsync("/api/app/student/create", new { name = "新" + tag, phone = "13700000000" });
        Assert.Equal(("13700000000", "东校区" + tag), (own.GetProperty("phone").GetString(), own.GetProperty("departmentName").GetString()));
        var students = (await clerk.GetJsonAsync($"/api/app/student/get-list?filterText={tag}&sorting=creationTime desc")).GetProperty("items").EnumerateArray().ToList();
        // In the list, newest first, phones keep their first three and last four digits and emails
        // keep their first letter and domain. The west student is absent.
        Assert.Equal(["新" + tag + " 137****0000 ", "东" + tag + " 138****5678 e***@example.com"],
            students.Select(x => $"{x.GetProperty("name")} {x.GetProperty("phone")} {x.GetProperty("email")}"));
        // The west student's record is outside the clerk's scope and reads as not found.
        await clerk.GetJsonAsync($"/api/app/student/{westStudent}/get", HttpStatusCode.NotFound);
        Assert.Equal("138****5678", (await clerk.GetJsonAsync($"/api/app/student/{eastStudent}/get")).GetProperty("phone").GetString());
        var classes = await clerk.GetJsonAsync($"/api/app/course-class/get-list?filterText={tag}&sorting=name desc");
        Assert.Equal(["东班" + tag], classes.GetProperty("items").EnumerateArray().Select(x => x.GetProperty("name").GetString()));

        // Replacing Create with Edit makes the clerk see phones in full.
        await admin.PutJsonAsync($"/api/permission-management/roles/{role}/permissions",
            new[] { "RenraTia.Students", "RenraTia.Students.Edit", "RenraTia.CourseClasses" });
        Assert.Equal("13812345678", (await clerk.GetJsonAsync($"/api/app/student/{eastStudent}/get")).GetProperty("phone").GetString());
        // A rule hiding Phone from the role while allowing edits masks the phone in the update
        // response. The rules are cleared again right after the update.
        await admin.PostJsonAsync("/api/app/field-security-rule/save", new { rules = new[] { new { entityName = "Student", fieldName = "Phone", roleName = role, allowView = false, allowEdit = true, isEnabled = true } } });
        var edited = await clerk.PutJsonAsync($"/api/app/student/{eastStudent}/update", new { name = "东" + tag, phone = "13812345678" });
        await admin.PostJsonAsync("/api/app/field-security-rule/save", new { rules = Array.Empty<object>() });
        Assert.Equal("138****5678", edited.GetProperty("phone").GetString());
        // Without the create permission the clerk is refused.
        await clerk.PostJsonAsync("/api/app/student/create", new { name = "再" + tag }, HttpStatusCode.Forbidden);
    }

    [Fact]
    public async Task The_student_import_inserts_the_good_row_and_reports_the_bad_one()
    {
        var admin = await fixture.LoginAsync();
        var tag = Guid.NewGuid().ToString("N")[..6];
        var campus = await admin.PostJsonAsync("/api/app/organization-units/create", new { displayName = "南校区" + tag });
        var template = await admin.PostAsync("/api/app/import/download-template?scene=Student", null);
        var headers = ((IDictionary<string, object>)MiniExcel.Query(await template.Content.ReadAsStreamAsync(), useHeaderRow: true).First()).Keys;
        // The template's header row lists the nine import columns in order.
        Assert.Equal(["姓名", "性别", "出生日期", "手机号", "邮箱", "来源渠道", "标签", "备注", "部门名称"], headers);

        // A random 139 number avoids clashing with phones left by earlier runs.
        var phone = "139" + Random.Shared.Next(10000000, 99999999);
        // Every template column, in order: 姓名 性别 出生日期 手机号 邮箱 来源渠道 标签 备注 部门名称.
        var rows = new[] { new object[] { "导入" + tag, "女", "2016-05-04", phone, "", "地推", "", "", "南校区" + tag }, ["错号" + tag, "男", "", "12345", "", "", "", "", ""] }
            .Select(values => headers.Zip(values).ToDictionary(x => x.First, x => x.Second));
        var file = new MemoryStream();
        await file.SaveAsAsync(rows);
        var upload = await admin.PostAsync("/api/app/import/upload?scene=Student",
            new MultipartFormDataContent { { new ByteArrayContent(file.ToArray()), "file", "students.xlsx" } });
        var session = JsonDocument.Parse(await upload.Content.ReadAsStringAsync()).RootElement;
        // Of 2 rows, 1 is imported and 1 fails.
        Assert.Equal((2, 1, 1), (session.GetProperty("totalRows").GetInt32(), session.GetProperty("successRows").GetInt32(), session.GetProperty("failedRows").GetInt32()));

        var results = (await admin.GetJsonAsync($"/api/app/import/get-rows?sessionId={Id(session)}")).GetProperty("items").EnumerateArray()
            .OrderBy(x => x.GetProperty("rowNumber").GetInt32()).ToList();
        Assert.EndsWith($"导入{tag}（{phone}）", results[0].GetProperty("summary").GetString());
        // The failed row reports the invalid phone it was given.
        Assert.Equal("手机号格式错误：12345", results[1].GetProperty("error").GetString());
        var imported = (await admin.GetJsonAsync($"/api/app/student/get-list?filterText={tag}")).GetProperty("items").EnumerateArray().Single();
        Assert.Equal(("导入" + tag, (int)Gender.Female, "南校区" + tag), (imported.GetProperty("name").GetString(),
            imported.GetProperty("gender").GetInt32(), imported.GetProperty("departmentName").GetString()));
        // The department given by name in the row is resolved to the campus created above.
        Assert.Equal(campus.GetProperty("id").GetGuid(), imported.GetProperty("departmentId").GetGuid());
    }
}
