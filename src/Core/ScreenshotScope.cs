/*
 * Chooses which displays a screenshot covers: all together, each one separately, or only the
 * primary display. Labels come from localized SytabexStrings resources.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum ScreenshotScope
    {
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.ScreenshotScopeAll))]
        AllDisplays,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.ScreenshotScopeEachDisplay))]
        EachDisplay,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.ScreenshotScopePrimary))]
        PrimaryOnly,
    }
}
