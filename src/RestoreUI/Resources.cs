/*
 * Wraps one shared ResourceManager that InitResourceManager must set up first. Before that, each
 * getter hits a null Manager and returns null, because every exception is caught.
 */
using System.Text;
using System.Resources;
using System.Reflection;
using System.Drawing;

namespace RestoreUI
{
    /// <summary>
    /// Summary description for Resources.
    /// </summary>
    public static class Resources
    {
        static ResourceManager Manager = null;

        public static void InitResourceManager(string BaseName, Assembly Assembly)
        {
            Manager = new ResourceManager(BaseName, Assembly);
        }

        public static string GetString(string Key)
        {
            try
            {
                return Manager.GetString(Key);
            }
            catch
            {
                return null;
            }
        }

        public static Image GetImage(string Key)
        {
            try
            {
                // The result is cast to Bitmap, so a resource of another type under this key
                // causes an InvalidCastException, which is caught and turned into null.
                return (Bitmap)Manager.GetObject(Key);
            }
            catch
            {
                return null;
            }
        }

        public static Icon GetIcon(string Key)
        {
            try
            {
                return (Icon)Manager.GetObject(Key);
            }
            catch
            {
                return null;
            }
        }
    }
}
