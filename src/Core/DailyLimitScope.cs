/*
 * Chooses whether a daily limit covers the account or a single chart, with localized display names
 * from SytabexStrings.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum DailyLimitScope
    {
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.DailyLimitScopeAccount))]
        Account,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.DailyLimitScopeChart))]
        Chart,
    }
}
