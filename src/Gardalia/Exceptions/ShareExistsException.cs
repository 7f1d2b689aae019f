/*
 * Parameterless exception type derived from GardaliaException, adding no data of its own.
 */
namespace Gardalia.Exceptions
{
    public class ShareExistsException : GardaliaException
    {
        /// <summary>
        /// ctor
        /// </summary>
        public ShareExistsException() : base() { }
    }
}
