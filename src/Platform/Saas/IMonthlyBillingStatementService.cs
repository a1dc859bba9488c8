/*
 * Declares one asynchronous call that generates a monthly billing statement as a string.
 */
using System.Threading.Tasks;

namespace RenraTia.Platform.Saas;

/// <summary>
/// 月度账单总览生成。
/// </summary>
public interface IMonthlyBillingStatementService
{
    Task<string> GenerateAsync(string? periodMonth = null, bool send = true);
}
