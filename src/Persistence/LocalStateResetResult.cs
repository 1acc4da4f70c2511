/*
 * Immutable record reporting deleted and skipped file counts plus a read-only list of error
 * strings.
 */
using System.Collections.Generic;

namespace Sytabex.Persistence;

internal sealed record LocalStateResetResult(
    int DeletedFileCount,
    int SkippedFileCount,
    IReadOnlyList<string> Errors);
