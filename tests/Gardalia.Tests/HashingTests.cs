using System;
using System.IO;
using System.Security.Cryptography;
using DalnoNia;
using Xunit;

namespace Gardalia.Tests
{
    public class HashingTests
    {
        [Fact]
        public void AFileHashesToItsSha256AndCrc32AlsoAcrossASuspendAndResume()
        {
            byte[] data = new byte[300000];
            new Random(7).NextBytes(data);
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            byte[] bytes = File.ReadAllBytes(path);
            string expected = BitConverter.ToString(SHA256.Create().ComputeHash(data)).Replace("-", "");

            var whole = new HashCalculator();
            whole.StartSHA256();
            whole.UpdateSHA256(bytes, 0, bytes.Length);
            Assert.Equal(expected, whole.FinishSHA256(), StringComparer.OrdinalIgnoreCase);

            // Half the file, suspended into its context, resumed by another hash.
            var first = new HashCalculator();
            first.StartSHA256();
            first.UpdateSHA256(bytes, 0, 123457);
            byte[] context;
            Assert.True(first.GetContext(out context));
            Assert.Equal(104, context.Length);
            first.AbortSHA256();
            var second = new HashCalculator();
            second.StartSHA256();
            Assert.True(second.SetContext(context));
            second.UpdateSHA256(bytes, 123457, bytes.Length - 123457);
            Assert.Equal(expected, second.FinishSHA256(), StringComparer.OrdinalIgnoreCase);

            // CRC-32 in two pieces equals it in one; the check value of "123456789" is CBF43926.
            uint one = CrcCalculator.GetCrcValue(CrcCalculator.ChecksumStart(), 0, bytes, (uint)bytes.Length);
            uint two = CrcCalculator.GetCrcValue(CrcCalculator.ChecksumStart(), 0, bytes, 1000);
            two = CrcCalculator.GetCrcValue(two, 1000, bytes, (uint)bytes.Length - 1000);
            Assert.Equal(one, two);
            Assert.Equal(0xCBF43926u, CrcCalculator.GetCrcValue("123456789"));
            File.Delete(path);
        }
    }
}
