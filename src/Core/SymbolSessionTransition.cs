using Sytabex.Persistence;

namespace Sytabex.Core;

/// <summary>
/// What one observed fill did to the net position of its account and symbol.
/// </summary>
internal readonly record struct SymbolSessionTransition(
    PersistedSymbolSession Session,
    bool OpenedNew,
    bool ClosedToFlat)
{
    /// <summary>
    /// Only a return to flat ends the position; a reversal through zero does not.
    /// </summary>
    public bool ExitedPosition => ClosedToFlat;
}
