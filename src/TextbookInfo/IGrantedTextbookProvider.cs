using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenraTia.TextbookInfo;

/// <summary>
/// 已授权教材读取服务。
/// </summary>
public interface IGrantedTextbookProvider
{
    /// <summary>当前调用方能看到的教材 ID 集合。</summary>
    Task<HashSet<int>> GetGrantedTextbookIdsAsync();

    /// <summary>把教材 ID 集合展开成树。</summary>
    Task<List<TextbookNodeDto>> BuildTreeAsync(IReadOnlyCollection<int> textbookIds);

    /// <summary>
    /// 按出版社层级返回已授权教材树。
    /// </summary>
    Task<List<PublisherNodeDto>> BuildPublisherTreeAsync(IReadOnlyCollection<int> grantedIds);
}
