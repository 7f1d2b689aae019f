using System;
using System.Runtime.InteropServices;
using System.Text;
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

    /// <summary>
    /// Adds length bytes of the buffer, from position, to a running CRC-32.
    /// </summary>
    public static uint GetCrcValue(uint crc32, uint position, byte[] buffer, uint length)
    {
      GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
      try
      {
        return Facade.Crc32Update(crc32, pin.AddrOfPinnedObject(), position, length);
      }
      finally
      {
        pin.Free();
      }
    }

    /// <summary>
    /// The CRC-32 of the UTF-8 bytes of a text, such as an item id.
    /// </summary>
    public static uint GetCrcValue(string text)
    {
      byte[] data = Encoding.UTF8.GetBytes(text);
      return GetFinalChecksum(GetCrcValue(ChecksumStart(), 0, data, (uint)data.Length));
    }
  }
}
