/*
 * Declares a logger with three log paths, four event-writing methods and FlushAll, plus a Dispose
 * method declared directly instead of inheriting IDisposable.
 */
namespace Gardalia.Interfaces
{
    public interface ILogger
    {
        string LogPath1 { get; }
        string LogPath2 { get; }
        string LogPath3 { get; }

        void FlushAll();
        void LogEvent(object sender, string evt);
        void LogEvent2(string evt);
        void LogEvent3(string evt);
        void LogEvent4(string evt);
        void Dispose();
    }
}
