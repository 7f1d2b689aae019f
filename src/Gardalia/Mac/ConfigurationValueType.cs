namespace Gardalia.Mac
{
    /// <summary>
    /// Which store of the host a setting lives in; the settings of a user are eSet.
    /// </summary>
    public enum ConfigurationValueType
    {
        eSet = 0
    }
}
