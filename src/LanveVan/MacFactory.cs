/*
 * Supplies the Configuration and FilesystemTools objects the Gardalia factory base asks for,
 * building a new one on each call from the given user name or session.
 */
namespace LanveVan
{
  public class MacFactory : Gardalia.Factory.Factory
  {
    public MacFactory()
    {
    }

    public override Gardalia.Interfaces.IConfiguration GetConfiguration()
    {
      return new Configuration();
    }

    public override Gardalia.Interfaces.IConfiguration GetConfiguration(string username)
    {
      return new Configuration(username);
    }

		/// <summary>
		/// The parent is not used, so this gives the same result as GetConfiguration(username).
		/// </summary>
		public override Gardalia.Interfaces.IConfiguration GetCascadingConfiguration(string username, Gardalia.Interfaces.IConfiguration parent)
    {
      return new Configuration(username);
    }

    public override Gardalia.Interfaces.IFilesystemTools GetFileSystemTools(Gardalia.Interfaces.IUserSession userSession)
    {
      return new FilesystemTools(userSession);
    }
  }
}
