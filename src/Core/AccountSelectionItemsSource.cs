/*
 * Builds an observable list of account summaries from an indicator instance. Given a Sytabex
 * object, the constructor copies its current accounts and registers itself, so later replacements
 * arrive through ReplaceItems.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sytabex.Networking;

namespace Sytabex.Core
{
    public sealed class AccountSelectionItemsSource : ObservableCollection<ApiAccountSummary>
    {
        public AccountSelectionItemsSource(object instance)
        {
            // Any other object, including null, leaves the collection empty and unregistered.
            if (!(instance is Sytabex indicator))
            {
                return;
            }

            ReplaceItems(indicator.GetAccountSelectionItems());
            indicator.RegisterAccountSelectionItemsSource(this);
        }

        internal void ReplaceItems(IReadOnlyList<ApiAccountSummary> accounts)
        {
            Clear();
            foreach (var account in accounts)
            {
                Add(account);
            }
        }
    }
}
