/*
 * The project's localization resource; its texts are domain/Localization/RenraTia/*.json.
 */
using Volo.Abp.Localization;

namespace RenraTia.Localization;

[LocalizationResourceName("RenraTia")]
public class RenraTiaResource
{
}
