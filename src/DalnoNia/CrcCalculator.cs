using Gardalia.Mac;

namespace DalnoNia
{
  public class CrcCalculator
  {
    public CrcCalculator()
    {
    }

    /// <summary>
    /// Pass the returned value to GetFinalChecksum to finish.
    /// </summary>
    public static uint ChecksumStart()
    {
      return Facade.Crc32Start();
    }

    public static uint GetFinalChecksum(uint crc32)
    {
      return Facade.Crc32Finish(crc32);
    }
  }
}
