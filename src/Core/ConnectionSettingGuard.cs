/*
 * Decides whether a change to one settings property must be refused, returning the reason to show,
 * or null to allow it. Only the five connection properties of CommunicationSettings are guarded,
 * and only while a trade is open or sync data is unsent.
 */
namespace Sytabex.Core
{
    internal static class ConnectionSettingGuard
    {
        internal const string OpenSessionReason =
            "Connection changes are blocked while Sytabex is tracking an open trade.";

        internal const string PendingSyncReason =
            "Connection changes are blocked while Sytabex still has unsent sync data.";

        public static string GetBlockReason(
            string propertyName,
            bool nextEnabled,
            bool hasOpenSessions,
            bool hasPendingItems)
        {
            // When nextEnabled is false nothing is blocked, whatever the property or tracking
            // state.
            if (!nextEnabled)
            {
                return null;
            }

            // Property names are compared through nameof, so renaming one of these settings keeps
            // the check in step.
            var isConnectionSetting = propertyName == nameof(Dtos.CommunicationSettings.ApiUrl)
                || propertyName == nameof(Dtos.CommunicationSettings.UseTestApiEndpoint)
                || propertyName == nameof(Dtos.CommunicationSettings.ApiKey)
                || propertyName == nameof(Dtos.CommunicationSettings.AccountId)
                || propertyName == nameof(Dtos.CommunicationSettings.InstrumentScope);
            if (!isConnectionSetting)
            {
                return null;
            }

            // Open sessions are checked first, so with both flags true the open-trade reason is
            // returned.
            if (hasOpenSessions)
            {
                return OpenSessionReason;
            }

            if (hasPendingItems)
            {
                return PendingSyncReason;
            }

            return null;
        }
    }
}
