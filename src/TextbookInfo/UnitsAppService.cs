/*
 * Extends the base unit service with three features: a publishing-house filter on the list, batch
 * creation of numbered units in a volume, and cover image retrieval. The batch path reads the
 * volume and its textbook to fill in the textbook and subject ids. It numbers the new units after
 * the ones the volume already has and creates each one through UnitManager in turn. The cover
 * lookup goes from unit to file descriptor to blob and returns null at the first missing link.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenraTia.AppFileDescriptors;
using RenraTia.Permissions;
using RenraTia.Shared;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Volo.Abp;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.BlobStoring;
using Volo.Abp.Authorization;
using Volo.Abp.Content;

namespace RenraTia.TextbookInfo;

public class UnitsAppService : UnitsAppServiceBase, IUnitsAppService
{
    public UnitsAppService(IUnitRepository unitRepository, UnitManager unitManager, IDistributedCache<UnitDownloadTokenCacheItem, string> downloadTokenCache, IRepository<AppFileDescriptor, Guid> appFileDescriptorRepository, IBlobContainer<UnitFileContainer> blobContainer, IRepository<Volume, int> volumeRepository, IRepository<Textbook, int> textbookRepository, IRepository<Subject, int> subjectRepository) : base(unitRepository, unitManager, downloadTokenCache, appFileDescriptorRepository, blobContainer, volumeRepository, textbookRepository, subjectRepository)
    {
    }

    public override async Task<Volo.Abp.Application.Dtos.PagedResultDto<UnitWithNavigationPropertiesDto>> GetListAsync(GetUnitsInput input)
    {
        // Without PublishingHouseId the base list runs unchanged. With it, a separate repository
        // query runs that takes only FilterText, Name, the three ids and the publishing house, so
        // ShortName, Title, Description and Published are ignored in this branch. The ids are
        // passed in the order Subject, Textbook, Volume.
        if (!input.PublishingHouseId.HasValue)
            return await base.GetListAsync(input);

        var items = await _unitRepository.GetPagedListWithNavigationPropertiesAsync(
            input.FilterText, input.Name, input.SubjectId, input.TextbookId, input.VolumeId, input.PublishingHouseId,
            input.Sorting, input.MaxResultCount, input.SkipCount);

        var totalCount = await _unitRepository.GetPagedCountAsync(
            input.FilterText, input.Name, input.SubjectId, input.TextbookId, input.VolumeId, input.PublishingHouseId);

        return new Volo.Abp.Application.Dtos.PagedResultDto<UnitWithNavigationPropertiesDto>
        {
            TotalCount = totalCount,
            Items = ObjectMapper.Map<List<UnitWithNavigationProperties>, List<UnitWithNavigationPropertiesDto>>(items)
        };
    }

    [Authorize(RenraTiaPermissions.Units.Create)]
    public virtual async Task<int> CreateBatchAsync(CreateUnitsBatchInput input)
    {
        // A null input or a VolumeId of zero or less is rejected before anything else happens.
        if (input == null || input.VolumeId <= 0)
        {
            throw new UserFriendlyException(L["Units:VolumeRequired"].Value);
        }

        // A Count of zero or less falls back to 10, and more than 100 is refused. So 0 creates 10
        // units, and 101 throws.
        var count = input.Count <= 0 ? 10 : input.Count;
        if (count > 100)
        {
            throw new UserFriendlyException(L["Units:BatchCountLimit"].Value);
        }

        // Get the volume
        var volume = await _volumeRepository.FindAsync(input.VolumeId)
            ?? throw new UserFriendlyException(L["Units:VolumeNotFound"].Value);

        // Get the textbook and subject
        var textbook = await _textbookRepository.FindAsync(volume.TextbookId);
        // The subject comes from the volume if set, else from its textbook, else 1. A missing
        // textbook only matters when the volume has no subject.
        var subjectId = volume.SubjectId ?? textbook?.SubjectId ?? 1;

        // Generate name pattern
        var namePattern = string.IsNullOrWhiteSpace(input.NamePattern) ? "Unit {0}" : input.NamePattern.Trim();
        // A pattern without {0} gets it appended, so Lesson becomes Lesson {0}. Other placeholders
        // such as {1} make string.Format throw on the first iteration, before any unit is created.
        if (!namePattern.Contains("{0}"))
        {
            namePattern += " {0}";
        }

        // Get the volume's existing units to determine next sort and start number
        var existingUnits = await _unitRepository.GetListAsync(x => x.VolumeId == volume.Id);
        // Numbers come from the count of existing units, and sorts from the highest existing Sort.
        // With three units sorted 1, 2 and 5 and a count of 3, the names use 4, 5 and 6 and the
        // sorts are 6, 7 and 8.
        var maxSort = existingUnits.Count != 0 ? existingUnits.Max(x => x.Sort) : 0;
        var startNo = existingUnits.Count + 1;

        for (var i = 0; i < count; i++)
        {
            var currentNo = startNo + i;
            var generatedName = string.Format(namePattern, currentNo);

            // The generated name fills both Name and ShortName. The cover is Guid.Empty, which
            // GetCoverImageAsync treats as no cover, and ActualId is 0.
            await _unitManager.CreateAsync(
                volume.Id,
                volume.TextbookId,
                subjectId,
                generatedName,
                generatedName,
                maxSort + i + 1,
                Guid.Empty,
                input.Published,
                0
            );
        }

        // Returns the count after defaulting, which equals the number of units created when no
        // call throws.
        return count;
    }

    public virtual async Task<IRemoteStreamContent?> GetCoverImageAsync(int id)
    {
        var unit = await _unitRepository.FindAsync(id);
        // Guid.Empty in CoverId means no cover. A missing unit, descriptor or blob each gives null
        // rather than an exception.
        if (unit == null || unit.CoverId == Guid.Empty)
        {
            return null;
        }

        var descriptor = await _appFileDescriptorRepository.FindAsync(unit.CoverId);
        if (descriptor == null)
        {
            return null;
        }

        // The blob key is the descriptor Id in N format, matching how uploads are saved.
        var stream = await _blobContainer.GetOrNullAsync(descriptor.Id.ToString("N"));
        if (stream == null)
        {
            return null;
        }

        return new RemoteStreamContent(stream, descriptor.Name, descriptor.MimeType);
    }
}
