/*
 * Reads a table's schema through the injected schema reader and turns it into a set of rendered
 * source texts, each paired with the repository path it should be copied to, plus a list of
 * warnings. GetTablesAsync and GetTableAsync expose table summaries and per-column detail for
 * browsing. GenerateAsync derives names and types, builds one model dictionary holding per-column
 * dictionaries from BuildColumn, and renders every Scriban template constant against that same
 * model. Render converts the nested dictionaries into Scriban script objects before each render.
 * The caller only receives paths and contents, and nothing is written to disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Scriban;
using Scriban.Runtime;
using Volo.Abp;
using Volo.Abp.Application.Dtos;

namespace RenraTia.Platform.CodeGeneration;

/// <summary>
/// 代码生成器 AppService。
/// 设计取舍：我们不替调用方写项目文件（覆盖已有实体/迁移风险太大），
/// 而是产出一组“落地清单”，每个文件都带上该拷到哪。这样生成结果可审查、可追溯。
/// </summary>
[Authorize("RenraTia.CodeGenerator")]
public class CodeGeneratorAppService : RenraTiaAppService, ICodeGeneratorAppService
{
    /// <summary>
    /// Scriban template for the domain entity. The variable names here (ns, entity, id_type,
    /// columns, comment, table) must match keys of the model built in GenerateAsync. Because
    /// StrictVariables is off in Render, a misspelled key renders as empty text instead of failing.
    /// The {{~ ~}} markers trim surrounding whitespace so each loop pass emits exactly one property
    /// line, and c.init is appended directly after the closing brace of the property.
    /// </summary>
    private const string TemplateEntity = @"using System;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace {{ ns }};

/// <summary>
/// {{ comment }}
/// 对应表：{{ table }}
/// </summary>
public class {{ entity }} : FullAuditedAggregateRoot<{{ id_type }}>, IMultiTenant
{
{{~ for c in columns ~}}
    /// <summary>{{ c.comment }}</summary>
    public {{ c.type }} {{ c.name }} { get; set; }{{ c.init }}
{{~ end ~}}

    public Guid? TenantId { get; private set; }

    protected {{ entity }}()
    {
    }

    public {{ entity }}({{ id_type }} id) : base(id)
    {
    }
}";

    /// <summary>
    /// Contracts template. The DTO loops over columns and the create/update DTO loops over
    /// edit_columns. GenerateAsync binds both keys to the same list, so the two DTOs currently
    /// carry identical properties. The separate keys allow them to differ.
    /// </summary>
    private const string TemplateContracts = @"using System;
using System.Threading.Tasks;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Application.Services;

namespace {{ ns }};

public class {{ entity }}Dto : FullAuditedEntityDto<{{ id_type }}>
{
{{~ for c in columns ~}}
    public {{ c.type }} {{ c.name }} { get; set; }{{ c.init }}
{{~ end ~}}
}

public class CreateUpdate{{ entity }}Dto
{
{{~ for c in edit_columns ~}}
    public {{ c.type }} {{ c.name }} { get; set; }{{ c.init }}
{{~ end ~}}
}

public class Get{{ entity }}ListInput : PagedAndSortedResultRequestDto
{
    public string? FilterText { get; set; }
}

public interface I{{ entity }}AppService : IApplicationService
{
    Task<PagedResultDto<{{ entity }}Dto>> GetListAsync(Get{{ entity }}ListInput input);

    Task<{{ entity }}Dto> GetAsync({{ id_type }} id);

    Task<{{ entity }}Dto> CreateAsync(CreateUpdate{{ entity }}Dto input);

    Task<{{ entity }}Dto> UpdateAsync({{ id_type }} id, CreateUpdate{{ entity }}Dto input);

    Task DeleteAsync({{ id_type }} id);
}";

    /// <summary>
    /// Application service template. filter_expr is pasted verbatim into a LINQ Where, so it must
    /// be a valid C# boolean expression over x and filter. sort_field goes into OrderBy, and
    /// create_expr must be a call to the entity's (id) constructor. The count runs before
    /// Skip/Take, so the total reflects the filtered set, not the page. Apply copies edit_columns
    /// from input to entity, and ToDto copies Id plus all columns.
    /// </summary>
    private const string TemplateAppService = @"using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Application.Dtos;
using Volo.Abp.Domain.Repositories;

namespace {{ ns }};

/// <summary>
/// {{ comment }}
/// 由 RenraTia 代码生成器生成，可按业务继续扩展。
/// 如需权限控制，把 [Authorize] 换成 [Authorize(RenraTiaPermissions.{{ permission_prefix }}.Default)]。
/// </summary>
[Authorize]
public class {{ entity }}AppService : RenraTiaAppService, I{{ entity }}AppService
{
    private readonly IRepository<{{ entity }}, {{ id_type }}> _repository;

    public {{ entity }}AppService(IRepository<{{ entity }}, {{ id_type }}> repository)
    {
        _repository = repository;
    }

    public virtual async Task<PagedResultDto<{{ entity }}Dto>> GetListAsync(Get{{ entity }}ListInput input)
    {
        var query = await _repository.GetQueryableAsync();

        if (!input.FilterText.IsNullOrWhiteSpace())
        {
            var filter = input.FilterText!;
            query = query.Where(x => {{ filter_expr }});
        }

        var totalCount = await AsyncExecuter.CountAsync(query);

        var items = await AsyncExecuter.ToListAsync(
            query.OrderBy(x => x.{{ sort_field }})
                .Skip(input.SkipCount)
                .Take(input.MaxResultCount));

        return new PagedResultDto<{{ entity }}Dto>(totalCount, items.Select(ToDto).ToList());
    }

    public virtual async Task<{{ entity }}Dto> GetAsync({{ id_type }} id)
    {
        return ToDto(await _repository.GetAsync(id));
    }

    public virtual async Task<{{ entity }}Dto> CreateAsync(CreateUpdate{{ entity }}Dto input)
    {
        var entity = {{ create_expr }};
        Apply(input, entity);

        await _repository.InsertAsync(entity, autoSave: true);
        return ToDto(entity);
    }

    public virtual async Task<{{ entity }}Dto> UpdateAsync({{ id_type }} id, CreateUpdate{{ entity }}Dto input)
    {
        var entity = await _repository.GetAsync(id);
        Apply(input, entity);

        await _repository.UpdateAsync(entity, autoSave: true);
        return ToDto(entity);
    }

    public virtual async Task DeleteAsync({{ id_type }} id)
    {
        await _repository.DeleteAsync(id);
    }

    private static void Apply(CreateUpdate{{ entity }}Dto input, {{ entity }} entity)
    {
{{~ for c in edit_columns ~}}
        entity.{{ c.name }} = input.{{ c.name }};
{{~ end ~}}
    }

    private static {{ entity }}Dto ToDto({{ entity }} entity)
    {
        return new {{ entity }}Dto
        {
            Id = entity.Id,
{{~ for c in columns ~}}
            {{ c.name }} = entity.{{ c.name }},
{{~ end ~}}
        };
    }
}";

    /// <summary>
    /// EF Core snippet. Only string columns get explicit property configuration, formed by
    /// concatenating the precomputed required and max-length clauses, which may each be empty. The
    /// table name is DbTablePrefix plus table_suffix. For example, table AppCourses yields suffix
    /// Courses. Doubled quotes are escapes inside the verbatim string.
    /// </summary>
    private const string TemplateDbContextSnippet = @"        // ---- {{ entity }}（表 {{ table }}）----
        public DbSet<{{ entity }}> {{ entity_plural }} { get; set; }

        // 放入 RenraTiaDbContext.OnModelCreating
        builder.Entity<{{ entity }}>(b =>
        {
            b.ToTable(RenraTiaConsts.DbTablePrefix + ""{{ table_suffix }}"", RenraTiaConsts.DbSchema);
            b.ConfigureByConvention();
{{~ for c in ef_columns ~}}
{{~ if c.is_string ~}}
            b.Property(x => x.{{ c.name }}){{ c.required_clause }}{{ c.max_length_clause }};
{{~ end ~}}
{{~ end ~}}
        });";

    /// <summary>
    /// Permission snippet. Default is GroupName followed by "." and permission_prefix, and the
    /// Create, Edit and Delete constants append their own suffix to Default. permission_var becomes
    /// the local variable name that the child permissions are attached to. With module Catalog and
    /// entity Course, Default's suffix is ".Catalog.Course".
    /// </summary>
    private const string TemplatePermissionSnippet = @"// ---- 追加到 RenraTiaPermissions ----
public static partial class {{ module }}
{
    public static class {{ entity }}
    {
        public const string Default = GroupName + "".{{ permission_prefix }}"";
        public const string Create = Default + "".Create"";
        public const string Edit = Default + "".Edit"";
        public const string Delete = Default + "".Delete"";
    }
}

// ---- 追加到 RenraTiaPermissionDefinitionProvider ----
var {{ permission_var }} = group.AddPermission(RenraTiaPermissions.{{ permission_prefix }}.Default, L(""Permission:{{ permission_prefix }}""));
{{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Create, L(""Permission:Create""));
{{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Edit, L(""Permission:Edit""));
{{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Delete, L(""Permission:Delete""));";

    /// <summary>
    /// Menu snippet. The route "~/{entity_plural}" matches the page folder that GenerateAsync uses
    /// for the Index page. requiredPermissionName points at the Default constant from the
    /// permission snippet, so both snippets have to be applied together.
    /// </summary>
    private const string TemplateMenuSnippet = @"// ---- 追加到 RenraTiaMenus ----
public const string {{ entity_plural }} = Prefix + "".{{ entity_plural }}"";

// ---- 追加到 RenraTiaMenuContributor（platformGroup 内）----
platformGroup.AddItem(new ApplicationMenuItem(
    RenraTiaMenus.{{ entity_plural }}, ""{{ entity }}"", ""~/{{ entity_plural }}"",
    icon: ""fa fa-table"", order: 99,
    requiredPermissionName: RenraTiaPermissions.{{ permission_prefix }}.Default));";

    /// <summary>
    /// Razor page template. list_columns holds at most five columns, and list_column_count_plus_one
    /// sets the empty-row colspan to cover them plus the Actions column. Bool columns render as a
    /// check mark or a dash. The save form carries EditId and FilterText as route values so the
    /// page model can choose update or create and keep the current filter. Non-bool inputs append
    /// attribute clauses from BuildColumn, each starting with a space, so an empty clause leaves
    /// the tag intact.
    /// </summary>
    private const string TemplatePageCshtml = @"@page
@using RenraTia.Localization
@using Microsoft.AspNetCore.Mvc.Localization
@using Volo.Abp.AspNetCore.Mvc.UI.Layout
@inject IHtmlLocalizer<RenraTiaResource> L
@inject IPageLayout PageLayout
@model IndexModel
@{
    PageLayout.Content.Title = ""{{ entity }}"";
    PageLayout.Content.MenuItemName = ""RenraTia.{{ entity_plural }}"";
}

@if (TempData[""StatusMessage""] != null)
{
    <div class=""alert alert-success"">@TempData[""StatusMessage""]</div>
}

<div class=""row"">
    <div class=""col-lg-8"">
        <div class=""card mb-3"">
            <div class=""card-body"">
                <form method=""get"" class=""row g-2 align-items-end"">
                    <div class=""col-auto"">
                        <label class=""form-label"" for=""FilterText"">@L[""Filter""]</label>
                        <input type=""text"" class=""form-control"" id=""FilterText"" name=""FilterText"" value=""@Model.FilterText"" />
                    </div>
                    <div class=""col-auto"">
                        <button type=""submit"" class=""btn btn-primary"">@L[""Search""]</button>
                    </div>
                </form>
            </div>
        </div>

        <div class=""card"">
            <div class=""card-header d-flex justify-content-between align-items-center"">
                <span>{{ entity }} (@Model.Items.TotalCount)</span>
                <a class=""btn btn-sm btn-outline-primary"" asp-page=""./Index"">@L[""New""]</a>
            </div>
            <div class=""table-responsive"">
                <table class=""table table-striped mb-0"">
                    <thead>
                        <tr>
{{~ for c in list_columns ~}}
                            <th>{{ c.comment }}</th>
{{~ end ~}}
                            <th>@L[""Actions""]</th>
                        </tr>
                    </thead>
                    <tbody>
                        @if (Model.Items.Items.Count == 0)
                        {
                            <tr><td colspan=""{{ list_column_count_plus_one }}"" class=""text-center text-muted py-4"">@L[""NoData""]</td></tr>
                        }
                        @foreach (var item in Model.Items.Items)
                        {
                            <tr>
{{~ for c in list_columns ~}}
{{~ if c.is_bool ~}}
                                <td>@(item.{{ c.name }} == true ? ""✔"" : ""-"")</td>
{{~ else ~}}
                                <td>@item.{{ c.name }}</td>
{{~ end ~}}
{{~ end ~}}
                                <td class=""text-nowrap"">
                                    <a class=""btn btn-sm btn-outline-secondary"" asp-page=""./Index"" asp-route-EditId=""@item.Id"">@L[""Edit""]</a>
                                    <form method=""post"" asp-page-handler=""Delete"" asp-route-id=""@item.Id"" class=""d-inline"" onsubmit=""return confirm('@L[""ConfirmDelete""]');"">
                                        <button type=""submit"" class=""btn btn-sm btn-outline-danger"">@L[""Delete""]</button>
                                    </form>
                                </td>
                            </tr>
                        }
                    </tbody>
                </table>
            </div>
        </div>
    </div>

    <div class=""col-lg-4"">
        <div class=""card"">
            <div class=""card-header"">@(Model.IsEditMode ? L[""Edit""].Value : L[""New""].Value)</div>
            <div class=""card-body"">
                <form method=""post"" asp-page-handler=""Save"" asp-route-EditId=""@Model.EditId"" asp-route-FilterText=""@Model.FilterText"">
{{~ for c in edit_columns ~}}
{{~ if c.type == ""bool?"" ~}}
                    <div class=""mb-3"">
                        <label class=""form-label"">{{ c.comment }}</label>
                        <select class=""form-select"" asp-for=""Input.{{ c.name }}"">
                            <option value=""""></option>
                            <option value=""true"">✔</option>
                            <option value=""false"">-</option>
                        </select>
                    </div>
{{~ else if c.is_bool ~}}
                    <div class=""form-check mb-3"">
                        <input class=""form-check-input"" type=""checkbox"" asp-for=""Input.{{ c.name }}"" />
                        <label class=""form-check-label"">{{ c.comment }}</label>
                    </div>
{{~ else ~}}
                    <div class=""mb-3"">
                        <label class=""form-label"">{{ c.comment }}</label>
                        <input class=""form-control"" asp-for=""Input.{{ c.name }}""{{ c.input_type_clause }}{{ c.maxlength_clause }}{{ c.required_clause_html }} />
                    </div>
{{~ end ~}}
{{~ end ~}}
                    <button type=""submit"" class=""btn btn-primary"">@L[""Save""]</button>
                    @if (Model.IsEditMode)
                    {
                        <a class=""btn btn-secondary"" asp-page=""./Index"">@L[""Cancel""]</a>
                    }
                </form>
            </div>
        </div>
    </div>
</div>";

    /// <summary>
    /// Page model template. OnGetAsync requests only MaxResultCount 50 with the default SkipCount,
    /// so the page shows the first 50 matches. When EditId is bound, it prefills Input by copying
    /// edit_columns from GetAsync. OnPostSaveAsync picks UpdateAsync or CreateAsync by whether
    /// EditId has a value. Both post handlers redirect back with FilterText, so the list reloads
    /// with the same filter.
    /// </summary>
    private const string TemplatePageModel = @"using System;
using System.Threading.Tasks;
using RenraTia.Localization;
using {{ ns }};
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Volo.Abp.Application.Dtos;

namespace RenraTia.Web.Pages.{{ entity_plural }};

[Authorize]
public class IndexModel : RenraTiaPageModel
{
    private readonly I{{ entity }}AppService _appService;

    public IndexModel(I{{ entity }}AppService appService)
    {
        _appService = appService;
    }

    [BindProperty(SupportsGet = true)]
    public string? FilterText { get; set; }

    [BindProperty(SupportsGet = true)]
    public {{ id_type }}? EditId { get; set; }

    [BindProperty]
    public CreateUpdate{{ entity }}Dto Input { get; set; } = new();

    public PagedResultDto<{{ entity }}Dto> Items { get; private set; } = new();

    public bool IsEditMode => EditId != null;

    public async Task OnGetAsync()
    {
        Items = await _appService.GetListAsync(new Get{{ entity }}ListInput
        {
            FilterText = FilterText,
            MaxResultCount = 50
        });

        if (EditId is {{ id_type }} editId)
        {
            var dto = await _appService.GetAsync(editId);
            Input = new CreateUpdate{{ entity }}Dto
            {
{{~ for c in edit_columns ~}}
                {{ c.name }} = dto.{{ c.name }},
{{~ end ~}}
            };
        }
    }

    public async Task<IActionResult> OnPostSaveAsync()
    {
        if (EditId is {{ id_type }} editId)
        {
            await _appService.UpdateAsync(editId, Input);
        }
        else
        {
            await _appService.CreateAsync(Input);
        }

        return RedirectToPage(new { FilterText });
    }

    public async Task<IActionResult> OnPostDeleteAsync({{ id_type }} id)
    {
        await _appService.DeleteAsync(id);
        return RedirectToPage(new { FilterText });
    }
}";

    /// <summary>
    /// Sole source of table metadata. All three public methods read tables through it and never
    /// query the database themselves.
    /// </summary>
    private readonly ICodeGenerationSchemaReader _schemaReader;

    public CodeGeneratorAppService(ICodeGenerationSchemaReader schemaReader)
    {
        _schemaReader = schemaReader;
    }

    /// <summary>
    /// Summarizes every table sorted by name. HasPrimaryKey is true when any column is flagged as a
    /// key, which lets a caller spot tables that will trigger the Guid fallback warning in
    /// GenerateAsync.
    /// </summary>
    public virtual async Task<ListResultDto<TableSummaryDto>> GetTablesAsync()
    {
        var tables = await _schemaReader.GetTablesAsync();

        var items = tables
            .OrderBy(x => x.Name)
            .Select(x => new TableSummaryDto
            {
                Name = x.Name,
                Comment = x.Comment,
                ColumnCount = x.Columns.Count,
                EstimatedRowCount = x.EstimatedRowCount,
                HasPrimaryKey = x.Columns.Any(c => c.IsPrimaryKey)
            })
            .ToList();

        return new ListResultDto<TableSummaryDto>(items);
    }

    public virtual async Task<TableDetailDto> GetTableAsync(string tableName)
    {
        var table = await _schemaReader.GetTableAsync(tableName);
        // A null result from the reader becomes a BusinessException carrying the requested name.
        // GenerateAsync handles a missing table the same way.
        if (table is null)
        {
            throw new BusinessException("RenraTia:TableNotFound")
                .WithData("Table", tableName);
        }

        // The per-column preview uses the same MapType and ToPascalCase calls as BuildColumn, so
        // the types and property names shown match those in generated code. IsAuditField marks the
        // columns that GenerateAsync will leave out.
        return new TableDetailDto
        {
            Name = table.Name,
            Comment = table.Comment,
            Columns = table.Columns.Select(x => new TableColumnDto
            {
                Name = x.Name,
                DataType = x.DataType,
                CSharpType = CodeGenerationConventions.MapType(x),
                PropertyName = CodeGenerationConventions.ToPascalCase(x.Name),
                IsNullable = x.IsNullable,
                IsPrimaryKey = x.IsPrimaryKey,
                IsIdentity = x.IsIdentity,
                MaxLength = x.MaxLength,
                Comment = x.Comment,
                IsAuditField = CodeGenerationConventions.IsAuditField(x.Name)
            }).ToList()
        };
    }

    /// <summary>
    /// This permission is required in addition to the class-level one, so a caller that can browse
    /// tables may still be refused generation.
    /// </summary>
    [Authorize("RenraTia.CodeGenerator.Generate")]
    public virtual async Task<GeneratedResultDto> GenerateAsync(GenerateCodeInput input)
    {
        // Rejects a null or blank table name before any schema read happens.
        Check.NotNullOrWhiteSpace(input.TableName, nameof(input.TableName));

        var table = await _schemaReader.GetTableAsync(input.TableName);
        if (table is null)
        {
            throw new BusinessException("RenraTia:TableNotFound")
                .WithData("Table", input.TableName);
        }

        // A blank entity name falls back to a name inferred from the table name. A supplied name
        // is passed through ToPascalCase.
        var entityName = input.EntityName.IsNullOrWhiteSpace()
            ? CodeGenerationConventions.InferEntityName(table.Name)
            : CodeGenerationConventions.ToPascalCase(input.EntityName);

        // The module name defaults to "Generated". It drives the namespace, every file path under
        // the layer folders and the permission prefix.
        var moduleName = input.ModuleName.IsNullOrWhiteSpace()
            ? "Generated"
            : CodeGenerationConventions.ToPascalCase(input.ModuleName);

        // With module Catalog and entity Course, this gives ns RenraTia.Catalog and
        // permissionPrefix Catalog.Course, and permissionVar is ToCamelCase of that prefix.
        // entityPlural names the page folder, the menu constant, the route and the DbSet.
        var ns = $"RenraTia.{moduleName}";
        var entityPlural = CodeGenerationConventions.Pluralize(entityName);
        var permissionPrefix = $"{moduleName}.{entityName}";
        var permissionVar = CodeGenerationConventions.ToCamelCase(permissionPrefix);

        // Warnings are collected and returned alongside the files. None of them stops generation.
        var warnings = new List<string>();

        // 主键：优先用真实主键，没有主键时退化为 Guid 并提示
        var primaryKey = table.Columns.FirstOrDefault(x => x.IsPrimaryKey);
        if (primaryKey is null)
        {
            warnings.Add("该表没有主键，已按 Id(Guid) 生成，请手动调整实体主键。");
            // The synthetic column exists only to derive idType. It is not added to table.Columns,
            // so the business column filter below is unaffected.
            primaryKey = new DbColumnInfo { Name = "Id", DataType = "uuid" };
        }

        // Case-insensitive prefix check. It only adds a warning, and generation continues for such
        // tables.
        if (table.Name.StartsWith("Abp", StringComparison.OrdinalIgnoreCase))
        {
            warnings.Add("该表属于 ABP 框架内置表，生成代码前请确认不会与模块实体冲突。");
        }

        // The key is mapped from a copy marked not nullable, because idType is used as a generic
        // argument, a constructor parameter type and the base class key type in every template.
        var idType = CodeGenerationConventions.MapType(new DbColumnInfo
        {
            Name = primaryKey.Name,
            DataType = primaryKey.DataType,
            IsNullable = false
        });

        // 业务列：排除主键与审计字段
        var businessColumns = table.Columns
            .Where(x => !x.IsPrimaryKey && !CodeGenerationConventions.IsAuditField(x.Name))
            .ToList();

        // An empty column set still renders every file. Each template loop simply runs zero times.
        if (businessColumns.Count == 0)
        {
            warnings.Add("除主键与审计字段外没有业务列，生成的实体为空。");
        }

        // Column order follows table.Columns, and that order decides which five columns appear in
        // the page list.
        var columnModels = businessColumns.Select(BuildColumn).ToList();

        // The cast relies on BuildColumn always storing a bool under "is_string".
        var firstStringColumn = columnModels.FirstOrDefault(x => (bool)x["is_string"]!);
        // For a first string property named Title, this gives "x.Title.Contains(filter)". With no
        // string column it gives "true", so the generated Where keeps every row.
        var filterExpr = firstStringColumn is null
            ? "true"
            : $"x.{firstStringColumn["name"]}.Contains(filter)";

        // Sorting is fixed to Id, which every generated entity gets from its aggregate root base.
        var sortField = "Id";

        // Template variable lookup goes through these keys, so renaming one here means renaming it
        // in every template. columns, edit_columns and ef_columns share one list. With 3 columns,
        // list_column_count_plus_one is 4; with 8 columns it is min(8,5)+1 = 6. A blank table
        // comment falls back to the entity name.
        var model = new Dictionary<string, object?>
        {
            ["ns"] = ns,
            ["module"] = moduleName,
            ["entity"] = entityName,
            ["entity_plural"] = entityPlural,
            ["table"] = table.Name,
            ["table_suffix"] = GetTableSuffix(table.Name),
            ["id_type"] = idType,
            ["comment"] = Sanitize(table.Comment) ?? entityName,
            ["columns"] = columnModels,
            ["edit_columns"] = columnModels,
            ["list_columns"] = columnModels.Take(5).ToList(),
            ["list_column_count_plus_one"] = Math.Min(columnModels.Count, 5) + 1,
            ["ef_columns"] = columnModels,
            ["filter_expr"] = filterExpr,
            ["sort_field"] = sortField,
            ["create_expr"] = BuildCreateExpression(entityName, idType),
            ["permission_prefix"] = permissionPrefix,
            ["permission_var"] = permissionVar
        };

        // Six files are always produced, in this order. Their paths are relative to the solution
        // root and are repeated in the steps of BuildReadme.
        var files = new List<GeneratedFileDto>
        {
            new()
            {
                Path = $"src/RenraTia.Domain/{moduleName}/{entityName}.cs",
                Content = Render(TemplateEntity, model)
            },
            new()
            {
                Path = $"src/RenraTia.Application.Contracts/{moduleName}/{entityName}Contracts.cs",
                Content = Render(TemplateContracts, model)
            },
            new()
            {
                Path = $"src/RenraTia.Application/{moduleName}/{entityName}AppService.cs",
                Content = Render(TemplateAppService, model)
            },
            new()
            {
                Path = $"src/RenraTia.EntityFrameworkCore/DbContext.{entityName}.snippet.txt",
                Content = Render(TemplateDbContextSnippet, model)
            },
            new()
            {
                Path = $"snippets/Permissions.{entityName}.txt",
                Content = Render(TemplatePermissionSnippet, model)
            },
            new()
            {
                Path = $"snippets/Menu.{entityName}.txt",
                Content = Render(TemplateMenuSnippet, model)
            }
        };

        // The two page files are added only on request. Only the markup file sets Language, and
        // the other files leave it unset.
        if (input.GenerateUi)
        {
            files.Add(new GeneratedFileDto
            {
                Path = $"src/RenraTia.Web/Pages/{entityPlural}/Index.cshtml",
                Content = Render(TemplatePageCshtml, model),
                Language = "html"
            });
            files.Add(new GeneratedFileDto
            {
                Path = $"src/RenraTia.Web/Pages/{entityPlural}/Index.cshtml.cs",
                Content = Render(TemplatePageModel, model)
            });
        }

        // The setup notes are always appended last, after any page files.
        files.Add(new GeneratedFileDto
        {
            Path = $"GENERATED.{entityName}.md",
            Content = BuildReadme(entityName, entityPlural, moduleName, permissionPrefix, table.Name),
            Language = "markdown"
        });

        // The result echoes the derived names so a caller can show them without parsing file
        // contents.
        return new GeneratedResultDto
        {
            EntityName = entityName,
            TableName = table.Name,
            ModuleName = moduleName,
            PermissionPrefix = permissionPrefix,
            Files = files,
            Warnings = warnings
        };
    }

    /// <summary>
    /// Precomputes every string the templates need, so the templates only substitute and loop. The
    /// clauses start with "." or a space, so an empty clause concatenates cleanly. For a
    /// non-nullable column course_title with MaxLength 200 that maps to string: required_clause is
    /// ".IsRequired()", max_length_clause is ".HasMaxLength(200)", maxlength_clause is '
    /// maxlength="200"', required_clause_html is " required", and a blank comment becomes "course
    /// title". The type checks trim '?', so "string?" and "bool?" count as string and bool.
    /// </summary>
    private static Dictionary<string, object?> BuildColumn(DbColumnInfo column)
    {
        var propertyName = CodeGenerationConventions.ToPascalCase(column.Name);
        var csharpType = CodeGenerationConventions.MapType(column);
        var comment = Sanitize(column.Comment) ?? SplitWords(column.Name);
        var isString = csharpType.TrimEnd('?') == "string";

        return new Dictionary<string, object?>
        {
            ["name"] = propertyName,
            ["type"] = csharpType,
            ["init"] = CodeGenerationConventions.DefaultValueSuffix(csharpType),
            ["comment"] = comment,
            ["is_string"] = isString,
            ["is_bool"] = csharpType.TrimEnd('?') == "bool",
            ["is_date"] = csharpType.TrimEnd('?') == "DateTime",
            ["required"] = !column.IsNullable,
            ["max_length"] = column.MaxLength,
            ["required_clause"] = column.IsNullable ? "" : ".IsRequired()",
            ["max_length_clause"] = column.MaxLength.HasValue ? $".HasMaxLength({column.MaxLength.Value})" : "",
            ["input_type_clause"] = BuildInputType(csharpType),
            ["maxlength_clause"] = column.MaxLength.HasValue ? $" maxlength=\"{column.MaxLength.Value}\"" : "",
            ["required_clause_html"] = column.IsNullable ? "" : " required"
        };
    }

    /// <summary>
    /// The nullable suffix is trimmed first, so "decimal?" gives ' type="number"'. Types not listed
    /// return an empty string, which leaves the browser's default text input. Bool columns never
    /// use this clause in the page template, because they take the checkbox branch.
    /// </summary>
    private static string BuildInputType(string csharpType)
    {
        switch (csharpType.TrimEnd('?'))
        {
            case "int" or "long" or "short" or "float" or "decimal" or "double":
                return " type=\"number\"";
            case "DateTime":
                return " type=\"date\"";
            case "TimeSpan":
                return " type=\"time\"";
            default:
                return "";
        }
    }

    private static string BuildCreateExpression(string entity, string idType)
    {
        // Matches idType exactly. Guid keys get a fresh value from GuidGenerator inside the
        // generated service. int and long pass a zero literal of matching type. Any other key type
        // passes default!.
        switch (idType)
        {
            case "Guid":
                return $"new {entity}(GuidGenerator.Create())";
            case "int":
                return $"new {entity}(0)";
            case "long":
                return $"new {entity}(0L)";
            default:
                return $"new {entity}(default!)";
        }
    }

    /// <summary>
    /// The match is ordinal and case-sensitive, and the length check keeps a table named exactly
    /// "App" unchanged. For example, "AppCourses" gives "Courses".
    /// </summary>
    private static string GetTableSuffix(string tableName)
    {
        // App*_Name -> Name；ABP 表保持原样
        if (tableName.StartsWith("App", StringComparison.Ordinal) && tableName.Length > 3)
        {
            return tableName[3..];
        }

        return tableName;
    }

    /// <summary>
    /// Only underscores become spaces, and letter case is kept. For example, "course_title" gives
    /// "course title".
    /// </summary>
    private static string SplitWords(string name)
    {
        var sb = new StringBuilder();
        foreach (var ch in name)
        {
            sb.Append(ch == '_' ? ' ' : ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Blank text returns null so callers can fall back with ??. Carriage returns and newlines
    /// become spaces, so a multi-line database comment stays on the single /// line or table header
    /// it is placed in. Double quotes become single quotes.
    /// </summary>
    private static string? Sanitize(string? text)
    {
        if (text.IsNullOrWhiteSpace())
        {
            return null;
        }

        return text!.Replace("\r", " ").Replace("\n", " ").Replace("\"", "'").Trim();
    }

    /// <summary>
    /// Templates are parsed again on every call, seven to nine times per GenerateAsync. Parse
    /// errors become a BusinessException listing all messages. Each render gets a fresh context
    /// with the model pushed as its global scope. Because StrictVariables is false, undefined names
    /// render as empty.
    /// </summary>
    private static string Render(string templateText, IDictionary<string, object?> model)
    {
        var template = Template.Parse(templateText);
        if (template.HasErrors)
        {
            throw new BusinessException("RenraTia:CodeTemplateError")
                .WithData("Error", string.Join("; ", template.Messages));
        }

        var context = new TemplateContext
        {
            StrictVariables = false
        };
        context.PushGlobal(ToScriptObject(model));

        return template.Render(context);
    }

    /// <summary>
    /// Copies each entry after converting it through ToScriptValue. Nested dictionaries therefore
    /// become nested script objects, so member access such as c.name resolves in templates.
    /// </summary>
    private static ScriptObject ToScriptObject(IDictionary<string, object?> dictionary)
    {
        var obj = new ScriptObject();
        foreach (var pair in dictionary)
        {
            obj[pair.Key] = ToScriptValue(pair.Value);
        }

        return obj;
    }

    /// <summary>
    /// A List of Dictionary values matches the IEnumerable of IDictionary case through interface
    /// covariance. Each column dictionary becomes a ScriptObject that template loops can walk.
    /// Strings, bools and boxed numbers, including a boxed MaxLength, pass through unchanged.
    /// </summary>
    private static object? ToScriptValue(object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case IDictionary<string, object?> dict:
                return ToScriptObject(dict);
            case IEnumerable<IDictionary<string, object?>> list:
                return list.Select(ToScriptObject).ToList();
            default:
                return value;
        }
    }

    /// <summary>
    /// The steps repeat the paths built in GenerateAsync, so a path change there needs the same
    /// change here. The text is an interpolated verbatim string, so literal braces would have to be
    /// doubled.
    /// </summary>
    private static string BuildReadme(string entity, string entityPlural, string module, string permissionPrefix, string tableName)
    {
        return $@"# {entity} 代码生成说明

源表：`{tableName}`
模块：`RenraTia.{module}`
权限码前缀：`RenraTia.{permissionPrefix}`

## 落地步骤

1. 把 `src/RenraTia.Domain/{module}/{entity}.cs` 拷到对应目录。
2. `src/RenraTia.Application.Contracts/{module}/{entity}Contracts.cs` → DTO 与 AppService 接口。
3. `src/RenraTia.Application/{module}/{entity}AppService.cs` → 应用服务。
4. 打开 `src/RenraTia.EntityFrameworkCore/EntityFrameworkCore/RenraTiaDbContext.cs`：
   - 把 `DbContext.{entity}.snippet.txt` 里的 `DbSet` 放到类顶部；
   - 把 `builder.Entity<{entity}>(...)` 片段放进 `OnModelCreating`。
5. 在 `RenraTiaPermissions` 与 `RenraTiaPermissionDefinitionProvider` 追加 `snippets/Permissions.{entity}.txt` 的内容。
6. 在菜单里追加 `snippets/Menu.{entity}.txt` 的内容。
7. 生成迁移：`dotnet ef migrations add Add{entity} -p src/RenraTia.EntityFrameworkCore -s src/RenraTia.DbMigrator -o Migrations`
8. 运行迁移：`cd src/RenraTia.DbMigrator && dotnet run`

## 注意

- 生成器不会写盘，也不会覆盖已有文件。
- `[Authorize]` 只要求登录；接入权限时替换为 `[Authorize(RenraTiaPermissions.{permissionPrefix}.Default)]`。
- 页面文件位于 `src/RenraTia.Web/Pages/{entityPlural}/`。";
    }
}
