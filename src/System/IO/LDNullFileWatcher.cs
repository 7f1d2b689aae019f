/*
 * A file watcher that reports no events, because both dispatch methods are empty.
 */
namespace System.IO
{
  internal class LDNullFileWatcher : ILDFileWatcher
  {
    private static ILDFileWatcher instance = null;

    public LDNullFileWatcher() {}

    public void StartDispatching(LDFileSystemWatcher fsw)
    {
    }

    public void StopDispatching(LDFileSystemWatcher fsw)
    {
    }

    /// <summary>
    /// Always returns true: the first call creates the shared instance, and later calls return that
    /// same one.
    /// </summary>
    public static bool GetInstance(out ILDFileWatcher watcher) {
      if (instance != null) {
        watcher = instance;
        return true;
      }
      else {
        instance = watcher = new LDNullFileWatcher();
        return true;
      }
    }
  }
}
