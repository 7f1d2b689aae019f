namespace Gardalia.Interfaces
{
    /// <summary>
    /// Asks the owner for a value built from string arguments, such as a localised text from its
    /// property name and default.
    /// </summary>
    public delegate T GetString<T>(params string[] args);
}
