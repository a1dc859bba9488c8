/*
 * Describes where one file belongs and derives tenant-scoped paths and object keys from it, so
 * every backend keeps the tenant in its final location.
 */
using System;

namespace RenraTia.Storage;

/// <summary>
/// 文件的存放位置上下文。把「文件往哪放」描述清楚，
/// 最终 Key 的拼装交给各后端自己处理，避免存储路径丢失租户信息。
/// </summary>
public sealed class BlobBackendContext
{
    public BlobBackendContext(string containerName, string blobName, Guid? tenantId)
    {
        ContainerName = containerName;
        BlobName = blobName;
        TenantId = tenantId;
    }

    /// <summary>容器名，例如 course / attachment / avatar。</summary>
    public string ContainerName { get; }

    /// <summary>文件名（容器内的相对名）。</summary>
    public string BlobName { get; }

    /// <summary>所属租户。<c>null</c> 表示宿主级文件（例如默认头像）。</summary>
    public Guid? TenantId { get; }

    /// <summary>租户在路径中的标识。宿主级文件落在 <c>host</c> 目录下。</summary>
    public string TenantSegment => TenantId?.ToString("N") ?? "host";

    /// <summary>相对路径：<c>{租户标识}/{文件名}</c>。</summary>
    public string GetRelativePath() => $"{TenantSegment}/{BlobName.Replace('\\', '/').TrimStart('/')}";

    /// <summary>对象存储的对象键：<c>{rootPrefix}/{容器名}/{租户标识}/{文件名}</c>。</summary>
    public string GetObjectKey(string rootPrefix)
    {
        // A blank prefix adds nothing; otherwise slashes are trimmed from both ends and one is
        // appended, so /files/ becomes files/.
        var prefix = string.IsNullOrWhiteSpace(rootPrefix) ? string.Empty : rootPrefix.Trim('/') + "/";
        // For example, container course, no tenant and blob name \a\b.png give
        // files/course/host/a/b.png, because backslashes become slashes and leading slashes are
        // dropped.
        return $"{prefix}{ContainerName}/{GetRelativePath()}";
    }
}
