/*
 * Turns a business exception into a localized message. A code prefixed 'RenraTia:' loses the
 * prefix and the rest is looked up as a resource key. When found, the text becomes a Warning-level
 * UserFriendlyException; otherwise the original exception is returned unchanged.
 */
using System;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Volo.Abp;

namespace RenraTia.Platform.Saas;

internal static class SaasErrors
{
    // 错误码带此前缀时，去掉前缀后作为资源键。
    private const string ResourcePrefix = "RenraTia:";

    /// <summary>
    /// 订单相关的业务异常按资源键本地化后转成友好异常（日志级别 Warning）。
    /// 已是友好异常、没有 Code 或资源键未定义时原样返回。
    /// </summary>
    public static Exception ToFriendly(BusinessException exception, IStringLocalizer localizer)
    {
        if (exception is IUserFriendlyException || exception.Code.IsNullOrWhiteSpace())
        {
            return exception;
        }

        var resourceKey = exception.Code.StartsWith(ResourcePrefix, StringComparison.Ordinal)
            ? exception.Code[ResourcePrefix.Length..]
            : exception.Code;

        var localized = localizer[resourceKey];
        if (localized.ResourceNotFound)
        {
            return exception;
        }

        return new UserFriendlyException(localized.Value, logLevel: LogLevel.Warning);
    }
}
