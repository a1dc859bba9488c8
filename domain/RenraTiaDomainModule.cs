/*
 * The domain module: registers the RenraTia localization resource (Chinese first) and maps the
 * "RenraTia" error-code namespace to it, so a BusinessException code is also a text key; every
 * resource also reads the texts overridden in the database. Binds the "TenantDomain" section.
 */
using Microsoft.Extensions.DependencyInjection;
using RenraTia.Localization;
using RenraTia.MultiTenancy;
using Volo.Abp.Domain;
using Volo.Abp.ExceptionHandling.Localization;
using Volo.Abp.Localization;
using Volo.Abp.Modularity;

namespace RenraTia;

[DependsOn(typeof(AbpDddDomainModule))]
public class RenraTiaDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpLocalizationOptions>(options =>
        {
            options.Resources.Add<RenraTiaResource>("zh-Hans").AddVirtualJson("/Localization/RenraTia");
            options.DefaultResourceType = typeof(RenraTiaResource);
            options.Languages.Add(new LanguageInfo("zh-Hans", "zh-Hans", "简体中文"));
            options.Languages.Add(new LanguageInfo("en", "en", "English"));
            options.GlobalContributors.Add(typeof(DatabaseLocalizationResourceContributor));
        });
        Configure<AbpExceptionLocalizationOptions>(options =>
        {
            options.MapCodeNamespace("RenraTia", typeof(RenraTiaResource));
        });
        context.Services.Configure<TenantDomainSettings>(context.Services.GetConfiguration().GetSection("TenantDomain"));
    }
}
