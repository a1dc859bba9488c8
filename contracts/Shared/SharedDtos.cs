/*
 * DTOs shared by the admin pages: lookup items and requests, and the download token of the
 * two-step Excel export.
 */
using Volo.Abp.Application.Dtos;

namespace RenraTia.Shared;

public class LookupDto<TKey>
{
    public TKey Id { get; set; } = default!;
    public string? DisplayName { get; set; }
}

public class LookupRequestDto : PagedResultRequestDto
{
    public string? Filter { get; set; }

    public LookupRequestDto()
    {
        MaxResultCount = MaxMaxResultCount;
    }
}

public class DownloadTokenResultDto
{
    public string Token { get; set; } = null!;
}
