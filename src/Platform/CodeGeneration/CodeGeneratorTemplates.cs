namespace RenraTia.Platform.CodeGeneration;

/// <summary>
/// 代码生成模板包：Scriban 模板，变量在 <see cref="CodeGeneratorAppService" /> 中组装。
/// 模板内只用简单的 {{ }} 变量输出与 {{~ if ~}} {{~ for ~}} 条件/循环，
/// 复杂逻辑（字段类型映射、列名后缀处理等）由 .NET 侧预先算好再传入。
/// </summary>
public static class CodeGeneratorTemplates
{
    /// <summary>ABP 实体</summary>
    public const string Entity = """
                                 using System;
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
                                 }
                                 """;

    /// <summary>应用服务接口 + DTO</summary>
    public const string Contracts = """
                                    using System;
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
                                    }
                                    """;

    /// <summary>应用服务实现（仓储 CRUD）</summary>
    public const string AppService = """
                                     using System;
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
                                     }
                                     """;

    /// <summary>EF Core 配置片段</summary>
    public const string EfConfiguration = """
                                                   // ---- {{ entity }}（表 {{ table }}）----
                                                   public DbSet<{{ entity }}> {{ entity_plural }} { get; set; }

                                                   // 放入 RenraTiaDbContext.OnModelCreating
                                                   builder.Entity<{{ entity }}>(b =>
                                                   {
                                                       b.ToTable(RenraTiaConsts.DbTablePrefix + "{{ table_suffix }}", RenraTiaConsts.DbSchema);
                                                       b.ConfigureByConvention();
                                           {{~ for c in ef_columns ~}}
                                           {{~ if c.is_string ~}}
                                                       b.Property(x => x.{{ c.name }}){{ c.required_clause }}{{ c.max_length_clause }};
                                           {{~ end ~}}
                                           {{~ end ~}}
                                                   });
                                           """;

    /// <summary>Razor Index.cshtml</summary>
    public const string Page = """
                               @page
                               @using RenraTia.Localization
                               @using Microsoft.AspNetCore.Mvc.Localization
                               @using Volo.Abp.AspNetCore.Mvc.UI.Layout
                               @inject IHtmlLocalizer<RenraTiaResource> L
                               @inject IPageLayout PageLayout
                               @model IndexModel
                               @{
                                   PageLayout.Content.Title = "{{ entity }}";
                                   PageLayout.Content.MenuItemName = "RenraTia.{{ entity_plural }}";
                               }

                               @if (TempData["StatusMessage"] != null)
                               {
                                   <div class="alert alert-success">@TempData["StatusMessage"]</div>
                               }

                               <div class="row">
                                   <div class="col-lg-8">
                                       <div class="card mb-3">
                                           <div class="card-body">
                                               <form method="get" class="row g-2 align-items-end">
                                                   <div class="col-auto">
                                                       <label class="form-label" for="FilterText">@L["Filter"]</label>
                                                       <input type="text" class="form-control" id="FilterText" name="FilterText" value="@Model.FilterText" />
                                                   </div>
                                                   <div class="col-auto">
                                                       <button type="submit" class="btn btn-primary">@L["Search"]</button>
                                                   </div>
                                               </form>
                                           </div>
                                       </div>

                                       <div class="card">
                                           <div class="card-header d-flex justify-content-between align-items-center">
                                               <span>{{ entity }} (@Model.Items.TotalCount)</span>
                                               <a class="btn btn-sm btn-outline-primary" asp-page="./Index">@L["New"]</a>
                                           </div>
                                           <div class="table-responsive">
                                               <table class="table table-striped mb-0">
                                                   <thead>
                                                       <tr>
                               {{~ for c in list_columns ~}}
                                                           <th>{{ c.comment }}</th>
                               {{~ end ~}}
                                                           <th>@L["Actions"]</th>
                                                       </tr>
                                                   </thead>
                                                   <tbody>
                                                       @if (Model.Items.Items.Count == 0)
                                                       {
                                                           <tr><td colspan="{{ list_column_count_plus_one }}" class="text-center text-muted py-4">@L["NoData"]</td></tr>
                                                       }
                                                       @foreach (var item in Model.Items.Items)
                                                       {
                                                           <tr>
                               {{~ for c in list_columns ~}}
                               {{~ if c.is_bool ~}}
                                                               <td>@(item.{{ c.name }} ? "✔" : "-")</td>
                               {{~ else ~}}
                                                               <td>@item.{{ c.name }}</td>
                               {{~ end ~}}
                               {{~ end ~}}
                                                               <td class="text-nowrap">
                                                                   <a class="btn btn-sm btn-outline-secondary" asp-page="./Index" asp-route-EditId="@item.Id">@L["Edit"]</a>
                                                                   <form method="post" asp-page-handler="Delete" asp-route-id="@item.Id" class="d-inline" onsubmit="return confirm('@L["ConfirmDelete"]');">
                                                                       <button type="submit" class="btn btn-sm btn-outline-danger">@L["Delete"]</button>
                                                                   </form>
                                                               </td>
                                                           </tr>
                                                       }
                                                   </tbody>
                                               </table>
                                           </div>
                                       </div>
                                   </div>

                                   <div class="col-lg-4">
                                       <div class="card">
                                           <div class="card-header">@(Model.IsEditMode ? L["Edit"].Value : L["New"].Value)</div>
                                           <div class="card-body">
                                               <form method="post" asp-page-handler="Save" asp-route-EditId="@Model.EditId" asp-route-FilterText="@Model.FilterText">
                               {{~ for c in edit_columns ~}}
                               {{~ if c.is_bool ~}}
                                                   <div class="form-check mb-3">
                                                       <input class="form-check-input" type="checkbox" asp-for="Input.{{ c.name }}" />
                                                       <label class="form-check-label">{{ c.comment }}</label>
                                                   </div>
                               {{~ else ~}}
                                                   <div class="mb-3">
                                                       <label class="form-label">{{ c.comment }}</label>
                                                       <input class="form-control" asp-for="Input.{{ c.name }}"{{ c.input_type_clause }}{{ c.maxlength_clause }}{{ c.required_clause_html }} />
                                                   </div>
                               {{~ end ~}}
                               {{~ end ~}}
                                                   <button type="submit" class="btn btn-primary">@L["Save"]</button>
                                                   @if (Model.IsEditMode)
                                                   {
                                                       <a class="btn btn-secondary" asp-page="./Index">@L["Cancel"]</a>
                                                   }
                                               </form>
                                           </div>
                                       </div>
                                   </div>
                               </div>
                               """;

    /// <summary>PageModel（Index.cshtml.cs）</summary>
    public const string PageModel = """
                                    using System;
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

                                        public bool IsEditMode => EditId.HasValue;

                                        public async Task OnGetAsync()
                                        {
                                            Items = await _appService.GetListAsync(new Get{{ entity }}ListInput
                                            {
                                                FilterText = FilterText,
                                                MaxResultCount = 50
                                            });

                                            if (EditId.HasValue)
                                            {
                                                var dto = await _appService.GetAsync(EditId.Value);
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
                                            if (EditId.HasValue)
                                            {
                                                await _appService.UpdateAsync(EditId.Value, Input);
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
                                    }
                                    """;

    /// <summary>权限定义片段</summary>
    public const string PermissionSnippet = """
                                            // ---- 追加到 RenraTiaPermissions ----
                                            public static class {{ permission_prefix }}
                                            {
                                                public const string Default = GroupName + ".{{ permission_prefix }}";
                                                public const string Create = Default + ".Create";
                                                public const string Edit = Default + ".Edit";
                                                public const string Delete = Default + ".Delete";
                                            }

                                            // ---- 追加到 RenraTiaPermissionDefinitionProvider ----
                                            var {{ permission_var }} = group.AddPermission(RenraTiaPermissions.{{ permission_prefix }}.Default, L("Permission:{{ permission_prefix }}"));
                                            {{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Create, L("Permission:Create"));
                                            {{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Edit, L("Permission:Edit"));
                                            {{ permission_var }}.AddChild(RenraTiaPermissions.{{ permission_prefix }}.Delete, L("Permission:Delete"));
                                            """;

    /// <summary>菜单片段（需自动登记菜单时由服务端按需启用）</summary>
    public const string MenuSnippet = """
                                      // ---- 追加到 RenraTiaMenus ----
                                      public const string {{ entity_plural }} = Prefix + ".{{ entity_plural }}";

                                      // ---- 追加到 RenraTiaMenuContributor（platformGroup 内）----
                                      platformGroup.AddItem(new ApplicationMenuItem(
                                          RenraTiaMenus.{{ entity_plural }}, "{{ entity }}", "~/{{ entity_plural }}",
                                          icon: "fa fa-table", order: 99,
                                          requiredPermissionName: RenraTiaPermissions.{{ permission_prefix }}.Default));
                                      """;
}
