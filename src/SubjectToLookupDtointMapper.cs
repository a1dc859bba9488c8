/*
 * Turns a subject into an int-keyed pick-list entry; Mapperly copies members with matching names,
 * and AfterMap sets the label.
 */
using RenraTia.Shared;
using RenraTia.TextbookInfo;
using Riok.Mapperly.Abstractions;
using Volo.Abp.Mapperly;
namespace RenraTia
{
    [Mapper]
    public partial class SubjectToLookupDtointMapper : MapperBase<TextbookInfo.Subject, LookupDto<int>>// 只定义公共方法
    {
        public override partial LookupDto<int> Map(TextbookInfo.Subject source);

        public override partial void Map(TextbookInfo.Subject source, LookupDto<int> destination);

        /// <summary>
        /// When ABP's object mapper calls Map, it runs this afterwards, so the subject's Title
        /// becomes DisplayName.
        /// </summary>
        public override void AfterMap(Subject source, LookupDto<int> destination)
        {
            destination.DisplayName = source.Title;
        }
    }
}
