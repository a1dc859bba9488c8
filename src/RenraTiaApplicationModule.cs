/*
 * Registers the application layer with ABP and sets up file storage and background processing. The
 * listed modules are initialized before this one. During service setup it binds file storage
 * options from configuration and sends every blob container to the composite provider. Once the
 * application has started, it starts the scheduled-job and export workers.
 */
using System.Threading.Tasks;
using RenraTia.Localization;
using RenraTia.Platform;
using RenraTia.Platform.Exporting;
using RenraTia.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Volo.Abp;
using Volo.Abp.Account;
using Volo.Abp.BlobStoring;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement;
using Volo.Abp.SettingManagement;
using Volo.Abp.TenantManagement;

namespace RenraTia;

/// <summary>
/// ABP initializes every listed module before this one, so their services and settings already
/// exist when this module configures and starts.
/// </summary>
[DependsOn(
    typeof(RenraTiaDomainModule),
    typeof(RenraTiaApplicationContractsModule),
    typeof(AbpPermissionManagementApplicationModule),
    typeof(AbpFeatureManagementApplicationModule),
    typeof(AbpIdentityApplicationModule),
    typeof(AbpAccountApplicationModule),
    typeof(AbpTenantManagementApplicationModule),
    typeof(AbpSettingManagementApplicationModule)
    )]
public class RenraTiaApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        // Binds the "FileStorage" configuration section to FileStorageOptions; if the section is
        // missing, the options keep their default values.
        context.Services.Configure<FileStorageOptions>(
            context.Services.GetConfiguration().GetSection("FileStorage"));

        // The default container and every named container both get the composite provider, so no
        // container resolves to a different blob provider.
        Configure<AbpBlobStoringOptions>(options =>
        {
            options.Containers.ConfigureDefault(configuration =>
            {
                configuration.ProviderType = typeof(CompositeBlobProvider);
            });
            options.Containers.ConfigureAll((_, configuration) =>
            {
                configuration.ProviderType = typeof(CompositeBlobProvider);
            });
        });
        // Registered as a transient service, so a new composite provider instance is created on
        // each resolution.
        context.Services.AddTransient<IBlobProvider, CompositeBlobProvider>();
    }

    /// <summary>
    /// Runs after all modules have initialized, so the workers start only once their dependencies
    /// are registered and configured.
    /// </summary>
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        // Register the background workers.
        await context.AddBackgroundWorkerAsync<ScheduledJobWorker>();
        await context.AddBackgroundWorkerAsync<ExportJobWorker>();
    }
}
