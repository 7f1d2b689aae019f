namespace Gardalia.Objects
{
    /// <summary>
    /// The action a plug-in performs on a file; an int16 on the wire (Plugin).
    /// </summary>
    public enum PluginVerb
    {
        None = 0
    }
}
