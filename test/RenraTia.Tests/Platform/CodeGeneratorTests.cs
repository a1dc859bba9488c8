/*
 * Code generator: tables and columns read from the program's own database, a scaffold generated
 * for one of its tables, the Generate permission, and the naming conventions.
 */
using System.Net;

namespace RenraTia.Platform.CodeGeneration;

[Collection(RenraTiaCollection.Name)]
public class CodeGeneratorTests(RenraTiaTestFixture fixture)
{
    [Fact]
    public async Task Scaffold_is_generated_for_one_of_the_programs_own_tables()
    {
        var admin = await fixture.LoginAsync();
        // The table list comes from the database the program itself uses. AppMetricAlertRules must
        // appear exactly once.
        var tables = (await admin.GetJsonAsync("/api/app/code-generator/get-tables")).GetProperty("items").EnumerateArray();
        var rules = Assert.Single(tables, t => t.GetProperty("name").GetString() == "AppMetricAlertRules");
        Assert.True(rules.GetProperty("hasPrimaryKey").GetBoolean());

        // Columns are keyed by name for the checks below. A double column maps to double, a
        // nullable uuid to Guid?, and CreationTime is flagged as an audit field.
        var columns = (await admin.GetJsonAsync("/api/app/code-generator/get-table?tableName=AppMetricAlertRules"))
            .GetProperty("columns").EnumerateArray().ToDictionary(c => c.GetProperty("name").GetString()!);
        Assert.True(columns["Id"].GetProperty("isPrimaryKey").GetBoolean());
        Assert.Equal("double", columns["Threshold"].GetProperty("cSharpType").GetString());
        Assert.Equal("Guid?", columns["ReceiverUserId"].GetProperty("cSharpType").GetString());
        Assert.True(columns["CreationTime"].GetProperty("isAuditField").GetBoolean());

        // The entity name drops the "App" prefix and the plural "s". The lower-case module name
        // becomes "Monitoring" in the permission prefix and in file paths.
        var result = await admin.PostJsonAsync("/api/app/code-generator/generate",
            new { tableName = "AppMetricAlertRules", moduleName = "monitoring", generateUi = true });
        Assert.Equal("MetricAlertRule", result.GetProperty("entityName").GetString());
        Assert.Equal("Monitoring.MetricAlertRule", result.GetProperty("permissionPrefix").GetString());
        var files = result.GetProperty("files").EnumerateArray().ToDictionary(f => f.GetProperty("path").GetString()!, f => f.GetProperty("content").GetString()!);
        // With generateUi set, nine files are expected.
        Assert.Equal(9, files.Count);
        var entity = files["src/RenraTia.Domain/Monitoring/MetricAlertRule.cs"];
        // The entity derives from ABP's FullAuditedAggregateRoot, which already has CreationTime,
        // so the generated class leaves that column out.
        Assert.Contains("public class MetricAlertRule : FullAuditedAggregateRoot<Guid>, IMultiTenant", entity);
        // A non-null string column gets an empty default, and a nullable timestamp becomes
        // DateTime?.
        Assert.Contains("public string Name { get; set; } = string.Empty;", entity);
        Assert.Contains("public DateTime? LastAlertTime { get; set; }", entity);
        Assert.DoesNotContain("CreationTime", entity);
        // The UI page folder uses the plural entity name.
        Assert.Contains("src/RenraTia.Web/Pages/MetricAlertRules/Index.cshtml", files.Keys);

        // An unknown table is refused with 403 and TableNotFound.
        var missing = await admin.PostJsonAsync("/api/app/code-generator/generate", new { tableName = "NoSuchTable" }, HttpStatusCode.Forbidden);
        Assert.Equal("RenraTia:TableNotFound", missing.GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task Browsing_tables_does_not_allow_generating()
    {
        var admin = await fixture.LoginAsync();
        await admin.PostJsonAsync("/api/identity/roles", new { name = "code-reader" });
        // The role gets only RenraTia.CodeGenerator. Reading a table works with it, but generating
        // is refused with 403, so generating needs a permission of its own.
        await admin.PutJsonAsync("/api/permission-management/roles/code-reader/permissions", new[] { "RenraTia.CodeGenerator" });
        var reader = await fixture.CreateUserAndLoginAsync("codereader", "code-reader");
        await reader.GetJsonAsync("/api/app/code-generator/get-table?tableName=AppMetricSamples");
        await reader.PostJsonAsync("/api/app/code-generator/generate", new { tableName = "AppMetricSamples" }, HttpStatusCode.Forbidden);
    }

    [Fact]
    public void Conventions_name_entities_properties_and_types()
    {
        // Entity names drop "App" and singularize: "Courses" to "Course", "Classes" to "Class",
        // "Categories" to "Category".
        Assert.Equal("Course", CodeGenerationConventions.InferEntityName("AppCourses"));
        Assert.Equal("Class", CodeGenerationConventions.InferEntityName("AppClasses"));
        Assert.Equal("Category", CodeGenerationConventions.InferEntityName("AppCategories"));
        // Pluralize turns the "y" back into "ies". ToPascalCase splits on underscores, and
        // ToCamelCase joins dotted parts and lowers the first letter.
        Assert.Equal("Categories", CodeGenerationConventions.Pluralize("Category"));
        Assert.Equal("CourseTitle", CodeGenerationConventions.ToPascalCase("course_title"));
        Assert.Equal("catalogCourse", CodeGenerationConventions.ToCamelCase("Catalog.Course"));
        // A nullable timestamp maps to DateTime? and numeric to decimal. Snake_case audit names
        // are recognized like their Pascal forms.
        Assert.Equal("DateTime?", CodeGenerationConventions.MapType(new DbColumnInfo { Name = "x", DataType = "timestamp without time zone", IsNullable = true }));
        Assert.Equal("decimal", CodeGenerationConventions.MapType(new DbColumnInfo { Name = "x", DataType = "numeric" }));
        Assert.True(CodeGenerationConventions.IsAuditField("last_modification_time"));
    }
}
