namespace Sytabex.Core
{
    /// <summary>
    /// Settings format version, kept apart from the display version shown to users.
    /// </summary>
    internal static class IndicatorVersion
    {
        public const int CurrentConfigVersion = 4;

        // Human-readable version for UI and diagnostics.
        public const string DisplayVersion = "2.8";
    }
}
