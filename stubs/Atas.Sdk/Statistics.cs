// Stand-in for the trading platform's SDK: the trading statistics (realtime order and fill
// collections, fill history) and the observable collection they use, written from the plug-in's
// calls only.
using System.Collections;
using ATAS.DataFeedsCore;
using Utils.Common.Collections;

namespace Utils.Common.Collections
{
    public interface IMutableEnumerable<T> : IEnumerable<T>
    {
        event Action<T> Added;

        event Action<T> Changed;

        event Action<T> Removed;

        event Action Cleared;
    }

    /// <summary>
    /// A locked list that raises its events after each change; enumeration walks a copy, so it
    /// may run while another thread changes the list.
    /// </summary>
    public sealed class MutableEnumerable<T> : IMutableEnumerable<T>
    {
        private readonly List<T> _items;

        public MutableEnumerable(IEnumerable<T>? items = null)
        {
            _items = items?.ToList() ?? new List<T>();
        }

        public event Action<T>? Added;

        public event Action<T>? Changed;

        public event Action<T>? Removed;

        public event Action? Cleared;

        public void Add(T item)
        {
            lock (_items)
                _items.Add(item);
            Added?.Invoke(item);
        }

        /// <summary>
        /// The item was changed in place (e.g. an order's state); only the event is raised.
        /// </summary>
        public void Change(T item) => Changed?.Invoke(item);

        public void Remove(T item)
        {
            lock (_items)
                _items.Remove(item);
            Removed?.Invoke(item);
        }

        public void Clear()
        {
            lock (_items)
                _items.Clear();
            Cleared?.Invoke();
        }

        public IEnumerator<T> GetEnumerator()
        {
            lock (_items)
                return _items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace ATAS.DataFeedsCore.Statistics
{
    public interface ITradingStatistics
    {
        IMutableEnumerable<Order> Orders { get; }

        IMutableEnumerable<MyTrade> MyTrades { get; }
    }

    public interface ITradingStatisticsProvider
    {
        ITradingStatistics Realtime { get; }

        /// <summary>
        /// Fills from the history with Time in [from, to], of the given accounts and securities
        /// (null: all), compared ignoring case.
        /// </summary>
        Task<ITradingStatistics> LoadHistoryAsync(
            DateTime from,
            DateTime to,
            IEnumerable<string>? portfolios,
            IEnumerable<string>? securities);
    }

    public sealed class TradingStatistics : ITradingStatistics
    {
        public TradingStatistics(IEnumerable<MyTrade>? myTrades = null, IEnumerable<Order>? orders = null)
        {
            MyTrades = new MutableEnumerable<MyTrade>(myTrades);
            Orders = new MutableEnumerable<Order>(orders);
        }

        public MutableEnumerable<Order> Orders { get; }

        public MutableEnumerable<MyTrade> MyTrades { get; }

        IMutableEnumerable<Order> ITradingStatistics.Orders => Orders;

        IMutableEnumerable<MyTrade> ITradingStatistics.MyTrades => MyTrades;
    }

    /// <summary>
    /// The host creates it and feeds it: orders through Realtime.Orders (Add, Change, Remove,
    /// Clear), fills through AddMyTrade (kept in the history too) and Realtime.MyTrades for the
    /// rest. Rebuild replaces Realtime.
    /// </summary>
    public sealed class TradingStatisticsProvider : ITradingStatisticsProvider
    {
        private readonly List<MyTrade> _history = new();

        public event Action? StatisticsRebuilt;

        public TradingStatistics Realtime { get; private set; } = new();

        ITradingStatistics ITradingStatisticsProvider.Realtime => Realtime;

        /// <summary>
        /// Keeps the fill in the history; with realtime true it is also added to Realtime.MyTrades,
        /// raising Added. A fill made while the indicator was away goes in with realtime false.
        /// </summary>
        public void AddMyTrade(MyTrade trade, bool realtime = true)
        {
            lock (_history)
                _history.Add(trade);
            if (realtime)
                Realtime.MyTrades.Add(trade);
        }

        /// <summary>
        /// Host side: hands out new realtime collections holding the same orders and fills, then
        /// raises StatisticsRebuilt.
        /// </summary>
        public void Rebuild()
        {
            Realtime = new TradingStatistics(Realtime.MyTrades, Realtime.Orders);
            StatisticsRebuilt?.Invoke();
        }

        public Task<ITradingStatistics> LoadHistoryAsync(
            DateTime from,
            DateTime to,
            IEnumerable<string>? portfolios,
            IEnumerable<string>? securities)
        {
            var accounts = portfolios?.ToHashSet(StringComparer.OrdinalIgnoreCase);
            var securityIds = securities?.ToHashSet(StringComparer.OrdinalIgnoreCase);
            List<MyTrade> trades;
            lock (_history)
            {
                trades = _history
                    .Where(trade => trade.Time >= from && trade.Time <= to)
                    .Where(trade => accounts is null || accounts.Contains(trade.AccountID))
                    .Where(trade => securityIds is null || securityIds.Contains(trade.SecurityId))
                    .ToList();
            }

            return Task.FromResult<ITradingStatistics>(new TradingStatistics(trades));
        }
    }
}
