/// <summary>
/// How an item is shared; an int16 on the wire. It stands in the global namespace: ShareDetails
/// names it as global::ShareType beside its own ShareType property.
/// </summary>
public enum ShareType
{
    None = 0,
    Private = 1,
    Public = 2,
    Inherited = 3
}
