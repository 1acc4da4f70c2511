/*
 * Immutable record grouping a path, a legacy path, an identity key and normalized API URL and
 * account values.
 */
namespace Sytabex.Persistence;

internal sealed record StatePathInfo(
    string Path,
    string LegacyPath,
    string IdentityKey,
    string NormalizedApiUrl,
    string NormalizedAccountId);
