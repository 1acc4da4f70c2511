// Stand-in for the trading-journal web service. Usage:
//   dotnet run --project stubs/JournalService -- --urls http://127.0.0.1:5080 --key demo-key=ACC-1,ACC-2
// (--key may be given several times: key=account,account,...)
using JournalService;

var urls = "http://127.0.0.1:5080";
var keys = new Dictionary<string, string[]>(StringComparer.Ordinal);
for (var i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--urls")
    {
        urls = args[i + 1];
    }
    else if (args[i] == "--key")
    {
        var parts = args[i + 1].Split('=', 2);
        keys[parts[0]] = parts.Length > 1 ? parts[1].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) : [];
    }
}

await using var server = await JournalServer.StartAsync(keys, urls);
Console.WriteLine($"Journal stand-in listening on {server.ApiBaseUrl} (keys: {string.Join("; ", keys.Select(k => k.Key + "=" + string.Join(",", k.Value)))}); Ctrl+C stops it");
await server.WaitForShutdownAsync();
