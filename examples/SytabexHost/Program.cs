// A host example: it does the trading platform's part for one chart and no more. It loads the real
// indicator with the stand-in SDK of stubs/Atas.Sdk, then reads typed commands, one a line, from
// standard input (see README.md). End of input removes the indicator from the chart.
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Drawing;
using System.Globalization;
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using ATAS.Indicators;
using OFT.Attributes.Editors;
using OFT.Rendering.Context;
using SytabexIndicator = Sytabex.Sytabex;

// The data folder is the first argument, or "sytabex-data" under the current directory, made
// absolute and created up front so the indicator always finds it.
var dataPath = Path.GetFullPath(args.Length > 0 ? args[0] : "sytabex-data");
Directory.CreateDirectory(dataPath);

var tradingManager = new TradingManager();
var statistics = new TradingStatisticsProvider();
// Keyed by order id ignoring case, so "order A1 ..." and a later "order a1 ..." update the same
// order instead of adding a second one.
var orders = new Dictionary<string, Order>(StringComparer.OrdinalIgnoreCase);
// Fill ids start with the run's start time, so no run repeats another's, as the platform never does.
var runStamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
// Counts fills of this run; with runStamp it gives ids F<ms>-1, F<ms>-2 and so on.
var tradeCount = 0;

var indicator = new SytabexIndicator
{
    TradingManager = tradingManager,
    TradingStatisticsProvider = statistics,
    PlatformSettings = new PlatformSettings { DataPath = dataPath }
};
// Added to a chart: the platform initializes it and calculates the bars it has.
indicator.Start();
Console.WriteLine($"host: indicator added to the chart, data folder {dataPath}");

string? line;
while ((line = Console.ReadLine()) is not null)
{
    // Runs of spaces collapse, so "  trade  A1 ES buy 1 5000" still gives six words.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    // Blank lines and lines whose first word starts with # are skipped without output.
    if (words.Length == 0 || words[0].StartsWith('#'))
    {
        continue;
    }

    // A bad number, enum name or setting value only prints a message; the loop then reads the next
    // line.
    try
    {
        Run(words, line);
    }
    catch (Exception ex)
    {
        // GetBaseException gives the innermost exception, so an error wrapped by the
        // reflection-based property setter shows its own cause.
        Console.WriteLine($"host: {ex.GetBaseException().Message}");
    }
}

// Reached only when standard input ends, for example at the end of a piped script.
indicator.Dispose();
Console.WriteLine("host: indicator removed from the chart");

// Each case checks its word count in a when clause; a known command with the wrong count falls to
// default and is reported as unknown.
void Run(string[] words, string text)
{
    switch (words[0].ToLowerInvariant())
    {
        case "set" when words.Length >= 2:
            // The settings grid goes through TypeDescriptor, so the indicator's own type
            // description provider decides what can be set.
            var property = TypeDescriptor.GetProperties(indicator)[words[1]]
                ?? throw new ArgumentException($"no setting {words[1]}");
            // The value is everything after the name, re-joined with single spaces, so "set Name a
            // b" sets "a b"; with no value it is the empty string.
            var value = string.Join(' ', words.Skip(2));
            // The property's own converter parses the invariant text, so booleans read "true" and
            // enums their member names.
            property.SetValue(indicator, property.Converter.ConvertFromInvariantString(value));
            Console.WriteLine($"host: {words[1]} = {property.GetValue(indicator)}");
            break;
        case "settings":
            PrintSettings();
            break;
        case "portfolio" when words.Length == 2:
            tradingManager.SelectPortfolio(new Portfolio { AccountID = words[1] });
            break;
        case "security" when words.Length == 2:
            tradingManager.SelectSecurity(new Security { SecurityId = words[1], Instrument = words[1] });
            break;
        // && binds tighter than ||, so this accepts six words, or seven when the seventh is
        // "history": trade <account> <symbol> <buy|sell> <volume> <price> [history].
        case "trade" when words.Length == 6 || words.Length == 7 && words[6].Equals("history", StringComparison.OrdinalIgnoreCase):
            // A new fill reaches both the trading statistics and the chart callback, as in the
            // platform; one the live feed missed reaches the history only.
            var trade = new MyTrade
            {
                Id = $"F{runStamp}-{++tradeCount}",
                AccountID = words[1],
                SecurityId = words[2],
                Security = new Security { SecurityId = words[2], Instrument = words[2] },
                OrderDirection = ParseDirection(words[3]),
                Volume = ParseDecimal(words[4]),
                Price = ParseDecimal(words[5]),
                Time = DateTime.UtcNow,
                IsNew = true
            };
            var live = words.Length == 6;
            statistics.AddMyTrade(trade, live);
            if (live)
            {
                indicator.RaiseNewMyTrade(trade);
            }

            break;
        case "crosstrading" when words.Length == 2:
            // "off" in any case passes null, which switches cross-trading off; any other word is
            // passed as it is.
            indicator.CrossTradingContext.Switch(words[1].Equals("off", StringComparison.OrdinalIgnoreCase) ? null : words[1]);
            break;
        case "rebuild":
            statistics.Rebuild();
            break;
        // The ten words follow the format given at the top of ApplyOrder.
        case "order" when words.Length == 10:
            ApplyOrder(words);
            break;
        // position <account> <symbol> <volume> <realized> <unrealized>, sent to the chart callback
        // only.
        case "position" when words.Length == 6:
            indicator.RaisePositionChanged(new Position
            {
                AccountID = words[1],
                SecurityId = words[2],
                Security = new Security { SecurityId = words[2], Instrument = words[2] },
                Volume = ParseDecimal(words[3]),
                RealizedPnL = ParseDecimal(words[4]),
                UnrealizedPnL = ParseDecimal(words[5])
            });
            break;
        case "wait" when words.Length == 2:
            // Seconds may be fractional with a point, such as 0.5; only command reading pauses.
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
            break;
        case "render":
            // A fixed 1280 by 720 canvas; each string the indicator drew is printed as a panel
            // line.
            var context = new RenderContext(new Rectangle(0, 0, 1280, 720));
            indicator.Render(context);
            foreach (var drawn in context.DrawnStrings)
            {
                Console.WriteLine($"panel: {drawn}");
            }

            break;
        default:
            Console.WriteLine($"host: unknown command: {text}");
            break;
    }
}

void ApplyOrder(string[] words)
{
    // order <id> <account> <symbol> <buy|sell> <limit|stop|stoplimit> <price> <trigger> <qty> <active|filled|canceled>
    var isNew = !orders.TryGetValue(words[1], out var order);
    // A new order's ExtId is the count before it is stored, plus one, so the first order gets 1
    // and the second 2; an update keeps its ExtId.
    order ??= new Order { Id = words[1], ExtId = orders.Count + 1 };
    order.AccountID = words[2];
    order.SecurityId = words[3];
    order.Security = new Security { SecurityId = words[3], Instrument = words[3] };
    order.Direction = ParseDirection(words[4]);
    order.Type = Enum.Parse<OrderTypes>(words[5], ignoreCase: true);
    order.Price = ParseDecimal(words[6]);
    order.TriggerPrice = ParseDecimal(words[7]);
    order.QuantityToFill = ParseDecimal(words[8]);
    // Only "active" stays Active; "filled", "canceled" and any other word give Done.
    order.State = words[9].Equals("active", StringComparison.OrdinalIgnoreCase) ? OrderStates.Active : OrderStates.Done;
    order.Canceled = words[9].Equals("canceled", StringComparison.OrdinalIgnoreCase);
    // Only a filled order has nothing left; an active or canceled one keeps its whole quantity
    // unfilled.
    order.Unfilled = words[9].Equals("filled", StringComparison.OrdinalIgnoreCase) ? 0 : order.QuantityToFill;
    order.Time = DateTime.UtcNow;
    orders[order.Id] = order;
    // The first sight of an id is a new order for both statistics and chart; any later one is a
    // change.
    if (isNew)
    {
        statistics.Realtime.Orders.Add(order);
        indicator.RaiseNewOrder(order);
    }
    else
    {
        statistics.Realtime.Orders.Change(order);
        indicator.RaiseOrderChanged(order);
    }
}

void PrintSettings()
{
    // The visible properties, in the grid's order, and the account picker's items.
    var properties = TypeDescriptor.GetProperties(indicator).Cast<PropertyDescriptor>()
        .Where(property => property.IsBrowsable)
        .Select(property => (Property: property, Display: property.Attributes.OfType<DisplayAttribute>().FirstOrDefault()))
        .OrderBy(item => item.Display?.GetOrder() ?? int.MaxValue);
    foreach (var (property, display) in properties)
    {
        Console.WriteLine($"setting: [{display?.GetGroupName()}] {display?.GetName() ?? property.DisplayName} ({property.Name}) = {property.GetValue(indicator)}");
        var editor = property.Attributes.OfType<ComboBoxEditorAttribute>().FirstOrDefault();
        // Only a combo-box setting lists items; each item is read through its DisplayMember and
        // ValueMember properties, and a missing one prints empty.
        if (editor?.CreateItemsSource(indicator) is System.Collections.IEnumerable items)
        {
            foreach (var item in items)
            {
                var itemProperties = TypeDescriptor.GetProperties(item);
                Console.WriteLine($"  item: {itemProperties[editor.DisplayMember!]?.GetValue(item)} = {itemProperties[editor.ValueMember!]?.GetValue(item)}");
            }
        }
    }
}

// Parses any case, such as "BUY"; an unknown name throws and is reported by the input loop.
static OrderDirections ParseDirection(string value) => Enum.Parse<OrderDirections>(value, ignoreCase: true);

// Uses the invariant culture, so a decimal point is always "." whatever the machine's locale.
static decimal ParseDecimal(string value) => decimal.Parse(value, CultureInfo.InvariantCulture);
