/*
 * The application contracts module: DTOs, app service interfaces and permission definitions.
 */
using Volo.Abp.Application;
using Volo.Abp.Modularity;

namespace RenraTia;

[DependsOn(typeof(RenraTiaDomainModule), typeof(AbpDddApplicationModule))]
public class RenraTiaApplicationContractsModule : AbpModule
{
}
