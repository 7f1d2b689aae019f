using Gardalia.Mac;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

namespace DalnoNia
{
  public class HashCalculator
  {
    static long GlobalHashId = 0;
    ulong hashId = 0;

    // The hashes the host is working on, by id, for the progress it reports back.
    static readonly Dictionary<ulong, HashCalculator> Running = new Dictionary<ulong, HashCalculator>();

    /// <summary>
    /// Raised when the host reports how far it has hashed, and when it has finished.
    /// </summary>
    public event UpdateSizeDelegate OnUpdateSize;
    public event HashFinishedDelegate OnHashFinished;

    public HashCalculator()
    {
    }

    public void StartSHA256()
    {
      // Interlocked gives each started hash a process-unique id, keeping concurrent native hashes
      // separate.
      hashId = (ulong)Interlocked.Increment(ref GlobalHashId);
      lock (Running) Running[hashId] = this;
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

    /// <summary>
    /// Adds count bytes of the buffer, from offset, to the hash.
    /// </summary>
    public void UpdateSHA256(byte[] buffer, int offset, int count)
    {
      GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      try
      {
        Facade.Sha256Update(hashId, pin.AddrOfPinnedObject(), offset, count);
      }
      finally
      {
        pin.Free();
      }
    }

    public void AbortSHA256()
    {
      lock (Running) Running.Remove(hashId);
      Facade.Sha256Abort(hashId);
    }

    public string FinishSHA256()
    {
      lock (Running) Running.Remove(hashId);
      return Facade.Sha256Finish(hashId);
    }

    /// <summary>
    /// The host's report of how far it has hashed the data of hash hashid.
    /// </summary>
    public static void UpdateSize(ulong position, ulong length, int hashid)
    {
      HashCalculator calculator = Find(hashid);
      if (calculator != null && calculator.OnUpdateSize != null)
        calculator.OnUpdateSize((long)position, (long)length);
    }

    /// <summary>
    /// The host's report that it has hashed all the data of hash hashid.
    /// </summary>
    public static void HashFinished(int hashid)
    {
      HashCalculator calculator = Find(hashid);
      if (calculator != null && calculator.OnHashFinished != null)
        calculator.OnHashFinished();
    }

    static HashCalculator Find(int hashid)
    {
      HashCalculator calculator;
      lock (Running) Running.TryGetValue((ulong)hashid, out calculator);
      return calculator;
    }
  }
}
