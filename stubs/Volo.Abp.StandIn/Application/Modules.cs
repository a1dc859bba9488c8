/*
 * Stand-in for the ABP module classes that the application module depends on. AbpDddApplicationModule
 * registers the infrastructure of the stand-in (open generics, Microsoft Identity core, authorization,
 * localization) and, after all modules are configured, the ABP conventions that Autofac and ABP's
 * registrars give: property injection, Mapperly mappers and local event handlers.
 */
using System.Reflection;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp.Application;
using Volo.Abp.Domain;
using Volo.Abp.Authorization;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.BlobStoring;
using Volo.Abp.Caching;
using Volo.Abp.DependencyInjection;
using Volo.Abp.EventBus;
using Volo.Abp.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using Volo.Abp.Mapperly;
using Volo.Abp.Modularity;

namespace Volo.Abp.Application
{
    [DependsOn(typeof(Volo.Abp.Domain.AbpDddDomainModule))]
    public class AbpDddApplicationModule : AbpModule { }
}

namespace Volo.Abp.Domain
{
    public class AbpDddDomainModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            services.AddHttpContextAccessor();
            services.AddTransient(typeof(IDistributedCache<>), typeof(DistributedCache<>));
            services.AddTransient(typeof(IDistributedCache<,>), typeof(DistributedCache<,>));
            services.AddTransient(typeof(IBlobContainer<>), typeof(BlobContainer<>));
            services.AddTransient(typeof(IStringLocalizer<>), typeof(StringLocalizer<>));
            services.AddSingleton<IStringLocalizerFactory>(sp => sp.GetRequiredService<Volo.Abp.Localization.AbpStringLocalizerFactory>());
            services.TryAddSingleton<Microsoft.Extensions.Caching.Distributed.IDistributedCache, Microsoft.Extensions.Caching.Distributed.MemoryDistributedCache>();
            services.AddOptions<Microsoft.Extensions.Caching.Memory.MemoryDistributedCacheOptions>();
            services.AddMemoryCache();

            services.AddAuthorizationCore();
            services.AddSingleton<IAuthorizationPolicyProvider, AbpAuthorizationPolicyProvider>();
            services.AddTransient<IAuthorizationHandler, PermissionRequirementHandler>();
            services.AddTransient<IAbpAuthorizationService, AbpAuthorizationService>();
            services.Replace(ServiceDescriptor.Transient<IAuthorizationService>(sp => sp.GetRequiredService<IAbpAuthorizationService>()));

            services.AddIdentityCore<IdentityUser>()
                .AddTokenProvider<AuthenticatorTokenProvider<IdentityUser>>(TokenOptions.DefaultAuthenticatorProvider);
            services.AddTransient<IUserStore<IdentityUser>>(sp => sp.GetRequiredService<IdentityUserStore>());
            services.Replace(ServiceDescriptor.Transient<UserManager<IdentityUser>>(sp => sp.GetRequiredService<IdentityUserManager>()));
        }

        public override void PostConfigureServices(ServiceConfigurationContext context)
        {
            var services = context.Services;
            foreach (var descriptor in services.ToList())
            {
                var type = descriptor.ImplementationType;
                if (type == null || type.IsGenericTypeDefinition || descriptor.IsKeyedService)
                {
                    continue;
                }
                if (descriptor.ServiceType == type)
                {
                    AddConventionalServices(services, type);
                }
                var injectable = GetInjectableProperties(type);
                if (injectable.Length > 0)
                {
                    services.Remove(descriptor);
                    services.Add(ServiceDescriptor.Describe(descriptor.ServiceType, sp => CreateWithProperties(sp, type, injectable), descriptor.Lifetime));
                }
            }
        }

        /// <summary>Exposes Mapperly mappers as IAbpMapperlyMapper and local event handlers as their handler interfaces.</summary>
        private static void AddConventionalServices(IServiceCollection services, Type type)
        {
            foreach (var @interface in type.GetInterfaces().Where(i => i.IsGenericType))
            {
                var definition = @interface.GetGenericTypeDefinition();
                if (definition == typeof(IAbpMapperlyMapper<,>) || definition == typeof(ILocalEventHandler<>))
                {
                    services.AddTransient(@interface, sp => sp.GetRequiredService(type));
                }
            }
        }

        private static bool IsProjectOrStandIn(Assembly assembly)
        {
            var name = assembly.GetName().Name ?? "";
            return name.StartsWith("RenraTia") || name == "Volo.Abp.StandIn";
        }

        /// <summary>Public settable service properties (as Autofac's property injection fills them).</summary>
        private static PropertyInfo[] GetInjectableProperties(Type type)
        {
            if (!IsProjectOrStandIn(type.Assembly) && !(type.IsGenericType && IsProjectOrStandIn(type.GetGenericTypeDefinition().Assembly)))
            {
                return [];
            }
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanWrite && p.SetMethod!.IsPublic && p.GetIndexParameters().Length == 0 &&
                            p.PropertyType.IsInterface && !typeof(System.Collections.IEnumerable).IsAssignableFrom(p.PropertyType) &&
                            !p.IsDefined(typeof(DisablePropertyInjectionAttribute)))
                .ToArray();
        }

        private static object CreateWithProperties(IServiceProvider serviceProvider, Type type, PropertyInfo[] properties)
        {
            var instance = ActivatorUtilities.CreateInstance(serviceProvider, type);
            foreach (var property in properties)
            {
                var value = serviceProvider.GetService(property.PropertyType);
                if (value != null)
                {
                    property.SetValue(instance, value);
                }
            }
            return instance;
        }

        public override async Task OnApplicationShutdownAsync(ApplicationShutdownContext context)
        {
            await context.ServiceProvider.GetRequiredService<IBackgroundWorkerManager>().StopAsync();
        }
    }
}

namespace Volo.Abp.PermissionManagement
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpPermissionManagementApplicationModule : AbpModule { }
}

namespace Volo.Abp.FeatureManagement
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpFeatureManagementApplicationModule : AbpModule { }
}

namespace Volo.Abp.Identity
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpIdentityApplicationModule : AbpModule { }
}

namespace Volo.Abp.Account
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpAccountApplicationModule : AbpModule { }
}

namespace Volo.Abp.TenantManagement
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpTenantManagementApplicationModule : AbpModule { }
}

namespace Volo.Abp.SettingManagement
{
    [DependsOn(typeof(AbpDddApplicationModule))]
    public class AbpSettingManagementApplicationModule : AbpModule { }
}
