using Sytabex.Core;

namespace Sytabex.Dtos;

/// <summary>
/// The connection settings; ConnectionSettingGuard takes the names of the guarded ones from here.
/// </summary>
internal sealed class CommunicationSettings
{
    public string ApiUrl { get; set; } = "";
    public bool UseTestApiEndpoint { get; set; }
    public string ApiKey { get; set; } = "";
    public string AccountId { get; set; } = "";
    public InstrumentScope InstrumentScope { get; set; }
}
