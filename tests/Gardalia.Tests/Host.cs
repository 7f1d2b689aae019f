using System;
using System.IO;

namespace Gardalia.Tests
{
    /// <summary>
    /// What the host stand-in printed: every event and request is a line of $GARDALIA_HOST_EVENTS.
    /// </summary>
    static class Host
    {
        public static string Home { get { return Environment.GetEnvironmentVariable("GARDALIA_HOST_HOME"); } }

        static string EventsPath { get { return Environment.GetEnvironmentVariable("GARDALIA_HOST_EVENTS"); } }

        public static long Mark()
        {
            return File.Exists(EventsPath) ? new FileInfo(EventsPath).Length : 0;
        }

        public static string EventsSince(long mark)
        {
            if (!File.Exists(EventsPath))
                return string.Empty;
            using (var stream = new FileStream(EventsPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Seek(mark, SeekOrigin.Begin);
                return new StreamReader(stream).ReadToEnd();
            }
        }
    }
}
