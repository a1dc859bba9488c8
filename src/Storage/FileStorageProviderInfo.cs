/*
 * Reports the active storage backend, where it keeps files and the read order for a status page,
 * reading the options and the injected backends on every access.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Volo.Abp.DependencyInjection;

namespace RenraTia.Storage;

/// <summary>
/// 文件存储后端的运行时信息，汇总给「存储状态」页面使用。
/// </summary>
public class FileStorageProviderInfo : IFileStorageProviderInfo, ITransientDependency
{
    private readonly FileStorageOptions _options;
    private readonly IEnumerable<IBlobBackend> _backends;

    public FileStorageProviderInfo(IOptions<FileStorageOptions> options, IEnumerable<IBlobBackend> backends)
    {
        _options = options.Value;
        _backends = backends;
    }

    /// <summary>当前的主存储后端名称。</summary>
    public string ActiveProvider => _options.GetActiveProvider();

    /// <summary>当前主存储后端的存放位置，便于排查「文件到底存在哪」。</summary>
    public string ActiveLocation => _backends
        .FirstOrDefault(x => x.Name.Equals(ActiveProvider, System.StringComparison.OrdinalIgnoreCase))?.Location
        ?? "-";

    /// <summary>读取回源顺序。</summary>
    public IReadOnlyList<string> ReadOrder => _options.GetReadOrder();
}
