/*
 * Exposes the current schema version of persisted state as a constant.
 */
namespace Sytabex.Persistence;

internal static class StateMigrations
{
    public const int CurrentSchemaVersion = 4;
}
