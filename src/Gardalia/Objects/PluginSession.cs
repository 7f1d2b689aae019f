/*
 * An empty placeholder type with no fields, only a parameterless constructor.
 */
namespace Gardalia.Objects
{
    public class PluginSession
    {
        public PluginSession()
        {
        }

    }
}
