// Stand-in for the trading platform's SDK: the chart indicator base class and its cross-trading
// context, written from the plug-in's calls only.
using System.ComponentModel;
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using OFT.Attributes;
using OFT.Rendering.Context;

namespace ATAS.Indicators
{
    /// <summary>
    /// Base of a chart indicator. The platform is the host; a host program or test plays its part:
    /// <code>
    /// var indicator = new Sytabex();                       // the constructor runs as the platform builds it
    /// indicator.TradingManager = tradingManager;           // before Start, as the platform sets them
    /// indicator.TradingStatisticsProvider = provider;
    /// indicator.PlatformSettings = new PlatformSettings { DataPath = dir };
    /// indicator.Start(barCount: 1);                        // added to a chart: OnInitialize, then OnCalculate per bar
    /// indicator.RaiseNewMyTrade(trade);                    // chart callbacks
    /// indicator.RaiseNewOrder(order); indicator.RaiseOrderChanged(order); indicator.RaisePositionChanged(position);
    /// indicator.CrossTradingContext.Switch("NQ");          // the chart trades NQ; Switch(null) turns it off
    /// indicator.Render(context);                           // one frame into a RenderContext
    /// indicator.Dispose();                                 // removed from the chart: timers stop
    /// </code>
    /// </summary>
    public abstract class Indicator : INotifyPropertyChanged, IPropertiesEditorOwner, IDisposable
    {
        private readonly List<Timer> _timers = new();
        private DrawingLayouts _drawingLayouts;

        protected Indicator(bool isCumulativeCalculationPossible)
        {
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        [Browsable(false)]
        public TradingManager? TradingManager { get; set; }

        [Browsable(false)]
        public ITradingStatisticsProvider? TradingStatisticsProvider { get; set; }

        [Browsable(false)]
        public PlatformSettings? PlatformSettings { get; set; }

        /// <summary>
        /// The settings grid showing this indicator, if any; the plug-in calls its public Refresh()
        /// by reflection, so a host may set any object that has one.
        /// </summary>
        [Browsable(false)]
        public object? PropertiesEditor { get; set; }

        [Browsable(false)]
        public bool EnableCustomDrawing { get; set; }

        [Browsable(false)]
        public CrossTradingContext CrossTradingContext { get; } = new();

        // Host side: what the platform does with an indicator.

        /// <summary>
        /// Runs the lifecycle of an indicator added to a chart: OnInitialize, then OnCalculate for
        /// bars 0 to barCount - 1.
        /// </summary>
        public void Start(int barCount = 1)
        {
            OnInitialize();
            for (var bar = 0; bar < barCount; bar++)
            {
                OnCalculate(bar, 0m);
            }
        }

        public void RaiseNewMyTrade(MyTrade myTrade) => OnNewMyTrade(myTrade);

        public void RaiseNewOrder(Order order) => OnNewOrder(order);

        public void RaiseOrderChanged(Order order) => OnOrderChanged(order);

        public void RaisePositionChanged(Position position) => OnPositionChanged(position);

        /// <summary>
        /// Draws one frame: OnRender is called only when custom drawing is on and the Final layout
        /// was subscribed.
        /// </summary>
        public void Render(RenderContext context)
        {
            if (EnableCustomDrawing && _drawingLayouts.HasFlag(DrawingLayouts.Final))
            {
                OnRender(context, DrawingLayouts.Final);
            }
        }

        /// <summary>
        /// Removal from the chart: the timers stop calling back.
        /// </summary>
        public virtual void Dispose()
        {
            lock (_timers)
            {
                foreach (var timer in _timers)
                {
                    timer.Dispose();
                }

                _timers.Clear();
            }
        }

        // Indicator side: what the plug-in overrides and calls.

        protected virtual void OnInitialize()
        {
        }

        protected abstract void OnCalculate(int bar, decimal value);

        protected virtual void OnNewMyTrade(MyTrade myTrade)
        {
        }

        protected virtual void OnNewOrder(Order order)
        {
        }

        protected virtual void OnOrderChanged(Order order)
        {
        }

        protected virtual void OnPositionChanged(Position position)
        {
        }

        protected virtual void OnRender(RenderContext context, DrawingLayouts layout)
        {
        }

        /// <summary>
        /// Calls the action on a thread-pool thread every interval until Dispose.
        /// </summary>
        protected void SubscribeToTimer(TimeSpan interval, Action action)
        {
            lock (_timers)
            {
                _timers.Add(new Timer(_ => action(), null, interval, interval));
            }
        }

        /// <summary>
        /// There is no GUI thread here, so the action runs at once on the caller's thread.
        /// </summary>
        protected void DoActionInGuiThread(Action action) => action();

        protected void AddAlert(string soundFile, string message) => Console.WriteLine($"[ALERT] {this}: {message}");

        protected void RaisePropertyChanged(string propertyName) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        protected void SubscribeToDrawingEvents(DrawingLayouts layouts) => _drawingLayouts |= layouts;
    }

    /// <summary>
    /// The instrument traded from this chart in place of the chart's own; the host switches it.
    /// </summary>
    public sealed class CrossTradingContext
    {
        public event EventHandler? CrossTradingInstrumentChanged;

        public bool IsCrossTradingActive { get; private set; }

        public string? CurrentCrossTradingDisplayName { get; private set; }

        /// <summary>
        /// Host side: trades the named instrument from the chart, or with null turns cross-trading
        /// off, then raises CrossTradingInstrumentChanged.
        /// </summary>
        public void Switch(string? displayName)
        {
            IsCrossTradingActive = displayName is not null;
            CurrentCrossTradingDisplayName = displayName;
            CrossTradingInstrumentChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public sealed class PlatformSettings
    {
        /// <summary>
        /// Folder where indicators keep their own files.
        /// </summary>
        public string DataPath { get; set; } = "";
    }

    [Flags]
    public enum DrawingLayouts
    {
        None = 0,
        Final = 1,
    }
}
