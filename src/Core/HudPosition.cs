/*
 * Selects which corner the HUD is anchored to. Each member's Display attribute points at a
 * SytabexStrings resource, so settings lists show localized names instead of identifiers.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum HudPosition
    {
        /// <summary>
        /// TopRight is the first member, so it is the enum's default value.
        /// </summary>
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudPositionTopRight))]
        TopRight,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudPositionTopLeft))]
        TopLeft,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudPositionBottomRight))]
        BottomRight,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.HudPositionBottomLeft))]
        BottomLeft,
    }
}
