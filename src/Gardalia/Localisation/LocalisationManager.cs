using System.Drawing;
using System.Resources;
using Gardalia.Interfaces;

namespace Gardalia.Localisation
{
    /// <summary>
    /// Looks up the texts and images of a part of the program ("LanveVan", "Gardalia.UI", ...)
    /// in its resources, Gardalia.Localisation.&lt;part&gt;.Localisation, and gives the caller's
    /// default where the resource or the entry is missing.
    /// </summary>
    public class LocalisationManager : ILocalisationManager
    {
        public string GetString(string SolutionName, string PropertyName, string DefaultValue)
        {
            object value = GetObject(SolutionName, PropertyName);
            return value as string ?? DefaultValue;
        }

        public object GetObject(string SolutionName, string PropertyName)
        {
            try
            {
                ResourceManager manager = new ResourceManager("Gardalia.Localisation." + SolutionName + ".Localisation", typeof(LocalisationManager).Assembly);
                return manager.GetObject(PropertyName);
            }
            catch (MissingManifestResourceException)
            {
                return null;
            }
        }

        public Image GetResourceImage(string SolutionName, string PropertyName)
        {
            return GetObject(SolutionName, PropertyName) as Image;
        }

        /// <summary>
        /// The name under which the team folders show on the drive.
        /// </summary>
        public static string GetTeamFoldersName()
        {
            return new LocalisationManager().GetString("LanveVan", "TeamFoldersName", "Team Folders");
        }
    }
}
