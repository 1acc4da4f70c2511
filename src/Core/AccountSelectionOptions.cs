/*
 * Keeps an account selection list from being empty. A non-empty list is returned as is, while an
 * empty one becomes a single placeholder whose Id is the unavailable sentinel and whose Name is
 * the caller's label.
 */
using System.Collections.Generic;
using Sytabex.Networking;

namespace Sytabex.Core
{
    internal static class AccountSelectionOptions
    {
        internal const string UnavailableSentinel = "__sytabex_no_accounts__";

        public static IReadOnlyList<ApiAccountSummary> EnsureNotEmpty(
            IReadOnlyList<ApiAccountSummary> accounts,
            string unavailableLabel)
        {
            if (accounts.Count > 0)
            {
                return accounts;
            }

            return new[]
            {
                new ApiAccountSummary
                {
                    // Callers can compare Id with UnavailableSentinel to tell this placeholder
                    // from a real account.
                    Id = UnavailableSentinel,
                    Name = unavailableLabel
                }
            };
        }
    }
}
