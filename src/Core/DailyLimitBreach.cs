/*
 * Three outcomes of a daily limit check: none, profit, or loss.
 */
namespace Sytabex.Core
{
    internal enum DailyLimitBreach
    {
        None,
        Profit,
        Loss
    }
}
