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

        /// <summary>
        /// Polls every 100 ms until the condition holds or the seconds have passed; true if it
        /// held.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            for (int i = 0; i < seconds * 10; i++)
            {
                if (condition()) return true;
                System.Threading.Thread.Sleep(100);
            }
            return condition();
        }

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
