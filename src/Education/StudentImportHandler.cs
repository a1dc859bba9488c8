/*
 * Validates one spreadsheet row at a time and turns each valid row into a saved Student.
 * ProcessRowAsync checks the cells in a fixed order and returns a failure at the first problem, so
 * a rejected row is never inserted. Phone uniqueness is checked twice: against the phones this
 * handler instance has already accepted, then against existing students in the repository. Only
 * after every check passes does the row draw a student number and get inserted. The department
 * comes from an exact organization-unit name, or from the data-scope provider when the cell is
 * blank.
 */
using System.Text.RegularExpressions;
using RenraTia.Platform.Importing;
using RenraTia.Platform.Numbering;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.Linq;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Identity;

namespace RenraTia.Education;

/// <summary>
/// 学员批量导入。手机号必填，且在本文件与已有学员中均唯一。
/// </summary>
public class StudentImportHandler : IImportHandler, ITransientDependency
{
    private readonly IRepository<Student, Guid> _studentRepository;
    private readonly IRepository<OrganizationUnit, Guid> _ouRepository;
    private readonly INumberingService _numberingService;
    private readonly EducationDataScopeProvider _dataScope;
    private readonly IGuidGenerator _guidGenerator;
    private readonly ICurrentTenant _currentTenant;
    private readonly IAsyncQueryableExecuter _asyncExecuter;
    /// <summary>
    /// Phones seen by earlier ProcessRowAsync calls on this instance, compared by exact ordinal
    /// string. Duplicate detection within a file therefore depends on every row going through the
    /// same instance.
    /// </summary>
    private readonly HashSet<string> _seenPhones = new(StringComparer.Ordinal);

    public StudentImportHandler(
        IRepository<Student, Guid> studentRepository,
        IRepository<OrganizationUnit, Guid> ouRepository,
        INumberingService numberingService,
        EducationDataScopeProvider dataScope,
        IGuidGenerator guidGenerator,
        ICurrentTenant currentTenant,
        IAsyncQueryableExecuter asyncExecuter)
    {
        _studentRepository = studentRepository;
        _ouRepository = ouRepository;
        _numberingService = numberingService;
        _dataScope = dataScope;
        _guidGenerator = guidGenerator;
        _currentTenant = currentTenant;
        _asyncExecuter = asyncExecuter;
    }

    public string Scene => "Student";
    public bool IsEnabled => RenraTiaEducationFeature.Enabled;
    public string DisplayName => "学员";
    public string RequiredPermission => "RenraTia.Students.Create";

    /// <summary>
    /// Each header here is also the key that ProcessRowAsync passes to Get, so renaming a column
    /// means changing the matching lookup too.
    /// </summary>
    public IReadOnlyList<ImportTemplateColumn> TemplateColumns { get; } =
    [
        new("姓名", "张小明", required: true),
        new("性别", "男", required: false, note: "男/女，留空=未填写"),
        new("出生日期", "2015-08-01", required: false, note: "yyyy-MM-dd"),
        new("手机号", "13800138001", required: false, note: "11 位手机号，必填唯一"),
        new("邮箱", "parent@example.com"),
        new("来源渠道", "地推"),
        new("标签", "试听,意向班课"),
        new("备注", "8 月试听后转化"),
        new("部门名称", "望京校区", required: false, note: "按组织单元名称精确匹配；留空=导入人默认部门")
    ];

    public async Task<ImportRowOutcome> ProcessRowAsync(int rowNumber, IReadOnlyDictionary<string, string?> cells)
    {
        var name = Get(cells, "姓名");
        if (string.IsNullOrWhiteSpace(name)) return ImportRowOutcome.Fail("姓名不能为空");
        name = name.Trim();
        // The limit applies to the trimmed name, so surrounding spaces do not count toward the 64
        // characters.
        if (name.Length > 64) return ImportRowOutcome.Fail($"姓名超过 {64} 字");

        // A blank cell yields Gender.NotSet and passes; only non-blank text that ParseGender does
        // not recognise returns null and fails the row.
        var gender = ParseGender(Get(cells, "性别"));
        if (gender is null) return ImportRowOutcome.Fail("性别无法识别（只接受 男/女/M/F/空）");

        DateTime? birthDate = null;
        var birthdayText = Get(cells, "出生日期");
        if (!string.IsNullOrWhiteSpace(birthdayText))
        {
            // The format must match exactly, so "2015-8-1" is rejected while "2015-08-01" parses.
            if (!DateTime.TryParseExact(birthdayText.Trim(), "yyyy-MM-dd", null,
                    System.Globalization.DateTimeStyles.None, out var parsed))
                return ImportRowOutcome.Fail($"出生日期格式错误：{birthdayText.Trim()}（应为 yyyy-MM-dd）");
            if (parsed > DateTime.Today) return ImportRowOutcome.Fail("出生日期不能晚于今天");
            birthDate = parsed;
        }

        var phone = Get(cells, "手机号")?.Trim();
        if (string.IsNullOrWhiteSpace(phone)) return ImportRowOutcome.Fail("手机号必填（用于家校沟通与查重）");
        // The pattern needs 11 digits in total: a leading 1, a digit from 3 to 9, then nine more
        // digits. For example, 13800138001 passes.
        if (!PhoneRegex.IsMatch(phone)) return ImportRowOutcome.Fail($"手机号格式错误：{phone}");
        // The phone is recorded before the repository check. A later row with the same phone is
        // therefore reported as repeated in the file even if this row then fails because the phone
        // already exists.
        if (!_seenPhones.Add(phone)) return ImportRowOutcome.Fail($"手机号在本文件中重复：{phone}");

        // Compares the trimmed phone exactly against stored values.
        var existing = await _asyncExecuter.FirstOrDefaultAsync(
            (await _studentRepository.GetQueryableAsync()).Where(x => x.Phone == phone));
        if (existing is not null) return ImportRowOutcome.Fail($"手机号已存在（学员 {existing.StudentNo} {existing.Name}）：{phone}");

        var email = Get(cells, "邮箱")?.Trim();
        if (!string.IsNullOrWhiteSpace(email))
        {
            // Only checks for an @ and a length of at most 256; any other shape is accepted.
            if (!email.Contains('@') || email.Length > 256)
                return ImportRowOutcome.Fail($"邮箱格式错误：{email}");
        }

        // 部门：填了按名称精确匹配，没填用导入人默认部门
        var departmentName = Get(cells, "部门名称")?.Trim();
        Guid? departmentId;
        if (!string.IsNullOrWhiteSpace(departmentName))
        {
            // Loads every organization unit and takes the first one whose DisplayName equals the
            // trimmed cell exactly, including case.
            var ou = (await _ouRepository.GetListAsync()).FirstOrDefault(u => u.DisplayName == departmentName);
            if (ou is null) return ImportRowOutcome.Fail($"部门不存在：{departmentName}（需与组织单元名称完全一致）");
            departmentId = ou.Id;
        }
        else
        {
            departmentId = await _dataScope.DefaultDepartmentIdAsync();
        }

        // A number is drawn only after all validation has passed, so rejected rows use no numbers.
        var studentNo = await _numberingService.NextAsync("Student", "STU");
        var student = new Student(
            _guidGenerator.Create(), _currentTenant.Id, studentNo, name, gender.Value,
            birthDate, phone, email,
            Get(cells, "来源渠道")?.Trim(), Get(cells, "标签")?.Trim(), Get(cells, "备注")?.Trim(),
            departmentId);
        // autoSave writes the row at once, so the phone lookup for later rows can find it.
        await _studentRepository.InsertAsync(student, autoSave: true);

        return ImportRowOutcome.Ok($"{studentNo} {name}（{phone}）");
    }

    private static string? Get(IReadOnlyDictionary<string, string?> cells, string header)
        => cells.TryGetValue(header, out var value) ? value : null;

    private static Gender? ParseGender(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return Gender.NotSet;
        return text.Trim() switch
        {
            "male" or "Male" or "1" or "M" or "m" or "男" => Gender.Male,
            "female" or "Female" or "2" or "F" or "f" or "女" => Gender.Female,
            _ => null
        };
    }

    /// <summary>
    /// Static and compiled, so all calls share one instance.
    /// </summary>
    private static readonly Regex PhoneRegex = new(@"^1[3-9]\d{9}$", RegexOptions.Compiled);
}
