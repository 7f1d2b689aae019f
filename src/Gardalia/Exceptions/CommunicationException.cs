/*
 * Parameterless exception type derived from GardaliaException, adding no data of its own.
 */
namespace Gardalia.Exceptions
{
    public class CommunicationException : GardaliaException
    {
        public CommunicationException() : base() { }
    }
}
