namespace Gardalia.Mac
{
    /// <summary>
    /// Checks of the program's own assumptions; a failed one goes to the host's error log.
    /// </summary>
    public static class MacDebug
    {
        public static void DebugAssert(bool condition, string message)
        {
            if (!condition) Logging.LogError("Assertion failed: {0}", message);
        }
    }
}
