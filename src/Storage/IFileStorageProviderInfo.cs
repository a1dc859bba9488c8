/*
 * Exposes read-only storage facts: the active provider, its location, and an ordered read list.
 */
using System.Collections.Generic;

namespace RenraTia.Storage;

/// <summary>给基础设施接口一个统一的存储探针入口，避免它们直接依赖实现类。</summary>
public interface IFileStorageProviderInfo
{
    string ActiveProvider { get; }
    string ActiveLocation { get; }
    IReadOnlyList<string> ReadOrder { get; }
}
