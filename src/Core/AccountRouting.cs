namespace Sytabex.Core
{
    /// <summary>
    /// Sentinel storage values for target fields that intentionally do not hold
    /// an account ID.
    /// </summary>
    internal static class AccountRouting
    {
        /// <summary>
        /// Stored as the target account ID when the user chose automatic
        /// active-account routing.
        /// </summary>
        public const string AutoSentinel = "__auto__";

        /// <summary>
        /// Leading and trailing spaces are ignored, but case must match exactly.
        /// </summary>
        public static bool IsAuto(string targetAccountId)
        {
            return string.Equals(targetAccountId?.Trim(), AutoSentinel, System.StringComparison.Ordinal);
        }
    }
}
