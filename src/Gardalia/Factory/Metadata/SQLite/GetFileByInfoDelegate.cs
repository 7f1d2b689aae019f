namespace Gardalia.Factory.Metadata.SQLite
{
    /// <summary>
    /// Asks the service for the items of that name under the parent.
    /// </summary>
    public delegate Gardalia.Objects.File[] GetFileByInfoDelegate(string parentId, string name);
}
