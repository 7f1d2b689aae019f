/*
 * Looks up localised strings, objects and images by solution and property name; only GetString
 * also takes a fallback value.
 */
using System.Drawing;

namespace Gardalia.Interfaces
{
    public interface ILocalisationManager
    {
        string GetString(string SolutionName, string PropertyName, string DefaultValue);
        object GetObject(string SolutionName, string PropertyName);
        Image GetResourceImage(string SolutionName, string PropertyName);
    }
}
