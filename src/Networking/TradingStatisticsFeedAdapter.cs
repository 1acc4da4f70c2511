/*
 * Bridges an ATAS trading statistics provider to caller callbacks. Start stores the callbacks,
 * hooks three provider events found by reflection, and subscribes to the realtime Orders and
 * MyTrades collections, turning each Added, Changed, Removed or Cleared notification into a typed
 * event. A StatisticsRebuilt notification rebinds those collections before it is forwarded, while
 * the two source-changed events only produce text hints. Stop, which Dispose and Start also call,
 * detaches everything and clears the callbacks, so Start can later be called again to resubscribe.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using Utils.Common.Collections;

namespace Sytabex.Networking
{
    internal sealed class TradingStatisticsFeedAdapter : IDisposable
    {
        /// <summary>
        /// Provider whose events and Realtime collections are observed; it is the only field set in
        /// the constructor.
        /// </summary>
        private readonly ITradingStatisticsProvider _provider;
        /// <summary>
        /// Collections currently subscribed to, kept so that exactly these instances are
        /// unsubscribed even if the provider later exposes different ones.
        /// </summary>
        private IMutableEnumerable<Order> _orders;
        private IMutableEnumerable<MyTrade> _myTrades;
        /// <summary>
        /// Caller callbacks from Start; the subscription lambdas read these fields when an event
        /// fires, so nulling them in Stop silences forwarding.
        /// </summary>
        private Action<TradingStatisticsOrderEvent> _orderEventHandler;
        private Action<TradingStatisticsTradeEvent> _tradeEventHandler;
        private Action _statisticsRebuiltHandler;
        private Action<string> _providerHintHandler;
        /// <summary>
        /// Subscription delegates are stored because -= only detaches the exact delegate instance
        /// that was added; a fresh lambda would match nothing.
        /// </summary>
        private Action<Order> _orderAddedSubscription;
        private Action<Order> _orderChangedSubscription;
        private Action<Order> _orderRemovedSubscription;
        private Action _orderClearedSubscription;
        private Action<MyTrade> _tradeAddedSubscription;
        private Action<MyTrade> _tradeChangedSubscription;
        private Action<MyTrade> _tradeRemovedSubscription;
        private Action _tradeClearedSubscription;
        /// <summary>
        /// Reflected provider events and the delegates attached to them, kept as pairs so
        /// UnsubscribeProviderEvents removes exactly what was added; either may be null when the
        /// provider's runtime type lacks the event.
        /// </summary>
        private EventInfo _statisticsRebuiltEvent;
        private EventInfo _rawStatisticsSourceChangedEvent;
        private EventInfo _filteredStatisticsSourceChangedEvent;
        private Delegate _statisticsRebuiltEventDelegate;
        private Delegate _rawStatisticsSourceChangedEventDelegate;
        private Delegate _filteredStatisticsSourceChangedEventDelegate;

        public TradingStatisticsFeedAdapter(ITradingStatisticsProvider provider)
        {
            _provider = provider;
        }

        public void Start(
            Action<TradingStatisticsOrderEvent> onOrderEvent,
            Action<TradingStatisticsTradeEvent> onTradeEvent,
            Action onStatisticsRebuilt,
            Action<string> onProviderHint = null)
        {
            // Stop runs first so a repeated Start does not leave earlier subscriptions attached
            // and forward each notification twice.
            Stop();

            _orderEventHandler = onOrderEvent;
            _tradeEventHandler = onTradeEvent;
            _statisticsRebuiltHandler = onStatisticsRebuilt;
            _providerHintHandler = onProviderHint;

            // Callbacks are assigned before subscribing, so any notification raised during
            // subscription already finds them.
            SubscribeProviderEvents();
            BindRealtimeCollections();
        }

        /// <summary>
        /// Copies the bound orders into a new list; before Start or after Stop nothing is bound and
        /// an empty list is returned instead of null.
        /// </summary>
        public IReadOnlyList<Order> SnapshotOrders()
        {
            return _orders?.ToList() ?? new List<Order>();
        }

        public IReadOnlyList<MyTrade> SnapshotTrades()
        {
            return _myTrades?.ToList() ?? new List<MyTrade>();
        }

        /// <summary>
        /// Collections are unbound before provider events are removed, and callbacks are cleared
        /// last; with nothing bound this does nothing, because each helper skips null fields.
        /// </summary>
        public void Stop()
        {
            UnbindRealtimeCollections();
            UnsubscribeProviderEvents();
            _orderEventHandler = null;
            _tradeEventHandler = null;
            _statisticsRebuiltHandler = null;
            _providerHintHandler = null;
        }

        public void Dispose()
        {
            Stop();
        }

        private void HandleStatisticsRebuilt()
        {
            // Rebinding before notifying the caller means the callback runs with the adapter
            // attached to the Orders and MyTrades the provider exposes after the rebuild, so a
            // snapshot taken inside it reads those.
            BindRealtimeCollections();
            _statisticsRebuiltHandler?.Invoke();
        }

        private void SubscribeProviderEvents()
        {
            // Events are looked up by name on the provider's runtime type; GetEvent returns null
            // for a missing name, which turns both delegate creation and attaching into no-ops for
            // that event.
            _statisticsRebuiltEvent = _provider.GetType().GetEvent("StatisticsRebuilt");
            _rawStatisticsSourceChangedEvent = _provider.GetType().GetEvent("RawStatisticsSourceChanged");
            _filteredStatisticsSourceChangedEvent = _provider.GetType().GetEvent("FilteredStatisticsSourceChanged");
            // CreateDelegate binds each private handler to the handler type the event declares, so
            // the method's signature has to fit that type.
            _statisticsRebuiltEventDelegate = CreateProviderEventHandler(_statisticsRebuiltEvent, nameof(HandleStatisticsRebuilt));
            _rawStatisticsSourceChangedEventDelegate = CreateProviderEventHandler(_rawStatisticsSourceChangedEvent, nameof(HandleRawStatisticsSourceChanged));
            _filteredStatisticsSourceChangedEventDelegate = CreateProviderEventHandler(_filteredStatisticsSourceChangedEvent, nameof(HandleFilteredStatisticsSourceChanged));

            AddProviderEventHandler(_statisticsRebuiltEvent, _statisticsRebuiltEventDelegate);
            AddProviderEventHandler(_rawStatisticsSourceChangedEvent, _rawStatisticsSourceChangedEventDelegate);
            AddProviderEventHandler(_filteredStatisticsSourceChangedEvent, _filteredStatisticsSourceChangedEventDelegate);
        }

        private void UnsubscribeProviderEvents()
        {
            RemoveProviderEventHandler(_statisticsRebuiltEvent, _statisticsRebuiltEventDelegate);
            RemoveProviderEventHandler(_rawStatisticsSourceChangedEvent, _rawStatisticsSourceChangedEventDelegate);
            RemoveProviderEventHandler(_filteredStatisticsSourceChangedEvent, _filteredStatisticsSourceChangedEventDelegate);

            // Clearing the fields after removal makes a later call skip the helpers instead of
            // removing again.
            _statisticsRebuiltEvent = null;
            _rawStatisticsSourceChangedEvent = null;
            _filteredStatisticsSourceChangedEvent = null;
            _statisticsRebuiltEventDelegate = null;
            _rawStatisticsSourceChangedEventDelegate = null;
            _filteredStatisticsSourceChangedEventDelegate = null;
        }

        private void BindRealtimeCollections()
        {
            // Unbinding first drops the old subscriptions, so a rebuild that hands back the same
            // collections does not attach a second set of handlers.
            UnbindRealtimeCollections();

            // The collections are read from Realtime anew on each bind rather than kept from
            // Start.
            var realtime = _provider.Realtime;
            _orders = realtime.Orders;
            _myTrades = realtime.MyTrades;

            // Each lambda wraps the item with its kind; the Cleared events carry a null item
            // because the collection's Cleared event supplies none.
            _orderAddedSubscription = order => _orderEventHandler?.Invoke(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Added, order));
            _orderChangedSubscription = order => _orderEventHandler?.Invoke(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Changed, order));
            _orderRemovedSubscription = order => _orderEventHandler?.Invoke(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Removed, order));
            _orderClearedSubscription = () => _orderEventHandler?.Invoke(new TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind.Cleared, null));

            _tradeAddedSubscription = trade => _tradeEventHandler?.Invoke(new TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind.Added, trade));
            _tradeChangedSubscription = trade => _tradeEventHandler?.Invoke(new TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind.Changed, trade));
            _tradeRemovedSubscription = trade => _tradeEventHandler?.Invoke(new TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind.Removed, trade));
            _tradeClearedSubscription = () => _tradeEventHandler?.Invoke(new TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind.Cleared, null));

            _orders.Added += _orderAddedSubscription;
            _orders.Changed += _orderChangedSubscription;
            _orders.Removed += _orderRemovedSubscription;
            _orders.Cleared += _orderClearedSubscription;

            _myTrades.Added += _tradeAddedSubscription;
            _myTrades.Changed += _tradeChangedSubscription;
            _myTrades.Removed += _tradeRemovedSubscription;
            _myTrades.Cleared += _tradeClearedSubscription;
        }

        private void UnbindRealtimeCollections()
        {
            // Null checks let this run before any bind, as happens when Start calls Stop the first
            // time.
            if (_orders != null)
            {
                if (_orderAddedSubscription != null) _orders.Added -= _orderAddedSubscription;
                if (_orderChangedSubscription != null) _orders.Changed -= _orderChangedSubscription;
                if (_orderRemovedSubscription != null) _orders.Removed -= _orderRemovedSubscription;
                if (_orderClearedSubscription != null) _orders.Cleared -= _orderClearedSubscription;
            }

            if (_myTrades != null)
            {
                if (_tradeAddedSubscription != null) _myTrades.Added -= _tradeAddedSubscription;
                if (_tradeChangedSubscription != null) _myTrades.Changed -= _tradeChangedSubscription;
                if (_tradeRemovedSubscription != null) _myTrades.Removed -= _tradeRemovedSubscription;
                if (_tradeClearedSubscription != null) _myTrades.Cleared -= _tradeClearedSubscription;
            }

            // Dropping the references makes SnapshotOrders and SnapshotTrades return empty lists
            // until the next bind.
            _orders = null;
            _myTrades = null;
            _orderAddedSubscription = null;
            _orderChangedSubscription = null;
            _orderRemovedSubscription = null;
            _orderClearedSubscription = null;
            _tradeAddedSubscription = null;
            _tradeChangedSubscription = null;
            _tradeRemovedSubscription = null;
            _tradeClearedSubscription = null;
        }

        private void AddProviderEventHandler(EventInfo eventInfo, Delegate handler)
        {
            // Skips events the provider type does not declare and delegates that could not be
            // created.
            if (eventInfo == null || handler == null)
            {
                return;
            }

            eventInfo.AddEventHandler(_provider, handler);
        }

        private void RemoveProviderEventHandler(EventInfo eventInfo, Delegate handler)
        {
            if (eventInfo == null || handler == null)
            {
                return;
            }

            eventInfo.RemoveEventHandler(_provider, handler);
        }

        private Delegate CreateProviderEventHandler(
            EventInfo eventInfo,
            string methodName)
        {
            // Returns null when the event is missing or reports no handler type, and when the
            // named method is not a non-public instance method of this class.
            if (eventInfo?.EventHandlerType == null)
            {
                return null;
            }

            // The name comes from nameof at the call site, so renaming a handler keeps this lookup
            // in step.
            var method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic);
            if (method == null)
            {
                return null;
            }

            // The delegate is bound to this instance, so the handler runs against this adapter's
            // current fields.
            return Delegate.CreateDelegate(eventInfo.EventHandlerType, this, method);
        }

        private void HandleRawStatisticsSourceChanged(ITradingStatistics statistics)
        {
            // The statistics argument is not used; only a fixed text hint goes out, and nothing is
            // rebound.
            _providerHintHandler?.Invoke("raw statistics source changed");
        }

        private void HandleFilteredStatisticsSourceChanged(ITradingStatistics statistics)
        {
            _providerHintHandler?.Invoke("filtered statistics source changed");
        }
    }
}
