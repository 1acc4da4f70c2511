using System.ComponentModel;
using ATAS.DataFeedsCore;
using SytabexIndicator = global::Sytabex.Sytabex;

namespace Sytabex.Tests;

public sealed class SettingsGuardTests
{
    [Fact]
    public async Task Api_key_set_from_the_settings_grid_is_refused_while_a_trade_is_open_and_accepted_once_flat()
    {
        var keys = new Dictionary<string, string[]> { ["old-key"] = new[] { "ACC-1" }, ["new-key"] = new[] { "ACC-1" } };
        await using var host = await IndicatorHost.StartAsync(keys, ("ApiKey", "old-key"), ("AccountId", "ACC-1"));
        var apiKey = TypeDescriptor.GetProperties(host.Indicator)[nameof(SytabexIndicator.ApiKey)]!;
        var notified = new List<string?>();
        host.Indicator.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

        // The fill is sent and acknowledged, so only the open trade stands in the way.
        host.Fill("ES", OrderDirections.Buy, 5000m);
        await host.WaitUntil(() => host.Store!.HasOpenSessions() && !host.Store.HasPendingItems());

        apiKey.SetValue(host.Indicator, "new-key");

        Assert.Equal("old-key", apiKey.GetValue(host.Indicator));
        // The grid is told to read the property again, so it shows the old key.
        Assert.Contains(nameof(SytabexIndicator.ApiKey), notified);

        host.Fill("ES", OrderDirections.Sell, 5000m);
        await host.WaitUntil(() => !host.Store!.HasOpenSessions() && !host.Store.HasPendingItems());

        apiKey.SetValue(host.Indicator, "new-key");

        Assert.Equal("new-key", apiKey.GetValue(host.Indicator));
    }
}
