/*
 * Base class for the application services, giving them the shared localization resource.
 */
using RenraTia;
using RenraTia.Localization;
using Volo.Abp.Application.Services;

namespace RenraTia;

/* Inherit your application services from this class.
 */
public abstract class RenraTiaAppService : ApplicationService
{
    protected RenraTiaAppService()
    {
        LocalizationResource = typeof(RenraTiaResource);
    }
}
