/*
 * Chooses whether screenshots are uploaded as one stitched image of all displays or as one image
 * per display, with localized labels.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum ScreenshotUploadMode
    {
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.ScreenshotUploadModeStitchedAllDisplays))]
        StitchedAllDisplays,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.ScreenshotUploadModeEachDisplay))]
        EachDisplay,
    }
}
