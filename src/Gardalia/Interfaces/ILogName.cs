/*
 * Exposes a single read-only LogName string for implementing components.
 */
namespace Gardalia.Interfaces
{
    public interface ILogName
    {
        string LogName { get; }
    }
}
