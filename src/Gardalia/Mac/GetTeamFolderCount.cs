/*
 * Returns the team folder count from the startup code unchanged.
 */
using LanveVan;

namespace Gardalia.Mac
{
	public class GetTeamFolderCount : Command
	{
		public GetTeamFolderCount ()
		{
		}

		public override int Execute ()
		{
			return Startup.welcome_GetTeamFolderCount ();
		}
	}
}
