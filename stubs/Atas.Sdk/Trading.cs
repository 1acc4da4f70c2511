// Stand-in for the trading platform's SDK: fills, orders, positions, portfolios, securities and the
// trading manager, written from the plug-in's calls only. Plain settable classes the host fills in.

namespace ATAS.DataFeedsCore
{
    public enum OrderTypes
    {
        Market,
        Limit,
        Stop,
        StopLimit,
    }

    public enum OrderDirections
    {
        Buy,
        Sell,
    }

    public enum OrderStates
    {
        Active,
        Done,
    }

    public enum OrderStatus
    {
        Placed,
        PartlyFilled,
        Filled,
        Cancelled,
    }

    public class Security
    {
        public string SecurityId { get; set; } = "";

        public string? Instrument { get; set; }

        public override string ToString() => SecurityId;
    }

    public class Portfolio
    {
        public string AccountID { get; set; } = "";
    }

    /// <summary>
    /// One fill (execution) of the trader's own order.
    /// </summary>
    public class MyTrade
    {
        public string Id { get; set; } = "";

        public string AccountID { get; set; } = "";

        public string SecurityId { get; set; } = "";

        public Security? Security { get; set; }

        public OrderDirections OrderDirection { get; set; }

        public decimal Volume { get; set; }

        public decimal Price { get; set; }

        public DateTime Time { get; set; }

        public bool IsNew { get; set; }
    }

    public class Order
    {
        public string Id { get; set; } = "";

        public long ExtId { get; set; }

        public string AccountID { get; set; } = "";

        public string SecurityId { get; set; } = "";

        public Security? Security { get; set; }

        public OrderTypes Type { get; set; }

        public OrderDirections Direction { get; set; }

        public OrderStates State { get; set; }

        public decimal Price { get; set; }

        public decimal TriggerPrice { get; set; }

        public decimal QuantityToFill { get; set; }

        /// <summary>
        /// Quantity still to fill; 0 once the order is filled.
        /// </summary>
        public decimal Unfilled { get; set; }

        public bool Canceled { get; set; }

        public DateTime Time { get; set; }
    }

    public class Position
    {
        public string AccountID { get; set; } = "";

        public string SecurityId { get; set; } = "";

        public Security? Security { get; set; }

        /// <summary>
        /// Open volume, signed: above 0 long, below 0 short, 0 flat.
        /// </summary>
        public decimal Volume { get; set; }

        public decimal RealizedPnL { get; set; }

        public decimal UnrealizedPnL { get; set; }
    }

    public static class Extensions
    {
        /// <summary>
        /// Canceled wins; an active order is partly filled while some but not all of it is filled,
        /// else placed; a done order is filled when nothing is left unfilled, else cancelled.
        /// </summary>
        public static OrderStatus Status(this Order order)
        {
            if (order.Canceled)
                return OrderStatus.Cancelled;

            if (order.State == OrderStates.Active)
                return order.Unfilled > 0 && order.Unfilled < order.QuantityToFill
                    ? OrderStatus.PartlyFilled
                    : OrderStatus.Placed;

            return order.Unfilled == 0 ? OrderStatus.Filled : OrderStatus.Cancelled;
        }
    }

    /// <summary>
    /// The chart's trading context. The host creates it, sets or selects the portfolio and
    /// security, and marks protective orders by id.
    /// </summary>
    public class TradingManager
    {
        public event Action<Portfolio>? PortfolioSelected;

        public event Action<Portfolio>? PortfolioChanged;

        public event Action<Security?>? SecuritySelected;

        public Portfolio? Portfolio { get; set; }

        public Security? Security { get; set; }

        /// <summary>
        /// Ids of the orders the platform placed as stop-loss or take-profit orders.
        /// </summary>
        public HashSet<string> StopLossOrderIds { get; } = new();

        public HashSet<string> TakeProfitOrderIds { get; } = new();

        public bool IsStopLossOrder(Order order) => StopLossOrderIds.Contains(order.Id);

        public bool IsTakeProfitOrder(Order order) => TakeProfitOrderIds.Contains(order.Id);

        // Host side.

        public void SelectPortfolio(Portfolio portfolio)
        {
            Portfolio = portfolio;
            PortfolioSelected?.Invoke(portfolio);
        }

        /// <summary>
        /// Tells subscribers the portfolio's data changed (e.g. its balance).
        /// </summary>
        public void RaisePortfolioChanged(Portfolio portfolio) => PortfolioChanged?.Invoke(portfolio);

        public void SelectSecurity(Security? security)
        {
            Security = security;
            SecuritySelected?.Invoke(security);
        }
    }
}
