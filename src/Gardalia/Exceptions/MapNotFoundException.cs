/*
 * Records the path passed to its constructor, readable through MapPath; it sets no message of its
 * own.
 */
namespace Gardalia.Exceptions
{
    public class MapNotFoundException : GardaliaException
    {
        private string _path;

        public string MapPath
        {
            get { return _path; }
        }
        public MapNotFoundException(string path)
        {
            _path = path;
        } 
    }
}
