using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using ATAS.Indicators;
using JournalService;
using OFT.Rendering.Context;
using Sytabex.Persistence;
using SytabexIndicator = global::Sytabex.Sytabex;

namespace Sytabex.Tests;

/// <summary>
/// Plays the platform's part for one chart as examples/SytabexHost does: its own temp data folder
/// whose api-url.txt points the indicator at a journal stand-in on loopback, broker account BRK-1
/// selected and chart symbol ES.
/// </summary>
internal sealed class IndicatorHost : IAsyncDisposable
{
    public const string Broker = "BRK-1";
    private int _fills;

    private IndicatorHost(JournalServer server, string dataPath)
    {
        Server = server;
        DataPath = dataPath;
    }

    public JournalServer Server { get; }
    public string DataPath { get; }
    public TradingManager TradingManager { get; } = new();
    public TradingStatisticsProvider Statistics { get; } = new();
    public SytabexIndicator Indicator { get; } = new();
    public SytabexStateStore? Store => Field("_stateStore") as SytabexStateStore;
    public string Panel => string.Join(" | ", Render());

    /// <summary>
    /// Settings are applied after the platform objects and before the indicator joins the chart.
    /// </summary>
    public static async Task<IndicatorHost> StartAsync(Dictionary<string, string[]> keys, params (string Name, object Value)[] settings)
    {
        var server = await JournalServer.StartAsync(keys);
        var host = new IndicatorHost(server, Path.Combine(Path.GetTempPath(), "sytabex-host-" + Guid.NewGuid().ToString("N")));
        Directory.CreateDirectory(Path.Combine(host.DataPath, "Sytabex"));
        File.WriteAllText(Path.Combine(host.DataPath, "Sytabex", "api-url.txt"), server.ApiBaseUrl);
        host.Indicator.TradingManager = host.TradingManager;
        host.Indicator.TradingStatisticsProvider = host.Statistics;
        host.Indicator.PlatformSettings = new PlatformSettings { DataPath = host.DataPath };
        host.TradingManager.SelectPortfolio(new Portfolio { AccountID = Broker });
        host.TradingManager.SelectSecurity(new Security { SecurityId = "ES", Instrument = "ES" });
        foreach (var (name, value) in settings)
            host.Set(name, value);
        host.Indicator.Start();
        return host;
    }

    /// <summary>As the settings grid does.</summary>
    public void Set(string name, object value) => TypeDescriptor.GetProperties(Indicator)[name]!.SetValue(Indicator, value);

    public List<string> Render()
    {
        var context = new RenderContext(new Rectangle(0, 0, 1280, 720));
        Indicator.Render(context);
        return context.DrawnStrings;
    }

    /// <summary>
    /// A new fill reaches the trading statistics and the chart callback, as in the platform; not
    /// live, it reaches the history only.
    /// </summary>
    public MyTrade Fill(string symbol, OrderDirections side, decimal price, bool live = true)
    {
        var trade = NewTrade(symbol, side, price);
        Statistics.AddMyTrade(trade, live);
        if (live)
            Indicator.RaiseNewMyTrade(trade);
        return trade;
    }

    /// <summary>A fill of one lot on the broker account, made now and not yet handed to anyone.</summary>
    public MyTrade NewTrade(string symbol, OrderDirections side, decimal price) => new()
    {
        Id = "F" + ++_fills, AccountID = Broker, SecurityId = symbol,
        Security = new Security { SecurityId = symbol, Instrument = symbol },
        OrderDirection = side, Volume = 1m, Price = price, Time = DateTime.UtcNow, IsNew = true
    };

    /// <summary>A working sell stop of one lot on ES.</summary>
    public Order PlaceStop(string id, decimal trigger)
    {
        var order = new Order
        {
            Id = id, AccountID = Broker, SecurityId = "ES", Security = new Security { SecurityId = "ES", Instrument = "ES" },
            Type = OrderTypes.Stop, Direction = OrderDirections.Sell, State = OrderStates.Active,
            TriggerPrice = trigger, QuantityToFill = 1m, Unfilled = 1m, Time = DateTime.UtcNow
        };
        Statistics.Realtime.Orders.Add(order);
        Indicator.RaiseNewOrder(order);
        return order;
    }

    public void Position(string symbol, decimal volume, decimal realizedPnl = 0m) => Indicator.RaisePositionChanged(new Position
    {
        AccountID = Broker, SecurityId = symbol, Security = new Security { SecurityId = symbol, Instrument = symbol },
        Volume = volume, RealizedPnL = realizedPnl
    });

    public int Count(string fragment) => Server.Lines.Count(line => line.Contains(fragment));

    public object? Field(string name) =>
        typeof(SytabexIndicator).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(Indicator);

    public Task WaitUntil(Func<bool> condition, double timeoutSeconds = 15) =>
        Poll(condition, timeoutSeconds, () => $"panel: {Panel}; journal: {string.Join(" / ", Server.Lines)}");

    /// <summary>A condition that throws (a collection read while it is refilled) counts as not yet met.</summary>
    public static async Task Poll(Func<bool> condition, double timeoutSeconds = 15, Func<string>? describe = null)
    {
        var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (condition())
                    return;
            }
            catch (Exception)
            {
            }

            await Task.Delay(50);
        }

        Assert.Fail($"Not reached within {timeoutSeconds} s. {describe?.Invoke()}");
    }

    public async ValueTask DisposeAsync()
    {
        Indicator.Dispose();
        await Server.DisposeAsync();
        Directory.Delete(DataPath, recursive: true);
    }
}
