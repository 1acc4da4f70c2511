/*
 * Chooses whether data covers every instrument or only the chart's instrument; labels are
 * localized through Display attributes.
 */
using System.ComponentModel.DataAnnotations;
using Sytabex.Resources;

namespace Sytabex.Core
{
    public enum InstrumentScope
    {
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.InstrumentScopeAll))]
        AllInstruments,
        [Display(ResourceType = typeof(SytabexStrings), Name = nameof(SytabexStrings.InstrumentScopeChart))]
        ChartOnly,
    }
}
