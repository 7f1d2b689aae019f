namespace Gardalia.Interfaces
{
    /// <summary>
    /// Base of the platform's user-interface handler (LanveVan.UIHandler on the Mac), which the
    /// factory hands out for a session.
    /// </summary>
    public abstract class UIHandler
    {
    }
}
