/*
 * Builds its message from an object name and an integer result, for example "DatabaseObjectName:
 * X. Result: 3".
 */
namespace Gardalia.Exceptions
{
    public class UnsupportedDatabaseResultException : GardaliaException
    {
        public UnsupportedDatabaseResultException(string DatabaseObjectName, int Result) : base(string.Format("DatabaseObjectName: {0}. Result: {1}", DatabaseObjectName, Result)) {}
    }
}
