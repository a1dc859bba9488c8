/*
 * Stand-in for Volo.Abp.Json: only its namespace is imported by the project's code, so only the
 * serializer abstraction's name stands here (no member is called).
 */
namespace Volo.Abp.Json
{
    public interface IJsonSerializer
    {
    }
}
