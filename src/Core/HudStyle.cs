/*
 * Chooses between compact and detailed HUD layouts, with localized names from SytabexStrings
 * through Display attributes.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum HudStyle
    {
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudStyleCompact))]
        Compact,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudStyleDetailed))]
        Detailed,
    }
}
