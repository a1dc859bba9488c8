/*
 * A concrete, remotely exposed service that inherits every dictionary data operation unchanged and
 * only forwards its dependencies to the base constructor.
 */
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;

namespace RenraTia.BasicConfiguration;

public class SysDictDatasAppService : SysDictDatasAppServiceBase, ISysDictDatasAppService
{
    public SysDictDatasAppService(ISysDictDataRepository sysDictDataRepository, SysDictDataManager sysDictDataManager, IDistributedCache<SysDictDataDownloadTokenCacheItem, string> downloadTokenCache, IRepository<SysDictType, int> sysDictTypeRepository)
        : base(sysDictDataRepository, sysDictDataManager, downloadTokenCache, sysDictTypeRepository)
    {
    }
}
