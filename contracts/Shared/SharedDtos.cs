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

/// <summary>A stored file as an upload returns it.</summary>
public class AppFileDescriptorDto : EntityDto<Guid>
{
    public string Name { get; set; } = null!;
    public string MimeType { get; set; } = null!;
}

/// <summary>Reads one stored file with a download token.</summary>
public class GetFileInput
{
    public string DownloadToken { get; set; } = null!;
    public Guid FileId { get; set; }
}
