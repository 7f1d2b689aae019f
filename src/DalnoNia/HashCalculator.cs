using Gardalia.Mac;
using System.Threading;

namespace DalnoNia
{
  public class HashCalculator
  {
    static long GlobalHashId = 0;
    ulong hashId = 0;

    public HashCalculator()
    {
    }

    public void StartSHA256()
    {
      // Interlocked gives each started hash a process-unique id, keeping concurrent native hashes
      // separate.
      hashId = (ulong)Interlocked.Increment(ref GlobalHashId);
      Facade.Sha256Start(hashId);
    }

    /// <summary>
    /// Before StartSHA256, hashId is zero.
    /// </summary>
    public bool GetContext(out byte[] context104)
    {
      return Facade.Sha256GetContext(hashId, out context104);
    }

    public bool SetContext(byte[] context104)
    {
      return Facade.Sha256SetContext(hashId, context104);
    }

    public void AbortSHA256()
    {
      Facade.Sha256Abort(hashId);
    }

    public string FinishSHA256()
    {
      return Facade.Sha256Finish(hashId);
    }
  }
}
