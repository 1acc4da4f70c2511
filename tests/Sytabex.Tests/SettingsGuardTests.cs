using System.ComponentModel;
using System.Reflection;
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using ATAS.Indicators;
using JournalService;
using Sytabex.Persistence;
using SytabexIndicator = global::Sytabex.Sytabex;

namespace Sytabex.Tests;

public sealed class SettingsGuardTests : IAsyncLifetime
{
    private readonly string _dataPath = Path.Combine(Path.GetTempPath(), "sytabex-guard-" + Guid.NewGuid().ToString("N"));
    private readonly TradingStatisticsProvider _provider = new();
    private readonly SytabexIndicator _indicator = new();
    private JournalServer _server = null!;

    public async Task InitializeAsync()
    {
        _server = await JournalServer.StartAsync(new Dictionary<string, string[]>
        {
            ["old-key"] = new[] { "ACC-1" },
            ["new-key"] = new[] { "ACC-1" },
        });
        Directory.CreateDirectory(Path.Combine(_dataPath, "Sytabex"));
        File.WriteAllText(Path.Combine(_dataPath, "Sytabex", "api-url.txt"), _server.ApiBaseUrl);

        var tradingManager = new TradingManager();
        tradingManager.SelectPortfolio(new Portfolio { AccountID = "ACC-1" });
        tradingManager.SelectSecurity(new Security { SecurityId = "ES" });
        _indicator.TradingManager = tradingManager;
        _indicator.TradingStatisticsProvider = _provider;
        _indicator.PlatformSettings = new PlatformSettings { DataPath = _dataPath };
        _indicator.ApiKey = "old-key";
        _indicator.AccountId = "ACC-1";
        _indicator.Start();
    }

    public async Task DisposeAsync()
    {
        _indicator.Dispose();
        await _server.DisposeAsync();
        Directory.Delete(_dataPath, recursive: true);
    }

    [Fact]
    public async Task Api_key_set_from_the_settings_grid_is_refused_while_a_trade_is_open_and_accepted_once_flat()
    {
        var apiKey = TypeDescriptor.GetProperties(_indicator)[nameof(SytabexIndicator.ApiKey)]!;
        var notified = new List<string?>();
        _indicator.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

        // The fill is sent and acknowledged, so only the open trade stands in the way.
        Fill("F-1", OrderDirections.Buy);
        await WaitForStore(store => store.HasOpenSessions() && !store.HasPendingItems());

        apiKey.SetValue(_indicator, "new-key");

        Assert.Equal("old-key", apiKey.GetValue(_indicator));
        // The grid is told to read the property again, so it shows the old key.
        Assert.Contains(nameof(SytabexIndicator.ApiKey), notified);

        Fill("F-2", OrderDirections.Sell);
        await WaitForStore(store => !store.HasOpenSessions() && !store.HasPendingItems());

        apiKey.SetValue(_indicator, "new-key");

        Assert.Equal("new-key", apiKey.GetValue(_indicator));
    }

    private void Fill(string id, OrderDirections side)
    {
        var trade = new MyTrade
        {
            Id = id,
            AccountID = "ACC-1",
            SecurityId = "ES",
            Security = new Security { SecurityId = "ES" },
            OrderDirection = side,
            Volume = 1m,
            Price = 5000m,
            Time = DateTime.UtcNow,
            IsNew = true
        };
        // As the platform does: the fill joins the realtime statistics and reaches the chart.
        _provider.AddMyTrade(trade);
        _indicator.RaiseNewMyTrade(trade);
    }

    private async Task WaitForStore(Func<SytabexStateStore, bool> condition)
    {
        var field = typeof(SytabexIndicator).GetField("_stateStore", BindingFlags.Instance | BindingFlags.NonPublic)!;
        for (var i = 0; i < 200; i++)
        {
            if (field.GetValue(_indicator) is SytabexStateStore store && condition(store))
                return;
            await Task.Delay(100);
        }

        Assert.Fail("The indicator's state store never reached the expected state. Journal saw: "
            + string.Join(" / ", _server.Lines));
    }
}
