/*
 * Builds a normalized snapshot of a trading position from any object by reading its properties,
 * public or non-public, through reflection. TryCreate resolves the account and symbol first and
 * fails if either is blank. It then derives the flat state and an absolute open quantity from
 * whichever known properties exist, and reconciles the two. StateKey and HasSameState let callers
 * compare snapshots. HasSameState ignores case for account and symbol, while StateKey keeps them
 * exactly as read.
 */
using System.Globalization;
using System.Reflection;

namespace Sytabex.Core;

internal sealed record PositionSyncHint(
    string AccountId,
    string RawSymbol,
    decimal? OpenQuantity,
    bool? IsFlat
)
{
    public string StateKey => $"{AccountId}|{RawSymbol}";

    public bool HasSameState(PositionSyncHint other) =>
        string.Equals(AccountId, other.AccountId, StringComparison.OrdinalIgnoreCase) &&
        string.Equals(RawSymbol, other.RawSymbol, StringComparison.OrdinalIgnoreCase) &&
        OpenQuantity == other.OpenQuantity &&
        IsFlat == other.IsFlat;

    public static bool TryCreate(object? position, string? fallbackAccountId, out PositionSyncHint hint)
    {
        // The out value gets an empty placeholder so it is assigned on every false return; callers
        // must check the return value before using it.
        hint = new PositionSyncHint("", "", null, null);

        if (position is null)
        {
            return false;
        }

        // The object's own AccountID wins, and the fallback is used only when that is missing or
        // blank.
        var accountId = NormalizeValue(ReadStringProperty(position, "AccountID")) ?? NormalizeValue(fallbackAccountId);
        var rawSymbol = ResolveRawSymbol(position);

        if (string.IsNullOrWhiteSpace(accountId) || string.IsNullOrWhiteSpace(rawSymbol))
        {
            return false;
        }

        var isFlat = ResolveFlatState(position);
        var openQuantity = ResolveOpenQuantity(position);

        // A known quantity overrides IsInPosition. For example, OpenVolume -3 with IsInPosition
        // false gives quantity 3 and isFlat false. With no quantity but a flat state, the quantity
        // becomes 0.
        if (openQuantity.HasValue)
        {
            isFlat = openQuantity.Value == 0m;
        }
        else if (isFlat == true)
        {
            openQuantity = 0m;
        }

        hint = new PositionSyncHint(accountId, rawSymbol, openQuantity, isFlat);
        return true;
    }

    /// <summary>
    /// The first non-blank candidate wins, already trimmed, and the nested lookups run only when
    /// the direct SecurityId is absent.
    /// </summary>
    private static string? ResolveRawSymbol(object position) =>
        NormalizeValue(ReadStringProperty(position, "SecurityId")) ??
        NormalizeValue(ReadNestedStringProperty(position, "Security", "SecurityId")) ??
        NormalizeValue(ReadNestedStringProperty(position, "Security", "Code")) ??
        NormalizeValue(ReadNestedStringProperty(position, "Security", "Instrument"));

    private static bool? ResolveFlatState(object position)
    {
        if (TryReadBoolProperty(position, "IsInPosition", out var isInPosition))
        {
            return !isInPosition;
        }

        return null;
    }

    /// <summary>
    /// Candidates are probed in a fixed order, and the first convertible one wins with its sign
    /// dropped. CurrentBuy 5 with CurrentSell 8 gives 3, but that pair is used only when both
    /// convert.
    /// </summary>
    private static decimal? ResolveOpenQuantity(object position)
    {
        if (TryReadDecimalProperty(position, "OpenVolume", out var openVolume))
        {
            return Math.Abs(openVolume);
        }

        if (TryReadDecimalProperty(position, "Position", out var positionValue))
        {
            return Math.Abs(positionValue);
        }

        if (TryReadDecimalProperty(position, "CurrentBuy", out var currentBuy) &&
            TryReadDecimalProperty(position, "CurrentSell", out var currentSell))
        {
            return Math.Abs(currentBuy - currentSell);
        }

        if (TryReadDecimalProperty(position, "Volume", out var volume))
        {
            return Math.Abs(volume);
        }

        return null;
    }

    private static string? ReadNestedStringProperty(object instance, string parentName, string childName)
    {
        var parent = ReadObjectProperty(instance, parentName);
        return parent is null ? null : ReadStringProperty(parent, childName);
    }

    /// <summary>
    /// This returns null when no property of that name exists on the runtime type.
    /// </summary>
    private static object? ReadObjectProperty(object instance, string name) =>
        instance
            .GetType()
            .GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?
            .GetValue(instance);

    private static string? ReadStringProperty(object instance, string name) =>
        ReadObjectProperty(instance, name)?.ToString();

    private static bool TryReadBoolProperty(object instance, string name, out bool value)
    {
        value = false;
        var raw = ReadObjectProperty(instance, name);

        if (raw is bool directValue)
        {
            value = directValue;
            return true;
        }

        // Text such as "True" is parsed; any other type or unparsable text reports false.
        return raw is string textValue && bool.TryParse(textValue, out value);
    }

    private static bool TryReadDecimalProperty(object instance, string name, out decimal value)
    {
        value = 0m;
        var raw = ReadObjectProperty(instance, name);
        if (raw is null)
        {
            return false;
        }

        try
        {
            // If the conversion throws, the catch retries by parsing the value's text with
            // invariant number rules.
            value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return decimal.TryParse(
                raw.ToString(),
                NumberStyles.Number,
                CultureInfo.InvariantCulture,
                out value);
        }
    }

    /// <summary>
    /// Blank text becomes null so the ?? chains move on to the next candidate.
    /// </summary>
    private static string? NormalizeValue(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
